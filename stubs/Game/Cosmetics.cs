// Stand-in for the host game's cosmetics (equipped items, assets, slot parents and their conditions), written from the plug-in's calls.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// PlayerCosmetics.Update runs first setup once, as soon as Time.time reaches standInOutfitAt. It
/// clears earlier items and builds one tinted copy of the "Player Avatar - Body" material from
/// StandInPalette, with the index clamped so that 99 picks white. It then instantiates each outfit
/// resource path under the parent of the slot whose type matches the prefab's Cosmetic. Finally it
/// moves every CosmeticOffsetCondition to the first offset whose types another worn item has, and
/// records the colour in colorsEquipped. The remaining classes only hold data.
/// </summary>
public class PlayerCosmetics : MonoBehaviour
{
    [System.Serializable]
    public class CosmeticParent
    {
        public SemiFunc.CosmeticType cosmeticType;
        public Transform parent;
        public bool resetTransform;
        public List<Transform> baseMeshParents = new();
        public List<Transform> baseMeshes = new();
    }
    public List<CosmeticParent> cosmeticParents = new();
    public bool firstSetup = true;
    public int[] colorsEquipped = { 0 };
    public List<Cosmetic> cosmeticEquipped = new();
    // stand-in only: the outfit this player chose (cosmetic resource paths, palette colour) and when it arrives
    internal string[] standInOutfit = new string[0];
    internal int standInColour;
    internal float standInOutfitAt;
    internal static readonly Color[] StandInPalette = { new(0.6f, 0.6f, 0.6f, 1f), Color.red, Color.green, new(0f, 0f, 1f, 1f), new(1f, 0.92f, 0.016f, 1f), new(1f, 0.5f, 0f, 1f), new(0.6f, 0.2f, 0.8f, 1f), Color.white };

    // First setup ends once the outfit has arrived: the body takes its colour and each cosmetic is put on under its slot's parent.
    void Update()
    {
        if (!firstSetup || Time.time < standInOutfitAt) return;
        foreach (var old in cosmeticEquipped) if (old) Destroy(old.gameObject);
        cosmeticEquipped.Clear();
        var visuals = GetComponent<PlayerAvatarVisuals>();
        var colour = StandInPalette[Mathf.Clamp(standInColour, 0, StandInPalette.Length - 1)];
        Material body = null;
        foreach (var renderer in visuals.meshParent.GetComponentsInChildren<Renderer>(true))
            for (int i = 0; i < renderer.sharedMaterials.Length; i++)
                if (renderer.sharedMaterials[i] && renderer.sharedMaterials[i].name == "Player Avatar - Body")
                {
                    if (!body) { body = new Material(renderer.sharedMaterials[i]); body.SetColor("_AlbedoColor", colour); }
                    renderer.sharedMaterials[i] = body;
                }
        foreach (var path in standInOutfit)
        {
            var prefab = Resources.Load<GameObject>(path);
            var slot = prefab ? cosmeticParents.Find(p => p.cosmeticType == prefab.GetComponent<Cosmetic>().type) : null;
            if (slot == null) continue;
            var item = Instantiate(prefab, slot.parent.position, slot.parent.rotation, slot.parent).GetComponent<Cosmetic>();
            if (!slot.resetTransform) item.transform.localPosition = prefab.transform.localPosition;
            item.gameObject.SetActive(true);
            cosmeticEquipped.Add(item);
        }
        // An item with an offset condition takes the first offset that another worn item's slot matches.
        foreach (var condition in cosmeticEquipped.SelectMany(c => c.GetComponentsInChildren<CosmeticOffsetCondition>(true)))
        {
            var offset = condition.offsets.Find(o => cosmeticEquipped.Any(c => !condition.transform.IsChildOf(c.transform) && o.cosmeticTypes.Contains(c.type)));
            if (offset == null) continue;
            condition.transform.localPosition = offset.position;
            condition.transform.localEulerAngles = offset.rotation;
            condition.transform.localScale = offset.scale;
        }
        colorsEquipped = new[] { standInColour };
        firstSetup = false;
    }
}

public class Cosmetic : MonoBehaviour
{
    public SemiFunc.CosmeticType type;
    public List<Transform> meshParents = new();
    public CosmeticAsset cosmeticAsset;
    public CosmeticTypeAsset cosmeticTypeAsset;
}

public class CosmeticAsset : ScriptableObject
{
    public SemiFunc.CosmeticType type;
    public PrefabRef prefab;
    public List<CosmeticCustomCondition.Type> customTypeList = new();
}

public class CosmeticTypeAsset : ScriptableObject
{
    public bool meshSwitch;
    public List<CosmeticCustomCondition.Type> customTypeList = new();
}

public class CosmeticCustomCondition : MonoBehaviour
{
    public enum Type { AlwaysFlatBody, AlwaysFlatHead, HideFlatHeadUsingBody, HideFlatHeadUsingHead }
    public List<Type> types = new();
}

public class CosmeticHideCondition : MonoBehaviour
{
    public List<SemiFunc.CosmeticType> cosmeticTypeList = new();
    public List<CosmeticCustomCondition.Type> customList = new();
    public List<CosmeticAsset> cosmeticList = new();
    public List<PlayerAvatarVisuals.Pose> playerPosesList = new();
}

public class CosmeticSwitchCondition : MonoBehaviour
{
    [System.Serializable]
    public class Setup
    {
        public Transform transformActive, transformInactive;
        public List<SemiFunc.CosmeticType> cosmeticTypes = new();
        public List<CosmeticCustomCondition.Type> customTypes = new();
        public List<CosmeticAsset> cosmetics = new();
        public List<PlayerAvatarVisuals.Pose> playerPoses = new();
    }
    public List<Setup> setups = new();
}

public class CosmeticOffsetCondition : MonoBehaviour
{
    [System.Serializable]
    public class Offset
    {
        public List<SemiFunc.CosmeticType> cosmeticTypes = new();
        public List<CosmeticCustomCondition.Type> customTypes = new();
        public List<CosmeticAsset> cosmetics = new();
        public List<PlayerAvatarVisuals.Pose> playerPoses = new();
        public Vector3 position, rotation, scale = Vector3.one;
    }
    public List<Offset> offsets = new();
    Vector3 positionDefault, rotationDefault, scaleDefault = Vector3.one;

    // A scene item remembers its transform as found before any offset applies.
    void Awake()
    {
        positionDefault = transform.localPosition;
        rotationDefault = transform.localEulerAngles;
        scaleDefault = transform.localScale;
    }
}

public class CosmeticBlocked : MonoBehaviour
{
    public Transform transformUnblocked, transformBlocked;
}
