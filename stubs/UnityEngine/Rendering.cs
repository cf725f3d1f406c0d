// Stand-in for UnityEngine's rendering parts (renderers, meshes, materials, property blocks, lights, cameras, animators, curves): they keep the values set on them, nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided }
    public enum LightProbeUsage {}
    public enum ReflectionProbeUsage {}
}

namespace UnityEngine
{
    public enum LightType { Spot }
    public enum LightRenderMode {}
    public enum LightShadows {}
    public enum LineAlignment { View }
    public enum LineTextureMode {}
    public enum SkinQuality {}
    public enum AnimatorCullingMode { AlwaysAnimate }

    public class Texture : Object {}
    public class Avatar : Object {}
    public class Gradient {}
    public class RuntimeAnimatorController : Object
    {
        public int layerCount = 1; // stand-in only: how many layers the controller has
    }

    // A placeholder mesh: no vertex data and no blend shapes.
    public class Mesh : Object
    {
        public int blendShapeCount => 0;
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> values = new();
        public Material() {} // stand-in only: a plain material; its properties are the ones set on it
        public Material(Material source) { name = source.name; mainTextureOffset = source.mainTextureOffset; CopyPropertiesFromMaterial(source); }
        public Vector2 mainTextureOffset;
        /// <summary>
        /// True only for names set on this material, whereas Unity answers from the material's
        /// shader, whatever has been set.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => values[name] = value;
        public void CopyPropertiesFromMaterial(Material mat)
        {
            values.Clear();
            foreach (var pair in mat.values) values[pair.Key] = pair.Value;
        }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other != null) foreach (var pair in other.values) values[pair.Key] = pair.Value;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff, receiveShadows = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage;
        public ReflectionProbeUsage reflectionProbeUsage;
        public Transform probeAnchor;
        public int sortingLayerID, sortingOrder;
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new();
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(sharedMaterials); }
        // Index -1 is the block for the whole renderer.
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            properties.CopyFrom(blocks.TryGetValue(materialIndex, out var b) ? b : null);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock(); copy.CopyFrom(properties); blocks[materialIndex] = copy;
        }
    }

    public class MeshRenderer : Renderer {}

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Mesh sharedMesh;
        public Bounds localBounds;
        public SkinQuality quality;
        public bool updateWhenOffscreen;
        readonly Dictionary<int, float> weights = new();
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
    }

    public class LineRenderer : Renderer
    {
        public LineAlignment alignment;
        public Gradient colorGradient;
        public LineTextureMode textureMode;
        public bool useWorldSpace = true;
        public AnimationCurve widthCurve;
        public float widthMultiplier = 1f;
        Vector3[] positions = new Vector3[0];
        public int positionCount
        {
            get => positions.Length;
            set { var p = positions; System.Array.Resize(ref p, value); positions = p; }
        }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f, innerSpotAngle, cookieSize = 10f, bounceIntensity = 1f;
        public float shadowStrength = 1f, shadowBias, shadowNormalBias, shadowNearPlane;
        public Texture cookie;
        public int cullingMask = -1;
        public LightRenderMode renderMode;
        public LightShadows shadows;
    }

    public class Camera : Behaviour
    {
        // The first enabled camera tagged "MainCamera".
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        public bool applyRootMotion, fireEvents = true;
        public AnimatorCullingMode cullingMode;
        public float speed = 1f;
        readonly Dictionary<string, object> parameters = new();
        readonly Dictionary<int, float> layerWeights = new();
        public int layerCount => runtimeAnimatorController ? runtimeAnimatorController.layerCount : 0;
        public void SetBool(string name, bool value) => parameters[name] = value;
        /// <summary>
        /// The trigger stays set because no transition ever consumes it, unlike Unity, which resets
        /// a trigger once a transition uses it.
        /// </summary>
        public void SetTrigger(string name) => parameters[name] = true;
        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;
        // No clips are played: binding and stepping leave the pose as it is.
        public void Rebind() {}
        public void Update(float deltaTime) {}
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    // Evaluated by straight lines between its keys.
    public class AnimationCurve
    {
        /// <summary>
        /// Keys keep no tangents, so curves that Unity would bend come out as straight segments.
        /// </summary>
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; } // stand-in only: for the stand-in game's curves
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            var k = keys.OrderBy(x => x.time).ToArray();
            if (time <= k[0].time) return k[0].value;
            for (int i = 1; i < k.Length; i++)
                if (time <= k[i].time) return Mathf.Lerp(k[i - 1].value, k[i].value, (time - k[i - 1].time) / Mathf.Max(k[i].time - k[i - 1].time, 1e-6f));
            return k[^1].value;
        }
    }
}
