/*
 * Builds a visual-only copy of a stock FlashlightController's mesh and spotlight under a hand
 * transform and aims the light each frame. Create checks that the hand lies under the visual root
 * and that the reference is outside any valid scene with a mesh, a spot light and a follow
 * transform. It copies mesh, materials and light settings into an inactive container on the hand,
 * and returns null when a requirement fails or an exception is thrown. Tick shows or hides the
 * copy and slerps the spotlight toward a look point, at most 45 degrees off the hand's forward.
 * Hide switches it off, and Dispose also destroys the container, once.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace RepoEnemyMod;

// A passive copy of the stock appearance. None of its Photon/sound components
// are copied, so it cannot trigger the game's flicker, light-level, lamp, or
// battery interactions.
public sealed class EchoFlashlight : IDisposable
{
    private readonly Transform hand;
    /// <summary>
    /// Records whether the last Tick showed the light, so the first visible Tick snaps to its aim
    /// instead of smoothing.
    /// </summary>
    private bool wasVisible;
    private bool disposed;

    public Transform Root { get; }
    public MeshRenderer MeshRenderer { get; }
    public Mesh BorrowedMesh { get; }
    public Light Spotlight { get; }
    /// <summary>
    /// True only while the container is active in the hierarchy and the spotlight is enabled.
    /// </summary>
    public bool Visible => Root && Root.gameObject.activeInHierarchy && Spotlight && Spotlight.enabled;

    private EchoFlashlight(Transform root, Transform hand, MeshRenderer renderer, Mesh mesh, Light light)
    {
        Root = root; this.hand = hand; MeshRenderer = renderer; BorrowedMesh = mesh; Spotlight = light;
    }

    public static EchoFlashlight Create(Transform visualRoot, Transform handTarget, FlashlightController reference)
    {
        if (!visualRoot || !handTarget || !handTarget.IsChildOf(visualRoot) ||
            !reference || reference.gameObject.scene.IsValid() ||
            !reference.mesh || !reference.spotlight || !reference.FollowTransformClient)
        {
            return null;
        }
        MeshFilter sourceFilter = reference.mesh.GetComponent<MeshFilter>();
        // Only spot lights are copied; any other light type makes Create return null.
        if (!sourceFilter || !sourceFilter.sharedMesh || reference.spotlight.type != LightType.Spot) return null;

        GameObject container = null;
        try
        {
            container = new GameObject("Echo flashlight (visual only)");
            // Add every renderer/light component while inactive, then enable
            // once at the end so creation cannot front-run configuration.
            container.SetActive(false);
            // The container and its children take the visual root's layer, so they render and cull
            // with it.
            container.layer = visualRoot.gameObject.layer;
            Transform containerTransform = container.transform;
            containerTransform.SetParent(handTarget, false);

            GameObject meshObject = new GameObject("Stock flashlight mesh") { layer = container.layer };
            Transform meshTransform = meshObject.transform;
            meshTransform.SetParent(containerTransform, false);
            // The mesh offset and rotation are expressed in the reference root's space, so the
            // mesh sits on the hand as it sat on the reference.
            meshTransform.localPosition = reference.transform.InverseTransformPoint(reference.mesh.transform.position);
            meshTransform.localRotation = Quaternion.Inverse(reference.transform.rotation) * reference.mesh.transform.rotation;
            Vector3 sourceScale = reference.transform.lossyScale, meshScale = reference.mesh.transform.lossyScale;
            // Each axis scale is the mesh's world scale over the root's, so a mesh at 0.5 under a
            // root at 2 gets 0.25.
            meshTransform.localScale = new Vector3(Ratio(meshScale.x, sourceScale.x), Ratio(meshScale.y, sourceScale.y), Ratio(meshScale.z, sourceScale.z));

            MeshFilter meshFilter = meshObject.AddComponent<MeshFilter>();
            // Mesh and materials are assigned by reference, not duplicated, which is why the mesh
            // is exposed as BorrowedMesh.
            meshFilter.sharedMesh = sourceFilter.sharedMesh;
            MeshRenderer renderer = meshObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = reference.mesh.sharedMaterials;
            // Shadow casting is forced on, whatever the source renderer uses.
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = reference.mesh.receiveShadows;
            renderer.lightProbeUsage = reference.mesh.lightProbeUsage;
            renderer.reflectionProbeUsage = reference.mesh.reflectionProbeUsage;

            GameObject spotlightObject = new GameObject("Echo flashlight spotlight") { layer = container.layer };
            spotlightObject.transform.SetParent(containerTransform, false);
            // Only the spotlight's position is taken from the reference; Tick sets its rotation.
            spotlightObject.transform.localPosition = reference.transform.InverseTransformPoint(reference.spotlight.transform.position);
            Light light = spotlightObject.AddComponent<Light>();
            Light source = reference.spotlight;
            light.type = LightType.Spot;
            light.color = source.color;
            light.intensity = source.intensity;
            light.range = source.range;
            light.spotAngle = source.spotAngle;
            light.innerSpotAngle = source.innerSpotAngle;
            light.cookie = source.cookie;
            light.cookieSize = source.cookieSize;
            light.cullingMask = source.cullingMask;
            light.renderMode = source.renderMode;
            light.shadows = source.shadows;
            light.shadowStrength = source.shadowStrength;
            light.shadowBias = source.shadowBias;
            light.shadowNormalBias = source.shadowNormalBias;
            light.shadowNearPlane = source.shadowNearPlane;
            light.bounceIntensity = source.bounceIntensity;
            light.enabled = false;

            // The container is still inactive here; the first Tick with visible true activates it.
            return new EchoFlashlight(containerTransform, handTarget, renderer, sourceFilter.sharedMesh, light);
        }
        catch (Exception exception)
        {
            // On failure the partly built container is destroyed before the warning is logged and
            // null is returned.
            if (container) Release(container);
            UnityEngine.Debug.LogWarning("Echo flashlight unavailable; appearance retained: " + exception.Message);
            return null;
        }
    }

    public void Tick(bool visible, Vector3 echoLookPoint, float deltaTime)
    {
        if (disposed || !Root || !Spotlight) return;
        // The copy is hidden whenever the hand object is inactive, whatever the caller asked.
        visible &= hand && hand.gameObject.activeInHierarchy;
        Root.gameObject.SetActive(visible);
        Spotlight.enabled = visible;
        if (!visible) { wasVisible = false; return; }

        Vector3 desired = echoLookPoint - Spotlight.transform.position;
        // A look vector that is NaN, infinite, or shorter than about 0.032 falls back to the
        // hand's forward.
        if (!Finite(desired) || desired.sqrMagnitude < 0.001f) desired = hand.forward;
        // Caps the aim at 45 degrees from the hand's forward, so a look point 90 degrees to the
        // side yields 45.
        desired = Vector3.RotateTowards(hand.forward, desired.normalized, 45f * Mathf.Deg2Rad, 0f);
        Quaternion target = Quaternion.LookRotation(desired, hand.up);
        // A deltaTime of 0.016 moves the light 16 percent of the way to its target. The first
        // visible frame or a NaN deltaTime gives 1, which snaps.
        float t = wasVisible && !float.IsNaN(deltaTime) ? Mathf.Clamp01(deltaTime * 10f) : 1f;
        Spotlight.transform.rotation = Quaternion.Slerp(Spotlight.transform.rotation, target, t);
        wasVisible = true;
    }

    public void Hide()
    {
        if (Spotlight) Spotlight.enabled = false;
        if (Root) Root.gameObject.SetActive(false);
        wasVisible = false;
    }

    public void Dispose()
    {
        // Repeated calls after the first do nothing.
        if (disposed) return;
        disposed = true;
        Hide();
        if (Root) Release(Root.gameObject);
    }

    private static bool Finite(Vector3 v)
    {
        return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }
    private static float Ratio(float a, float b)
    {
        // Divisors with magnitude at or below 0.0001, and NaN divisors, give a ratio of 1.
        return !(Mathf.Abs(b) > 0.0001f) ? 1f : a / b;
    }
    private static void Release(UnityEngine.Object owned)
    {
        // Destroy is used in play mode and DestroyImmediate outside it.
        if (Application.isPlaying) UnityEngine.Object.Destroy(owned);
        else UnityEngine.Object.DestroyImmediate(owned);
    }
}
