// Stand-in for the host game's cosmetics (equipped items, assets, slot parents and their conditions), written from the plug-in's calls.
using System.Collections.Generic;
using UnityEngine;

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
    public bool firstSetup;
    public int[] colorsEquipped = { 0 };
    public List<Cosmetic> cosmeticEquipped = new();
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
