using System.Linq;
using RepoEnemyMod;
using UnityEngine;
using Xunit;
using Option = RepoEnemyMod.DisguiseSelection.CosmeticOption;

namespace RepoEnemyMod.Tests;

public class DisguiseTests
{
    // The meshes a player would see under root.
    static Mesh[] Shown(Transform root) => root ? root.GetComponentsInChildren<Renderer>()
        .Where(r => r.enabled && !r.forceRenderingOff)
        .Select(r => r is SkinnedMeshRenderer s ? s.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh)
        .Where(m => m).ToArray() : [];

    static Material Body(Transform root) => root.GetComponentsInChildren<SkinnedMeshRenderer>().Single().sharedMaterials[0];

    [Fact]
    public void EchoWearsALiveCopyOfThePlayerWithOneTellAndTheirName()
    {
        PluginHost.Fresh();
        StandInGame.GenerateLevel(levelsCompleted: 0);
        var player = StandInGame.AddPlayer(StandInGame.RoomCenter(1), Vector3.right, name: "Alice");
        StandInGame.Dress(player, 3, 0.5f, "Hat - Cap", "Eyewear - Shades", "Face Bottom - Moustache Thin");
        var camera = player.localCamera.transform;
        camera.rotation = Quaternion.Euler(-90f, 0f, 0f); // at the ceiling
        StandIn.Step();
        StandIn.PressKey(KeyCode.F3);
        StandIn.RunSeconds(0.5f);

        // Chosen at once, but not copied while the player's cosmetics are still in first setup.
        var echo = UnityEngine.Object.FindObjectsOfType<EchoController>().Single();
        var look = echo.GetComponent<EchoAppearance>();
        Assert.Equal(player.photonView.ViewID, echo.CopiedPlayerViewId);
        Assert.Empty(Shown(echo.transform));

        StandIn.RunSeconds(1.4f);
        var copy = echo.transform.Find("Echo");
        Assert.Equal(Shown(copy), Shown(echo.transform));
        // Everything the player shows (Echo's lids move with its own expressions), but for one cosmetic slot:
        // the tell replaces what the player wears there.
        var face = player.playerAvatarVisuals.GetComponent<PlayerExpression>();
        var lids = new[] { face.eyelidLeft, face.eyelidRight }.SelectMany(l => l.GetComponentsInChildren<MeshFilter>(true)).Select(f => f.sharedMesh);
        var worn = Shown(player.transform).Except(lids);
        var shown = Shown(copy).Except(lids);
        var tell = Resources.Load<GameObject>(look.CosmeticResourcePath).GetComponentInChildren<MeshFilter>(true).sharedMesh;
        Assert.Equal([tell], shown.Except(worn));
        var replaced = player.playerAvatarVisuals.playerCosmetics.cosmeticEquipped.Where(c => (int)c.type == look.CosmeticSlot);
        Assert.Equal(replaced.SelectMany(c => Shown(c.transform)), worn.Except(shown));
        Assert.Equal(1, look.CosmeticChanges);
        Assert.EndsWith(" -> Cosmetic - " + tell.name, look.CosmeticDifference);
        // The copy's body wears the player's colour, and follows it live.
        Assert.Equal(Body(player.transform).GetColor("_AlbedoColor"), Body(copy).GetColor("_AlbedoColor"));
        Body(player.transform).SetColor("_AlbedoColor", Color.green);
        StandIn.Step();
        Assert.Equal(Color.green, Body(copy).GetColor("_AlbedoColor"));

        // The player's name shows once the player has looked at Echo for a second.
        var nameplate = echo.GetComponent<EchoNameplate>();
        Assert.Equal(0f, nameplate.Alpha);
        for (int i = 0; i < 66; i++)
        {
            camera.rotation = Quaternion.LookRotation(echo.transform.position + Vector3.up * 0.6f - camera.position);
            StandIn.Step();
        }
        Assert.Equal("Alice", nameplate.DisplayedName);
        Assert.True(nameplate.Alpha > 0.15f);

        // A flash of another colour than red shows on the copy, not on the player.
        var blue = new Color(0f, 0f, 1f, 1f);
        echo.GetComponent<EnemyHealth>().MaterialColorFlash(blue);
        StandIn.Step();
        Assert.Equal(blue, Body(copy).GetColor("_ColorOverlay"));
        Assert.NotEqual(blue, Body(player.transform).GetColor("_ColorOverlay"));
    }

    [Fact]
    public void DisguiseSelectionRules()
    {
        // The copied player is kept while present; else one is drawn; none from nobody.
        Assert.Equal(7, DisguiseSelection.Choose([3, 7], 7, _ => 0));
        Assert.Equal(9, DisguiseSelection.Choose([3, 9], 7, _ => 1));
        Assert.Equal(-1, DisguiseSelection.Choose([], 7, _ => 0));
        // After a rebirth the previous player is skipped unless alone; a current choice stays.
        Assert.Equal(9, DisguiseSelection.ChooseAfterRebirth([3, 9], -1, 3, _ => 0));
        Assert.Equal(3, DisguiseSelection.ChooseAfterRebirth([3], -1, 3, _ => 0));
        Assert.Equal(3, DisguiseSelection.ChooseAfterRebirth([3, 9], 3, 3, _ => 0));

        Option cap = new(0, "cosmetics/Cap"), beanie = new(0, "cosmetics/Beanie"), beret = new(0, "cosmetics/Beret"), glasses = new(18, "cosmetics/Glasses"),
            shades = new(18, "cosmetics/Shades"), nose = new(32, "cosmetics/Nose");
        Option[] all = [cap, beanie, beret, glasses, shades, nose, new(-1, "cosmetics/X"), new(0, "")], worn = [cap, glasses];
        // The two identities fix the choice on every client, whatever order the list comes in; it is never
        // something worn, and other identities reach every other item.
        var picks = Enumerable.Range(1, 40).SelectMany(p => Enumerable.Range(1, 10).Select(e => DisguiseSelection.ChooseCosmetic(all, worn, p, e))).ToArray();
        Assert.Equal(DisguiseSelection.ChooseCosmetic(all, worn, 5, 11), DisguiseSelection.ChooseCosmetic(all.Reverse().ToArray(), worn, 5, 11));
        Assert.Equal(new Option?[] { beanie, beret, nose, shades }, picks.Distinct().OrderBy(o => o.Value.Resource));
        // A slot with two items worn is left alone; with nothing left there is no choice.
        Assert.DoesNotContain(Enumerable.Range(1, 40).Select(i => DisguiseSelection.ChooseCosmetic(all, [cap, beanie], i, 3 * i)), o => o.Value.Slot == 0);
        Assert.Null(DisguiseSelection.ChooseCosmetic([cap], [cap], 1, 1));
        // Only an item worn alone in its slot may be removed.
        Assert.Equal(glasses, DisguiseSelection.ChooseRemoval([glasses, nose, cap], [glasses, cap, beanie], 4, 4));
        Assert.Null(DisguiseSelection.ChooseRemoval([nose, cap], [cap, beanie], 4, 4));

        // The flashlight shows only in a ready level, standing, with finite health left.
        Assert.True(DisguiseSelection.ShowFlashlight(true, true, false, false, 0.5f));
        Assert.False(DisguiseSelection.ShowFlashlight(false, true, false, false, 1f));
        Assert.False(DisguiseSelection.ShowFlashlight(true, false, false, false, 1f));
        Assert.False(DisguiseSelection.ShowFlashlight(true, true, true, false, 1f));
        Assert.False(DisguiseSelection.ShowFlashlight(true, true, false, true, 1f));
        Assert.False(DisguiseSelection.ShowFlashlight(true, true, false, false, 0f));
        Assert.False(DisguiseSelection.ShowFlashlight(true, true, false, false, float.PositiveInfinity));
        // A flash fades over its last 0.4 s; broken times show none.
        Assert.Equal(1f, DisguiseSelection.FlashAmount(12f, 10f));
        Assert.Equal(0.5f, DisguiseSelection.FlashAmount(10.4f, 10.2f), 4);
        Assert.Equal(0f, DisguiseSelection.FlashAmount(10f, 10.1f));
        Assert.Equal(0f, DisguiseSelection.FlashAmount(float.NaN, 10f));
    }
}
