// Stand-in for the host game's own scene setup (cosmetics part): the head cosmetics it ships and a player's outfit.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class StandInGame
{
    static readonly List<CosmeticAsset> cosmeticAssets = new();

    // The head cosmetics the game ships, each a prefab resource with a Cosmetic (mesh parent and mesh) and its
    // asset in the meta manager's catalogue; the beret sits higher over eyewear.
    static void RegisterCosmetics()
    {
        var slots = new Dictionary<int, CosmeticTypeAsset>();
        foreach (var (slot, name) in new[] { (0, "Hat - Cap"), (0, "Hat - Beanie"), (0, "Hat - Beret"), (18, "Eyewear - Square Glasses"), (18, "Eyewear - Monocle"), (18, "Eyewear - Shades"), (32, "Face Bottom - Moustache Thin"), (32, "Face Bottom - Moustache Huge"), (32, "Face Bottom - Clown nose") })
        {
            var item = new GameObject("Cosmetic - " + name);
            item.SetActive(false);
            var cosmetic = item.AddComponent<Cosmetic>();
            cosmetic.type = (SemiFunc.CosmeticType)slot;
            var mesh = Part(item.transform, "Mesh", Vector3.zero);
            Mesh(mesh, Material("Cosmetic - " + name));
            mesh.GetComponent<MeshFilter>().sharedMesh.name = name;
            cosmetic.meshParents.Add(mesh);
            if (name == "Hat - Beret")
                mesh.gameObject.AddComponent<CosmeticOffsetCondition>().offsets.Add(new CosmeticOffsetCondition.Offset { cosmeticTypes = { (SemiFunc.CosmeticType)18 }, position = new Vector3(0f, 0.03f, 0f) });
            string path = "cosmetics/" + item.name;
            var asset = cosmetic.cosmeticAsset = ScriptableObject.CreateInstance<CosmeticAsset>();
            asset.name = item.name;
            asset.type = cosmetic.type;
            asset.prefab = new PrefabRef { ResourcePath = path, Prefab = item };
            if (!slots.TryGetValue(slot, out var slotAsset)) slots[slot] = slotAsset = ScriptableObject.CreateInstance<CosmeticTypeAsset>();
            cosmetic.cosmeticTypeAsset = slotAsset;
            cosmeticAssets.Add(asset);
            Resources.Register(path, item);
        }
    }

    // Gives a player its outfit: a body colour (index into the palette) and head cosmetics by name ("Hat - Cap").
    // The outfit arrives after `arrivesIn` seconds; until then the player's cosmetics stay in first setup.
    public static void Dress(PlayerAvatar player, int colour, float arrivesIn, params string[] cosmetics)
    {
        var outfit = player.playerAvatarVisuals.playerCosmetics;
        outfit.firstSetup = true;
        outfit.standInColour = colour;
        outfit.standInOutfit = cosmetics.Select(c => "cosmetics/Cosmetic - " + c).ToArray();
        outfit.standInOutfitAt = Time.time + arrivesIn;
    }
}
