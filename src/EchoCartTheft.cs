/*
 * Runs a host-side enemy behaviour that claims a nearby loaded, unattended cart, walks a navmesh
 * path to its handle, rolls it along with the group, pauses, then drives it away from a companion
 * player or toward a measured drop. Tick makes the per-frame decisions and advances a
 * CartMischiefCycle that holds the stage. FixedUpdate and AfterStockCartPhysics both revalidate
 * the grip, and only the latter then pushes the cart's rigidbody with forces and yaw torque. A
 * static Claims map ties each cart to one thief, and Release undoes the claim and schedules the
 * next attempt. A player who grabs the cart back mid-theft is kept for TakeRetaliation.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace RepoEnemyMod
{
    /// <summary>Authoritative model: approach, passive help, prepare, then steal.</summary>
    public sealed class EchoCartTheft : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance and kept across scenes. TryStart skips carts claimed by another
        /// live thief, and Release removes an entry only when it points at this instance.
        /// </summary>
        private static readonly Dictionary<PhysGrabCart, EchoCartTheft> Claims = new Dictionary<PhysGrabCart, EchoCartTheft>();
        /// <summary>
        /// Harmony field references read private game fields by name. Each can also be assigned, as
        /// in ActiveCart(cart) = false in Release.
        /// </summary>
        private static readonly AccessTools.FieldRef<PhysGrabCart, int> Haul = AccessTools.FieldRefAccess<PhysGrabCart, int>("haulCurrent");
        private static readonly AccessTools.FieldRef<PhysGrabCart, int> Count = AccessTools.FieldRefAccess<PhysGrabCart, int>("itemsInCartCount");
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Disabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
        private static readonly AccessTools.FieldRef<EnemyHealth, bool> Dead = AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");
        private static readonly AccessTools.FieldRef<PhysGrabObject, bool> Frozen = AccessTools.FieldRefAccess<PhysGrabObject, bool>("frozen");
        private static readonly AccessTools.FieldRef<PhysGrabCart, bool> ActiveCart = AccessTools.FieldRefAccess<PhysGrabCart, bool>("cartActive");
        private static readonly AccessTools.FieldRef<PhysGrabCart, bool> Pulled = AccessTools.FieldRefAccess<PhysGrabCart, bool>("cartBeingPulled");
        private static readonly AccessTools.FieldRef<PhysGrabCart, List<PhysGrabObject>> Cargo = AccessTools.FieldRefAccess<PhysGrabCart, List<PhysGrabObject>>("itemsInCart");
        private static readonly AccessTools.FieldRef<PhysGrabObject, float> MassTimer = AccessTools.FieldRefAccess<PhysGrabObject, float>("timerAlterMass");
        private static readonly AccessTools.FieldRef<PhysGrabObject, float> MassValue = AccessTools.FieldRefAccess<PhysGrabObject, float>("alterMassValue");
        private static readonly AccessTools.FieldRef<PhysGrabObject, float> DragTimer = AccessTools.FieldRefAccess<PhysGrabObject, float>("timerAlterDrag");
        private static readonly AccessTools.FieldRef<PhysGrabObject, float> DragValue = AccessTools.FieldRefAccess<PhysGrabObject, float>("alterDragValue");
        private static readonly AccessTools.FieldRef<PhysGrabObject, float> AngularDragTimer = AccessTools.FieldRefAccess<PhysGrabObject, float>("timerAlterAngularDrag");
        private static readonly AccessTools.FieldRef<PhysGrabObject, float> AngularDragValue = AccessTools.FieldRefAccess<PhysGrabObject, float>("alterAngularDragValue");
        private static readonly AccessTools.FieldRef<RoomVolumeCheck, bool> InTruck = AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inTruck");

        /// <summary>
        /// Component references filled in Awake from the same GameObject.
        /// </summary>
        private EchoMotor motor; private EnemyHealth health; private NavMeshAgent agent;
        private EchoController brain; private Enemy enemy; private PhysGrabCart cart; private PhysGrabObject item;
        private Rigidbody body; private readonly CartMischiefCycle cycle = new CartMischiefCycle();
        /// <summary>
        /// nextTry gates random start attempts. expires is a 28-second deadline, renewed when the
        /// grip is taken. routeAt, approachAt and replanAt throttle re-planning. arrivedAt records
        /// when the route point was reached, with 0 meaning not yet. gripDistance eases between
        /// pull and push spacing.
        /// </summary>
        private float nextTry, expires, routeAt, approachAt, arrivedAt, replanAt, gripDistance = CartTheftMotion.PullDistance;
        /// <summary>
        /// forced makes the cycle treat every frame as unwatched. pulling is true for non-hazard
        /// routes, where the cart trails behind Echo. physicallyBlocked is rewritten on every
        /// driven physics step.
        /// </summary>
        private bool forced, pulling, physicallyBlocked;
        private readonly CartTheftProgress progress = new CartTheftProgress();
        /// <summary>
        /// route is where Echo walks and cartRoute is where the cart should end up. approach is the
        /// standing point at the handle. approachCartPosition and approachCartRotation snapshot the
        /// cart's pose so a moved cart can be detected.
        /// </summary>
        private Vector3 route, cartRoute, approach, approachCartPosition, driveDirection;
        private Quaternion approachCartRotation;
        private List<Vector3> approachPath;
        /// <summary>
        /// retaliation holds the player who took the cart back during a theft until TakeRetaliation
        /// reads it. companionAtGrab is fixed at the first Tick of a claim.
        /// </summary>
        private PlayerAvatar retaliation, companionAtGrab;

        public CartMischiefCycle.Stage Stage => cycle.Current;
        /// <summary>
        /// Relies on stage ordering: any stage at or after Helping counts as holding.
        /// </summary>
        public bool IsHolding => cart && Stage >= CartMischiefCycle.Stage.Helping;
        public PhysGrabCart Cart => cart;
        public int TheftStarts { get; private set; }
        public int HazardRoutes { get; private set; }
        public Vector3 Destination { get; private set; }
        /// <summary>
        /// Zero while Readying or blocked. While Stealing it comes from LeaderPace of the flat
        /// cart-to-Echo distance; otherwise it is 1.6.
        /// </summary>
        public float Pace => Stage != CartMischiefCycle.Stage.Readying && !physicallyBlocked
            ? Stage == CartMischiefCycle.Stage.Stealing && body ? CartTheftMotion.LeaderPace(Flat(body.position, transform.position)) : 1.6f : 0f;
        public Vector3 GrabPoint => cart && cart.cartGrabPoint ? cart.cartGrabPoint.position : transform.position;
        /// <summary>
        /// When holding, looks 5 units along driveDirection and 1 up. During Readying the yaw
        /// swings by sin((1.2 − Remaining)·π/0.6)·65°. For example, Remaining 1.2 gives 0°, 0.9
        /// gives 65° and 0.6 gives 0°. Otherwise it looks at the grab point.
        /// </summary>
        public Vector3 LookAt => IsHolding ? transform.position
            + Quaternion.Euler(0f, Stage == CartMischiefCycle.Stage.Readying
                ? Mathf.Sin((1.2f - cycle.Remaining) * Mathf.PI / 0.6f) * 65f : 0f, 0f)
            * driveDirection * 5f + Vector3.up : GrabPoint;

        /// <summary>
        /// Returns -1 unless a cart is held; reads the cart's PhotonView.
        /// </summary>
        public int CartViewId => IsHolding && cart ? cart.GetComponent<PhotonView>().ViewID : -1;

        private void Awake()
        {
            motor = GetComponent<EchoMotor>(); health = GetComponent<EnemyHealth>(); agent = GetComponent<NavMeshAgent>();
            brain = GetComponent<EchoController>(); enemy = GetComponent<Enemy>();
        }

        /// <summary>
        /// The first attempt comes a random 25–40 seconds after enabling. The scene handler is
        /// removed again in OnDisable.
        /// </summary>
        private void OnEnable() { nextTry = Time.time + Random.Range(25f, 40f); SceneManager.activeSceneChanged += SceneChanged; }

        private void SceneChanged(Scene previous, Scene next)
        {
            // A scene change drops both the claim and any pending retaliation target.
            Release("scene changed"); retaliation = null;
        }

        /// <summary>
        /// True only on the host, for a claimed cart whose thief is enabled, holding, upright,
        /// alive and not being out-grabbed by an enabled player.
        /// </summary>
        public static bool Holding(PhysGrabCart c) => c && Claims.TryGetValue(c, out var t) && t && t.isActiveAndEnabled
            && t.IsHolding && SemiFunc.IsMasterClientOrSingleplayer() && !t.motor.IsTumbling
            && !Dead(t.health) && !t.PlayerHolder();

        private static bool Usable(PhysGrabCart c)
        {
            // Rejects small carts, frozen, unspawned, dead or kinematic ones, and carts whose room
            // check says they are in the truck. A cart without a RoomVolumeCheck passes the truck
            // test.
            if (!c || !c.isActiveAndEnabled || c.isSmallCart) return false;
            var item = c.GetComponent<PhysGrabObject>(); var body = c.GetComponent<Rigidbody>();
            var room = c.GetComponent<RoomVolumeCheck>();
            return item && item.isActiveAndEnabled && item.spawned && !item.dead && !Frozen(item)
                && body && !body.isKinematic && (!room || !InTruck(room));
        }

        /// <summary>
        /// Loaded when either the item count or the haul is above zero.
        /// </summary>
        private bool Loaded => cart && (Count(cart) > 0 || Haul(cart) > 0);

        // ---------- Debug ----------
        public string TestStart(bool ignoreWatching = true)
        {
            // Debug entry point. It releases any current cart before setting forced, and clears
            // forced again on failure so later normal attempts respect watching.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return "Only the host can test Echo's cart theft.";
            if (motor.IsTumbling) return "Let Echo stand up first.";
            Release(); forced = ignoreWatching;
            if (!TryStart())
            {
                forced = false;
                return "No reachable loaded, unattended cart nearby. Put valuables in a cart outside the truck.";
            }
            return "Echo cart test: approach, help briefly, prepare, then steal. "
                + (ignoreWatching ? "This demonstration ignores watching; " : "Prefers an unwatched opening; ")
                + "Q or grabbing the cart interrupts.";
        }

        private bool TryStart()
        {
            // OrderByDescending on a bool puts carts whose haul meets CartLootMinimum first, then
            // nearer ones. With a minimum of 20, a cart hauling 50 at 12 m beats one hauling 5 at
            // 3 m.
            var loaded = FindObjectsOfType<PhysGrabCart>().Where(Usable)
                .OrderByDescending(c => Haul(c) >= EnemyMod.CartLootMinimum.Value)
                .ThenBy(c => (c.transform.position - transform.position).sqrMagnitude);
            foreach (var c in loaded)
            {
                // A claim whose owner was destroyed fails the Unity bool check, so that cart can
                // be taken over.
                if (Claims.TryGetValue(c, out var owner) && owner && owner != this) continue;
                if (Vector3.Distance(transform.position, c.transform.position) > 14f) continue;
                if (Haul(c) <= 0 && Count(c) <= 0) continue;
                var grabObject = c.GetComponent<PhysGrabObject>();
                // Any enabled player grabbing the cart rules it out.
                if (grabObject.playerGrabbing.Any(p => p && p.playerAvatar && !Disabled(p.playerAvatar))) continue;
                // The handle position is first computed, then snapped to a navmesh point with a
                // complete path. Both calls write into approach.
                if (!EchoCartApproach.HandlePosition(motor, c, out approach)
                    || !Reachable(approach, out approach)) continue;
                approachPath = EchoCartApproach.Find(motor, c, approach);
                if (approachPath == null) continue;
                // Commits the claim and resets all per-claim state: a new cycle, a 28-second
                // deadline, zeroed timers, a pose snapshot, and driveDirection set to the cart's
                // flattened forward.
                cart = c; item = grabObject; body = c.GetComponent<Rigidbody>(); Claims[cart] = this;
                cycle.Begin(); expires = Time.time + 28f;
                Destination = approach;
                routeAt = approachAt = arrivedAt = replanAt = 0f;
                gripDistance = CartTheftMotion.PullDistance;
                approachCartPosition = c.transform.position;
                physicallyBlocked = pulling = false;
                approachCartRotation = c.transform.rotation;
                driveDirection = c.transform.forward; driveDirection.y = 0f; driveDirection.Normalize();
                EnemyMod.Log.LogInfo("Echo is approaching a loaded cart to help.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true while a theft stays active this frame, and false after releasing or when
        /// nothing started. Checks run in order: authority and interrupt, stale stage, start
        /// attempt, validity, player reclaim, then per-stage work.
        /// </summary>
        public bool Tick(PlayerAvatar companion, Vector3 groupVelocity, bool mayStart, bool interrupted)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || interrupted)
            { Release(); return false; }
            if (!cart && Stage != CartMischiefCycle.Stage.Idle) { Release(); return false; }
            if (!cart)
            {
                // After the gate, nextTry moves 10 seconds ahead and Random.value must be at most
                // 0.65, so each 10-second window has about a 65% chance to try.
                if (!mayStart || !EnemyMod.CartSabotage.Value || Time.time < nextTry) return false;
                nextTry = Time.time + 10f;
                if (Random.value > 0.65f || !TryStart()) return false;
            }
            // Keeps the companion seen first for this claim; Release resets it to null.
            companionAtGrab ??= companion;
            if (!Usable(cart) || !item || !body || Time.time > expires || !ValidCompanion())
            { Release("cart or companion unavailable, or time limit"); return false; }
            var holder = PlayerHolder();
            // The stage and the holder are read before Release, because Release cancels the cycle
            // and clears item.
            if (holder)
            {
                bool stealing = Stage == CartMischiefCycle.Stage.Stealing;
                var stolenFrom = holder.playerAvatar;
                Release("real player reclaimed cart");
                if (stealing) retaliation = stolenFrom;
                return false;
            }

            if (Stage == CartMischiefCycle.Stage.Approaching)
            {
                // Re-plans only after the cart has moved more than 0.25 m flat or turned more than
                // 10° since the snapshot, then waits at least 0.5 seconds before the next re-plan.
                if (Time.time >= approachAt)
                {
                    if (Flat(approachCartPosition, cart.transform.position) > 0.25f
                        || Quaternion.Angle(approachCartRotation, cart.transform.rotation) > 10f)
                    {
                        approachAt = Time.time + 0.5f;
                        if (!EchoCartApproach.HandlePosition(motor, cart, out approach)
                            || (approachPath = EchoCartApproach.Find(motor, cart, approach)) == null)
                        { Release("moved cart has no clear handle approach"); return false; }
                        approachCartPosition = cart.transform.position;
                        approachCartRotation = cart.transform.rotation;
                    }
                }
                // Drops waypoints reached within 0.6 m but always keeps the last one.
                if (approachPath != null && approachPath.Count > 1 && Flat(transform.position, approachPath[0]) < .6f)
                    approachPath.RemoveAt(0);
                Destination = approachPath != null && approachPath.Count > 0 ? approachPath[0] : approach;
                // During the approach the cycle is stepped with no loot, watch or other input; if
                // it falls back to Idle, the claim ends.
                cycle.Step(Time.deltaTime, false, false, false);
                if (cycle.Current == CartMischiefCycle.Stage.Idle) { Release(); return false; }
                // The grip needs Echo within 0.55 m flat of the handle point, the grab point
                // within 3.6 m of chest height and a clear line of sight. Hold then starts helping
                // and renews the deadline.
                if (Flat(transform.position, approach) < .55f
                    && Vector3.Distance(transform.position + Vector3.up, GrabPoint) < 3.6f && GripClear())
                {
                    cycle.Hold(); routeAt = 0f; Destination = transform.position; expires = Time.time + 28f;
                    EnemyMod.Log.LogInfo("Echo took a physical cart grip; helping before betrayal.");
                }
                return true;
            }

            // The held limit of 4.2 m leaves 0.6 m of slack over the 3.6 m needed to take the
            // grip.
            if (Vector3.Distance(transform.position + Vector3.up, GrabPoint) > 4.2f || !GripClear())
            { Release("grip out of reach or behind solid obstruction"); return false; }
            // Counts as watched if any enabled player is watching either the cart or Echo.
            bool watched = SemiFunc.PlayerGetList().Any(p => p && !Disabled(p)
                && (brain.PlayerWatching(p, cart.transform.position) || brain.PlayerWatching(p, transform.position)));
            var previousStage = Stage;
            cycle.Step(Time.deltaTime, Loaded, forced || !watched, false);
            if (Stage == CartMischiefCycle.Stage.Idle) { Release(); return false; }
            // On the frame Stealing begins, an escape route must exist or the claim is abandoned.
            if (Stage == CartMischiefCycle.Stage.Stealing && previousStage != Stage)
            {
                if (!PickTheftRoute(companion))
                {
                    EnemyMod.Log.LogInfo("Echo abandoned cart theft: no cart-width escape route.");
                    Release(); return false;
                }
                TheftStarts++; routeAt = Time.time + 10f; arrivedAt = 0f;
                // The progress tracker starts from the cart's flat distance to its target.
                replanAt = Time.time + 1f; progress.Begin(Flat(body.position, cartRoute));
                EnemyMod.Log.LogInfo("Echo stole the cart: physical sprint, no launch/teleport.");
            }
            // While helping, once a second Echo stands still if the group moves slower than 0.4,
            // or aims 2 m along the group's heading. It only does so if that point is reachable
            // and has no hazard within 3.25; otherwise it keeps the last Destination.
            if (Stage == CartMischiefCycle.Stage.Helping && Time.time >= routeAt)
            {
                routeAt = Time.time + 1f;
                var direction = groupVelocity; direction.y = 0f;
                if (direction.magnitude < .4f) Destination = transform.position;
                else if (Reachable(transform.position + direction.normalized * 2f, out var passive)
                    && EchoHazards.Evaluate(body.position, direction, 3.25f).Score <= 0f) Destination = passive;
            }
            if (Stage == CartMischiefCycle.Stage.Readying) Destination = transform.position;
            if (Stage == CartMischiefCycle.Stage.Stealing)
            {
                Destination = route;
                // At the route point, the next leg is planned after 0.4 seconds or once the cart
                // is within 0.8 m of its target. If no leg exists, the cart is released.
                if (Flat(transform.position, route) < .6f)
                {
                    if (arrivedAt == 0f) arrivedAt = Time.time;
                    if (Time.time - arrivedAt > .4f || Flat(body.position, cartRoute) < .8f)
                    {
                        if (PickTheftRoute(companion))
                        {
                            arrivedAt = 0f; Destination = route; progress.Begin(Flat(body.position, cartRoute));
                        }
                        else { Release("no safe continuation for cart"); return false; }
                    }
                }
                // A blocked cart retries routing at most once a second. If that fails it stays
                // blocked, and the progress check below may end the theft.
                if (physicallyBlocked && Time.time >= replanAt)
                {
                    replanAt = Time.time + 1f;
                    if (PickTheftRoute(companion)) { Destination = route; arrivedAt = 0f; physicallyBlocked = false; }
                }
                if (progress.ShouldRelease(Time.deltaTime, Flat(body.position, cartRoute), physicallyBlocked))
                { Release("cart made no progress or its physical route is blocked"); return false; }
            }
            return true;
        }

        /// <summary>
        /// Hands out the retaliation target once, then forgets it.
        /// </summary>
        public PlayerAvatar TakeRetaliation() { var t = retaliation; retaliation = null; return t; }

        /// <summary>
        /// Skips from any held stage straight to Stealing with routes away from the pursuer. The
        /// pursuer becomes companionAtGrab, so it must stay a valid player or the claim ends.
        /// </summary>
        public bool EscapeWithCart(PlayerAvatar pursuer)
        {
            if (!IsHolding || !Loaded || !body || PlayerHolder() || !PickTheftRoute(pursuer)) return false;
            cycle.Steal(); TheftStarts++; companionAtGrab = pursuer;
            Destination = route; arrivedAt = 0f; replanAt = Time.time + 1f; progress.Begin(Flat(body.position, cartRoute));
            EnemyMod.Log.LogInfo("Echo recognized while holding cart: escaping with the haul.");
            return true;
        }

        // Evaluates several physical drive lanes.
        private bool PickTheftRoute(PlayerAvatar companion)
        {
            // Tries 4 distances × 12 headings, 30° apart around driveDirection, for 48 lanes. Each
            // lane must pass navmesh, line-of-travel, driver and cart-clearance checks. The
            // highest score wins. Example for a safe lane: point 6 m from the companion, 4 m of
            // cart travel and alignment 0.8 score 0 + 4.2 + 2.4 − 1.0 = 5.6.
            float best = float.NegativeInfinity; bool found = false, hazard = false;
            var awayFromCompanion = transform.position - companion.transform.position; awayFromCompanion.y = 0f; awayFromCompanion.Normalize();
            foreach (float distance in new[] { 2f, 3.5f, 5f, 8f })
                for (int i = 0; i < 12; i++)
                {
                    var heading = Quaternion.Euler(0f, i * 30f, 0f) * driveDirection;
                    if (!Reachable(transform.position + heading * distance, out var point)
                        || Flat(point, transform.position) < 1.5f) continue;
                    var analysis = EchoHazards.Evaluate(point, heading, 3.25f);
                    bool dangerous = analysis.Score > 0f;
                    // Safe lanes must lead away from the companion (dot at least 0.15); hazard
                    // lanes must lead toward them (dot at least 0.5).
                    if (!dangerous && Vector3.Dot(heading, awayFromCompanion) < .15f) continue;
                    if (dangerous && Vector3.Dot(heading, -awayFromCompanion) < .5f) continue;
                    // A hazard lane stops Echo 1.6 m short of the measured edge.
                    var safe = dangerous ? analysis.Edge - heading * 1.6f : point;
                    if (!Reachable(safe, out safe)
                        || Flat(safe, transform.position) < 1.5f) continue;
                    heading = safe - transform.position; heading.y = 0f; heading.Normalize();
                    // The direction checks are repeated after re-aiming at the snapped point.
                    if (Vector3.Dot(heading, dangerous ? -awayFromCompanion : awayFromCompanion) < (dangerous ? .5f : .15f)) continue;
                    // NavMesh.Raycast returns true when the straight navmesh line is interrupted,
                    // so such lanes are skipped.
                    if (NavMesh.Raycast(transform.position, safe, out _, NavMesh.AllAreas)) continue;
                    if (!DriverRoomTo(safe, dangerous)) continue;
                    // Hazard lanes place the cart PushDistance beyond Echo's stop point; safe
                    // lanes place it PullDistance behind, since Echo pulls.
                    var wanted = safe + heading * (dangerous ? CartTheftMotion.PushDistance : -CartTheftMotion.PullDistance);
                    var mechanicalDirection = wanted - body.position; mechanicalDirection.y = 0f;
                    if (mechanicalDirection.magnitude < 1.2f
                        || !CartRoomAhead(mechanicalDirection.normalized, mechanicalDirection.magnitude)) continue;
                    // A hazard's score is weighted 12×, so any measured drop that passes the
                    // checks usually outranks safe lanes.
                    var score = analysis.Score * 12f + Flat(point, companion.transform.position) * .7f
                        + Mathf.Min(mechanicalDirection.magnitude, 5f) * .6f
                        - (1f - Vector3.Dot(heading, dangerous ? -awayFromCompanion : awayFromCompanion)) * 5f;
                    if (score <= best) continue;
                    best = score; route = safe; cartRoute = wanted; found = true; hazard = dangerous;
                }
            if (found)
            {
                // driveDirection is re-aimed at the chosen route, which also becomes the base of
                // the next search.
                pulling = !hazard; driveDirection = route - transform.position; driveDirection.y = 0f; driveDirection.Normalize();
            }
            if (found && hazard) { HazardRoutes++; EnemyMod.Log.LogInfo("Echo chose a cart route towards a measured drop/pit."); }
            if (found) EnemyMod.Log.LogInfo($"Echo cart route: {transform.position} -> {route} (cart {cart.transform.position}).");
            return found;
        }

        /// <summary>
        /// Sweeps the cart's bounds, widened 0.05 on x and z, with the half-height shrunk by 0.08
        /// (never below 0.1), which lifts the bottom face off the resting surface. Hits on the
        /// cart, Echo or cargo are ignored. It returns false without bounds and true for a
        /// near-zero move.
        /// </summary>
        private bool CartRoomAhead(Vector3 direction, float distance)
        {
            if (!cart || !EchoCartApproach.BoundsOf(cart, out var bounds)) return false;
            if (distance <= .01f || direction.sqrMagnitude < .01f) return true;
            var extent = bounds.extents + new Vector3(.05f, 0f, .05f);
            extent.y = Mathf.Max(.1f, extent.y - .08f);
            return !Physics.BoxCastAll(bounds.center, extent, direction.normalized, Quaternion.identity,
                    distance, EchoMotor.SolidMask, QueryTriggerInteraction.Ignore)
                .Any(h => !h.collider.transform.IsChildOf(cart.transform) && !h.collider.transform.IsChildOf(transform)
                    && !IsCargo(h.collider));
        }

        // Items usually carried inside a loaded cart's volume are part of the payload, not vehicle collision.
        private bool IsCargo(Collider collider)
        {
            // A collider counts as cargo only if its PhysGrabObject is in the cart's itemsInCart
            // list.
            var item = collider.GetComponentInParent<PhysGrabObject>();
            return item && cart && Cargo(cart).Contains(item);
        }

        /// <summary>
        /// Sweeps a 0.32-radius capsule from 0.4 to 1.45 m up along Echo's path. When the cart will
        /// move ahead, its own colliders are ignored.
        /// </summary>
        private bool DriverRoomTo(Vector3 destination, bool cartWillMoveAhead)
        {
            var direction = destination - transform.position; direction.y = 0f;
            return !Physics.CapsuleCastAll(transform.position + Vector3.up * .4f,
                    transform.position + Vector3.up * 1.45f, .32f, direction.normalized, direction.magnitude,
                    EchoMotor.SolidMask, QueryTriggerInteraction.Ignore)
                .Any(h => !h.collider.transform.IsChildOf(transform)
                    && (!cartWillMoveAhead || !h.collider.transform.IsChildOf(cart.transform)));
        }

        /// <summary>
        /// Returns the first enabled player grabbing the cart, or null.
        /// </summary>
        private PhysGrabber PlayerHolder() => item ? item.playerGrabbing.FirstOrDefault(p => p && p.playerAvatar && !Disabled(p.playerAvatar)) : null;
        private bool ValidCompanion() => companionAtGrab && companionAtGrab.gameObject.activeInHierarchy
            && !Disabled(companionAtGrab) && SemiFunc.PlayerGetList().Contains(companionAtGrab);

        /// <summary>
        /// Flattens the target to Echo's height, samples the navmesh within 1.2 m and requires a
        /// complete path. On failure, point keeps the flattened target.
        /// </summary>
        private bool Reachable(Vector3 wanted, out Vector3 point)
        {
            wanted.y = transform.position.y; point = wanted;
            if (!agent.enabled || !agent.isOnNavMesh || !NavMesh.SamplePosition(wanted, out var hit, 1.2f, NavMesh.AllAreas)) return false;
            var path = new NavMeshPath();
            if (!agent.CalculatePath(hit.position, path) || path.status != NavMeshPathStatus.PathComplete) return false;
            point = hit.position; return true;
        }

        /// <summary>
        /// Casts from 1.2 m above Echo to the grab point. Echo, the cart and player parts are
        /// ignored, so a player standing in between does not break the grip.
        /// </summary>
        private bool GripClear()
        {
            var from = transform.position + Vector3.up * 1.2f; var direction = GrabPoint - from;
            return !Physics.RaycastAll(from, direction.normalized, direction.magnitude,
                    EchoMotor.SolidMask, QueryTriggerInteraction.Ignore)
                .Any(h => !h.collider.transform.IsChildOf(transform)
                    && !(cart && h.collider.transform.IsChildOf(cart.transform))
                    && !h.collider.GetComponentInParent<PlayerAvatar>()
                    && !h.collider.GetComponentInParent<PlayerController>()
                    && !h.collider.GetComponentInParent<PlayerHealthGrab>()
                    && !h.collider.GetComponentInParent<PlayerTumble>());
        }

        /// <summary>
        /// Validates every physics step, releasing when needed; pushing the cart is left to
        /// AfterStockCartPhysics.
        /// </summary>
        private void FixedUpdate() => ValidateGripForPhysics();

        /// <summary>
        /// Finds the thief through Claims, revalidates, then drives the cart.
        /// </summary>
        internal static void AfterStockCartPhysics(PhysGrabCart source)
        {
            if (Claims.TryGetValue(source, out var thief) && thief && thief.isActiveAndEnabled
                && thief.ValidateGripForPhysics())
                thief.DriveCartPhysics();
        }

        private bool ValidateGripForPhysics()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            { if (cart) Release("authority changed"); return false; }
            if (!cart) { if (Stage != CartMischiefCycle.Stage.Idle) Release("cart destroyed"); return false; }
            // "is not null" bypasses Unity's null check, so a destroyed companion still counts as
            // set and then fails ValidCompanion.
            if (motor.IsTumbling || motor.IsCarried || Dead(health) || enemy.IsStunned()
                || enemy.FreezeTimer > 0f || enemy.CurrentState == EnemyState.Despawn
                || !Usable(cart) || !item || !body || (companionAtGrab is not null && !ValidCompanion()))
            { Release("interrupted or finished"); return false; }
            var holder = PlayerHolder();
            if (holder)
            {
                bool stealing = Stage == CartMischiefCycle.Stage.Stealing;
                var stolenFrom = holder.playerAvatar;
                Release("real player reclaimed cart");
                if (stealing) retaliation = stolenFrom;
                return false;
            }
            // Nothing is driven during the approach.
            if (!IsHolding) return false;
            if (Vector3.Distance(transform.position + Vector3.up, GrabPoint) > 4.2f || !GripClear())
            { Release("grip lost"); return false; }
            return true;
        }

        private void DriveCartPhysics()
        {
            ApplyHeldPhysics();
            bool stealing = Stage == CartMischiefCycle.Stage.Stealing;
            // Spacing eases at 2 m/s toward PushDistance while pushing a theft, and toward
            // PullDistance otherwise.
            gripDistance = Mathf.MoveTowards(gripDistance, stealing && !pulling ? CartTheftMotion.PushDistance : CartTheftMotion.PullDistance, Time.fixedDeltaTime * 2f);
            // Outside theft and readying, the heading turns toward a destination more than 1 m
            // away at 2 rad/s.
            if (!stealing && Flat(Destination, transform.position) > 1f && Stage != CartMischiefCycle.Stage.Readying)
            {
                var wanted = Destination - transform.position; wanted.y = 0f;
                driveDirection = Vector3.RotateTowards(driveDirection, wanted.normalized, Time.fixedDeltaTime * 2f, 0f).normalized;
            }
            // The cart's target is gripDistance ahead of Echo along driveDirection, or behind when
            // pulling during a theft.
            var desired = transform.position + driveDirection * (stealing && pulling ? -gripDistance : gripDistance) - body.position;
            desired.y = 0f;
            float maximumDriveSpeed = stealing ? CartTheftMotion.Speed : 2f;
            var targetVelocity = motor.Velocity; targetVelocity.y = 0f;
            if (stealing && !pulling && Flat(transform.position, route) > .6f)
                targetVelocity = driveDirection * CartTheftMotion.LeaderPace(Flat(body.position, transform.position));
            if (Stage == CartMischiefCycle.Stage.Readying || (stealing && Flat(transform.position, route) < .6f)) targetVelocity = Vector3.zero;
            // A spring of 3× the offset plus the target velocity, clamped to the speed limit. For
            // example, a 1 m offset with no target velocity gives 3, clamped to 2 outside theft.
            var springForce = Vector3.ClampMagnitude(desired * 3f + targetVelocity, maximumDriveSpeed);
            var current = body.velocity; current.y = 0f;
            // Stopping distance is v²/(2·AccelerationLimit) + 0.2, so doubling the speed
            // quadruples the distance checked ahead.
            float stoppingDistance = current.sqrMagnitude / (2f * CartTheftMotion.AccelerationLimit) + .2f;
            var travelDirection = current.sqrMagnitude > .25f ? current.normalized : springForce.normalized;
            // Blocked when the cart is moving or being asked to move, and either the sweep along
            // travel over the stopping distance or the 0.2 m sweep along the spring is hit.
            physicallyBlocked = (springForce.sqrMagnitude > .01f || current.sqrMagnitude > .01f)
                && (!CartRoomAhead(travelDirection, stoppingDistance) || !CartRoomAhead(springForce.normalized, .2f));
            // When blocked, only the current velocity is passed, with zero targets and a zero
            // limit.
            var drive = physicallyBlocked
                ? CartTheftMotion.Acceleration(0f, 0f, 0f, 0f, current.x, current.z, 0f)
                : CartTheftMotion.Acceleration(desired.x, desired.z, targetVelocity.x, targetVelocity.z,
                    current.x, current.z, maximumDriveSpeed);
            var drivePush = new Vector3(drive.Item1, 0f, drive.Item2);
            body.AddForce(drivePush, ForceMode.Acceleration);
            var cartForward = stealing && pulling ? -driveDirection : driveDirection;
            // Yaw error is in radians. Torque is 7× the error minus 3× the yaw rate, clamped to
            // ±5, and is skipped when blocked. When pulling, the cart faces away from
            // driveDirection.
            float yawError = Mathf.DeltaAngle(body.rotation.eulerAngles.y, Quaternion.LookRotation(cartForward).eulerAngles.y) * Mathf.Deg2Rad;
            if (!physicallyBlocked)
                body.AddTorque(Vector3.up * Mathf.Clamp(yawError * 7f - body.angularVelocity.y * 3f, -5f, 5f), ForceMode.Acceleration);
            // These flags are refreshed on every driven step.
            item.EnemyInteractTimeSet(); body.WakeUp(); Pulled(cart) = true;
        }

        private void ApplyHeldPhysics()
        {
            // Each override is refreshed for 0.1 seconds only when CanRefreshOverride allows; the
            // rigidbody then copies the stored values directly.
            if (CartTheftMotion.CanRefreshOverride(MassTimer(item), MassValue(item), 4f))
                item.OverrideMass(4f, .1f);
            if (CartTheftMotion.CanRefreshOverride(DragTimer(item), DragValue(item), CartTheftMotion.HeldDrag))
                item.OverrideDrag(CartTheftMotion.HeldDrag, .1f);
            if (CartTheftMotion.CanRefreshOverride(AngularDragTimer(item), AngularDragValue(item), .5f))
                item.OverrideAngularDrag(.5f, .1f);
            body.mass = MassValue(item); body.drag = DragValue(item); body.angularDrag = AngularDragValue(item);
        }

        /// <summary>
        /// Logs only when holding. Retaliation is not cleared here, so callers can set it
        /// afterwards.
        /// </summary>
        public void Release(string reason = "interrupted or finished")
        {
            if (IsHolding) EnemyMod.Log.LogInfo($"Echo released cart: {reason}.");
            // "is not null" is true even for a destroyed cart, so its claim is still removed,
            // while the inner Unity check skips writing to it.
            if (cart is not null && Claims.TryGetValue(cart, out var claimed) && claimed == this)
            {
                Claims.Remove(cart);
                if (SemiFunc.IsMasterClientOrSingleplayer() && cart && !PlayerHolder())
                {
                    ActiveCart(cart) = false; Pulled(cart) = false;
                }
            }
            // If a cycle was running, the next attempt is pushed back a random 40–65 seconds.
            if (cycle.Current != CartMischiefCycle.Stage.Idle) nextTry = Time.time + Random.Range(40f, 65f);
            cart = null; item = null; body = null; approachPath = null;
            companionAtGrab = null; cycle.Cancel(); forced = pulling = physicallyBlocked = false;
        }

        /// <summary>
        /// Horizontal distance, ignoring height.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

        private void OnDisable()
        {
            // Unhooks the scene handler and drops the claim and retaliation target.
            SceneManager.activeSceneChanged -= SceneChanged; Release(); retaliation = null;
        }
    }
}
