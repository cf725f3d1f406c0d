/*
 * Shows the copied player's name above the Echo in a clone of the game's nameplate, only after the
 * local camera has looked at it for a while. Each LateUpdate it finds the copied player by view
 * ID, creates the label when first needed, checks the game's name setting and state, samples the
 * camera's gaze every 0.25 s, fades the text, and places it on the canvas from a smoothed anchor
 * position. Hide clears the look counters, and OnDisable also destroys the cloned label.
 */
namespace RepoEnemyMod;

using HarmonyLib;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// Shows the copied player's name only while an observer lingers in front of it.
[DefaultExecutionOrder(11000)]
public sealed class EchoNameplate : MonoBehaviour
{
    /// <summary>
    /// Field accessors by name for the player's name, the game's name setting and the enemy's dead
    /// flag.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerAvatar, string> PlayerName =
        AccessTools.FieldRefAccess<PlayerAvatar, string>("playerName");
    static readonly AccessTools.FieldRef<GameplayManager, bool> NamesEnabled =
        AccessTools.FieldRefAccess<GameplayManager, bool>("playerNames");
    static readonly AccessTools.FieldRef<EnemyHealth, bool> Dead =
        AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");

    EchoController controller;
    EchoAppearance appearance;
    EnemyHealth health;
    PlayerAvatar source;
    GameObject label;
    TextMeshProUGUI text;
    RectTransform rect;
    float checkAt;
    /// <summary>
    /// showTimer is the visible time left, showTotal the look time gathered, and resetTimer the
    /// grace period before that total is dropped.
    /// </summary>
    float showTimer, showTotal, resetTimer;
    float followY;
    Vector3 follow;
    public string DisplayedName => text ? text.text : "";
    public float Alpha => text ? text.color.a : 0;
    public Vector3 WorldPosition { get; private set; }

    void Awake()
    {
        controller = GetComponent<EchoController>();
        appearance = GetComponent<EchoAppearance>();
        health = GetComponent<EnemyHealth>();
    }

    /// <summary>
    /// Creates the label when first needed; returns false while the world UI parent or its prefab
    /// is missing, so LateUpdate hides and tries again. The game's own script is disabled so it
    /// does not overwrite text or position; alpha starts at 0 and rich text is off, so names are
    /// shown literally.
    /// </summary>
    bool EnsureLabel()
    {
        if (label) return true;
        var spawn = WorldSpaceUIParent.instance;
        if (!spawn || !spawn.playerNamePrefab) return false;
        label = Instantiate(spawn.playerNamePrefab, spawn.transform.position,
            spawn.transform.rotation, spawn.transform);
        label.name = "Echo copied-player name";
        // Reuse the game's nameplate without its own update logic.
        var game = label.GetComponent<WorldSpaceUIPlayerName>();
        game.enabled = false;
        text = game.text;
        rect = label.GetComponent<RectTransform>();
        text.color = new Color(1, 1, 1, 0);
        text.richText = false;
        follow = transform.position;
        followY = 1.5f;
        return true;
    }

    void LateUpdate()
    {
        // Missing camera, HUD, anchor or a dead enemy hides the label.
        var camera = Camera.main;
        if (!camera || !HUDCanvas.instance || !CameraUtils.Instance ||
            !appearance.NameAnchor || Dead(health)) { Hide(); return; }
        // Reassign after view-ID remapping. Compare the actual live replica.
        if (!source || !source.photonView || source.photonView.ViewID != controller.CopiedPlayerViewId)
            source = SemiFunc.PlayerGetList().FirstOrDefault(p =>
                p && p.photonView && p.photonView.ViewID == controller.CopiedPlayerViewId);
        // Stays hidden while no live player has the copied view ID; the lookup repeats every
        // frame.
        if (!source || !EnsureLabel()) { Hide(); return; }
        text.text = PlayerName(source);
        // The game's name setting and state decide whether the name may show;
        // looking at Echo long enough reveals it.
        bool allowed = GameDirector.instance &&
            GameDirector.instance.currentState == GameDirector.gameState.Main &&
            GameplayManager.instance && NamesEnabled(GameplayManager.instance) &&
            (!Map.Instance || !Map.Instance.Active) &&
            !SpectateCamera.instance;
        // A look sets a 0.5 s grace; if no look follows within it, the gathered total resets.
        if (resetTimer > 0 && (resetTimer -= Time.deltaTime) <= 0) showTotal = 0;
        // Gaze is sampled every 0.25 s: four hits in a row, each within 0.5 s of the last, bring
        // the total to 1 and show the name for 0.5 s, and each later hit renews it.
        if (Time.time >= checkAt)
        {
            checkAt = Time.time + 0.25f;
            if (allowed && LookedAt(camera))
            {
                showTotal += 0.25f;
                resetTimer = 0.5f;
                if (showTotal >= 1f) showTimer = 0.5f;
            }
        }
        bool show = allowed && showTimer > 0 && !string.IsNullOrEmpty(text.text);
        showTimer = Mathf.Max(0, showTimer - Time.deltaTime);
        // Fades in toward half alpha at rate 5 and out quickly at rate 20.
        text.color = Color.Lerp(text.color, new Color(1, 1, 1, show ? 0.5f : 0),
            Time.deltaTime * (show ? 5 : 20));
        // Stabilize the projection against the animation's vertical wobble.
        var anchor = appearance.NameAnchor.position;
        // Horizontal follow uses the anchor's x and z at the root's height; the vertical offset is
        // smoothed separately.
        var target = new Vector3(anchor.x, transform.position.y, anchor.z);
        follow = Vector3.Lerp(follow, target, Time.deltaTime * 30f);
        float targetY = anchor.y - transform.position.y + 0.35f;
        // Slow path for normal bobbing; faster catch-up for a real velocity jump.
        followY = Mathf.Lerp(followY, targetY,
            Time.deltaTime * (Mathf.Abs(followY - targetY) > 0.2f ? 20f : 3f));
        WorldPosition = follow + Vector3.up * followY;
        // Shrink the text with distance from the camera.
        text.fontSize = 20f - Vector3.Distance(WorldPosition, camera.transform.position);
        rect.anchoredPosition = SemiFunc.UIWorldToCanvasPosition(WorldPosition);
    }

    /// <summary>
    /// Sphere-casts 15 m from the camera against the Player layer for this body's colliders. A hit
    /// counts only if a ray back to the camera through vision-blocking layers, triggers included,
    /// meets nothing else.
    /// </summary>
    bool LookedAt(Camera camera)
    {
        foreach (var hit in Physics.SphereCastAll(camera.transform.position, 0.25f,
                     camera.transform.forward, 15f, LayerMask.GetMask("Player"),
                     QueryTriggerInteraction.Ignore))
        {
            if (!hit.collider.transform.IsChildOf(transform)) continue;
            // Only count the hit if nothing else blocks the line back to the camera.
            var toCamera = camera.transform.position - hit.point;
            var checkMask = SemiFunc.LayerMaskGetVisionObstruct() &
                ~LayerMask.GetMask("Player");
            if (!Physics.RaycastAll(hit.point, toCamera.normalized, toCamera.magnitude,
                    checkMask, QueryTriggerInteraction.Collide)
                .Any(h => !h.collider.transform.IsChildOf(transform))) return true;
        }
        return false;
    }

    void Hide()
    {
        if (text) text.color = new Color(1, 1, 1, 0);
        showTimer = showTotal = resetTimer = 0;
    }

    void OnDisable()
    {
        Hide();
        // The label is a clone of the game's prefab; remove it with this component.
        if (label) { label.SetActive(false); Destroy(label); }
        // Clearing these makes EnsureLabel create a fresh label and restart sampling when enabled
        // again.
        label = null; text = null; rect = null; source = null; checkAt = 0;
    }
}
