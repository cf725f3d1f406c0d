/*
 * Sends an enemy at a given point by forcing one of its controllers into an attack state and, for
 * most types, aiming that attack at the point. TryStart tries walker, beamer, floater, bowtie and
 * tumbler in that order and acts on the first that is active and allowed to investigate. The
 * beamer's own melee target is overwritten, the floater gets no point, and the rest get a 16 s
 * Focus entry that the Harmony prefixes below read through FocusPoint to replace the game's
 * rotation logic, plus a launch for the tumbler.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RepoEnemyMod {
	internal static class EchoAdditionalAttacks {
		/// <summary>
		/// Keyed weakly by controller, so an entry does not keep a destroyed enemy alive.
		/// </summary>
		private static readonly ConditionalWeakTable<MonoBehaviour, Focus> Focuses = new ConditionalWeakTable<MonoBehaviour, Focus>();
		/// <summary>
		/// Accessors reach the game classes' private fields by name.
		/// </summary>
		private static readonly AccessTools.FieldRef<EnemyBeamer, Vector3> BeamerPoint = AccessTools.FieldRefAccess<EnemyBeamer, Vector3>("meleeTarget");
		private static readonly AccessTools.FieldRef<EnemyBeamer, bool> BeamerPlayer = AccessTools.FieldRefAccess<EnemyBeamer, bool>("meleePlayer");
		private static readonly AccessTools.FieldRef<EnemyTumbler, bool> TumbleImpulse = AccessTools.FieldRefAccess<EnemyTumbler, bool>("stateImpulse");
		private static readonly AccessTools.FieldRef<EnemyTumbler, float> TumbleTimer = AccessTools.FieldRefAccess<EnemyTumbler, float>("stateTimer");
		private static readonly AccessTools.FieldRef<Enemy, EnemyRigidbody> Body = AccessTools.FieldRefAccess<Enemy, EnemyRigidbody>("Rigidbody");
		private static readonly AccessTools.FieldRef<EnemyRigidbody, Rigidbody> PhysicsBody = AccessTools.FieldRefAccess<EnemyRigidbody, Rigidbody>("rb");
		private static readonly AccessTools.FieldRef<EnemyTumbler, Quaternion> TumbleRotation = AccessTools.FieldRefAccess<EnemyTumbler, Quaternion>("mainMeshTargetRotation");
		private static readonly AccessTools.FieldRef<EnemyBowtie, Quaternion> BowtieRotation = AccessTools.FieldRefAccess<EnemyBowtie, Quaternion>("horizontalRotationTarget");
		private static readonly AccessTools.FieldRef<EnemyBowtie, Quaternion> BowtieVertical = AccessTools.FieldRefAccess<EnemyBowtie, Quaternion>("verticalRotationTarget");
		private static readonly AccessTools.FieldRef<EnemySlowWalker, Quaternion> WalkerRotation = AccessTools.FieldRefAccess<EnemySlowWalker, Quaternion>("rotationTarget");

		private static void State(MonoBehaviour controller, object state) {
			// Looks up UpdateState by reflection on each call, so one helper can switch any of the
			// controller types.
			AccessTools.Method(controller.GetType(), "UpdateState").Invoke(controller, new object[] { state });
		}

		private static void Remember(MonoBehaviour controller, Vector3 point) {
			var focus = Focuses.GetValue(controller, _ => new Focus());
			focus.Point = point;
			focus.Until = Time.time + 16f;
		}

		/// <summary>
		/// Yields a point only on the host or in singleplayer, and drops the entry once the
		/// controller leaves its attack states, the 16 s expire or it is disabled, after which the
		/// game's own logic runs again.
		/// </summary>
		private static bool FocusPoint(MonoBehaviour controller, bool attacking, out Vector3 point) {
			point = default(Vector3);
			if (!SemiFunc.IsMasterClientOrSingleplayer() || !Focuses.TryGetValue(controller, out var focus)) return false;
			if (!attacking || Time.time >= focus.Until || !controller.isActiveAndEnabled) { Focuses.Remove(controller); return false; }
			point = focus.Point;
			return true;
		}

		internal static bool TryStart(Enemy enemy, Vector3 point) {
			var walker = enemy.GetComponent<EnemySlowWalker>();
			if (walker && walker.isActiveAndEnabled && EchoEnemyReactionPolicy.CanInvestigate(walker.currentState.ToString())) {
				Remember(walker, point);
				State(walker, EnemySlowWalker.State.Melee);
				return true;
			}
			var beamer = enemy.GetComponent<EnemyBeamer>();
			if (beamer && beamer.isActiveAndEnabled && EchoEnemyReactionPolicy.CanInvestigate(beamer.currentState.ToString())) {
				BeamerPoint(beamer) = point;
				BeamerPlayer(beamer) = false;
				State(beamer, EnemyBeamer.State.Melee);
				return true;
			}
			var floater = enemy.GetComponent<EnemyFloater>();
			if (floater && floater.isActiveAndEnabled && EchoEnemyReactionPolicy.CanInvestigate(floater.currentState.ToString())) {
				State(floater, EnemyFloater.State.Attack);
				return true;
			}
			var bowtie = enemy.GetComponent<EnemyBowtie>();
			if (bowtie && bowtie.isActiveAndEnabled && EchoEnemyReactionPolicy.CanInvestigate(bowtie.currentState.ToString())) {
				Remember(bowtie, point);
				State(bowtie, EnemyBowtie.State.Sighted);
				return true;
			}
			var tumbler = enemy.GetComponent<EnemyTumbler>();
			if (tumbler && tumbler.isActiveAndEnabled && EchoEnemyReactionPolicy.CanInvestigate(tumbler.currentState.ToString())) {
				Remember(tumbler, point);
				State(tumbler, EnemyTumbler.State.Tell);
				return true;
			}
			return false;
		}

		private sealed class Focus {
			internal Vector3 Point;
			internal float Until;
		}

		[HarmonyPatch(typeof(EnemySlowWalker), "RotationLogic")]
		private static class WalkerAim {
			/// <summary>
			/// Returning false skips the game's rotation method; true lets it run when no focus is
			/// active.
			/// </summary>
			private static bool Prefix(EnemySlowWalker __instance) {
				if (!FocusPoint(__instance, __instance.currentState == EnemySlowWalker.State.Melee, out var point)) return true;
				// Direction is flattened to yaw, and vectors shorter than 0.1 are ignored so
				// LookRotation never gets a near-zero vector and the last target rotation stays.
				var direction = point - __instance.transform.position; direction.y = 0f;
				if (direction.sqrMagnitude > 0.01f) WalkerRotation(__instance) = Quaternion.LookRotation(direction);
				__instance.transform.rotation = SemiFunc.SpringQuaternionGet(__instance.horizontalRotationSpring, WalkerRotation(__instance));
				return false;
			}
		}

		[HarmonyPatch(typeof(EnemyBowtie), "HorizontalRotationLogic")]
		private static class BowtieAim {
			private static bool Prefix(EnemyBowtie __instance) {
				if (!FocusPoint(__instance, __instance.currentState == EnemyBowtie.State.Sighted || __instance.currentState == EnemyBowtie.State.Anticipation || __instance.currentState == EnemyBowtie.State.Shoot, out var point)) return true;
				var direction = point - __instance.transform.position; direction.y = 0f;
				if (direction.sqrMagnitude > 0.01f) BowtieRotation(__instance) = Quaternion.LookRotation(direction);
				__instance.transform.rotation = SemiFunc.SpringQuaternionGet(__instance.horizontalRotationSpring, BowtieRotation(__instance));
				// Pitch is found in the body's local space and stored for BowtieVerticalAim, which
				// applies it through the vertical spring.
				var local = __instance.transform.InverseTransformDirection(point - __instance.verticalRotationTransform.position);
				if (local.sqrMagnitude > 0.01f) BowtieVertical(__instance) = Quaternion.Euler(Quaternion.LookRotation(local).eulerAngles.x, 0f, 0f);
				return false;
			}
		}

		[HarmonyPatch(typeof(EnemyBowtie), "VerticalRotationLogic")]
		private static class BowtieVerticalAim {
			private static bool Prefix(EnemyBowtie __instance) {
				if (!FocusPoint(__instance, __instance.currentState == EnemyBowtie.State.Sighted || __instance.currentState == EnemyBowtie.State.Anticipation || __instance.currentState == EnemyBowtie.State.Shoot, out var point)) return true;
				__instance.verticalRotationTransform.localRotation = SemiFunc.SpringQuaternionGet(__instance.verticalRotationSpring, BowtieVertical(__instance));
				return false;
			}
		}

		[HarmonyPatch(typeof(EnemyTumbler), "RotationLogic")]
		private static class TumblerAim {
			private static bool Prefix(EnemyTumbler __instance) {
				// Focus holds through both Tell and Tumble, so aiming carries on from the warning
				// into the roll.
				if (!FocusPoint(__instance, __instance.currentState == EnemyTumbler.State.Tell || __instance.currentState == EnemyTumbler.State.Tumble, out var point)) return true;
				var direction = point - __instance.transform.position; direction.y = 0f;
				if (direction.sqrMagnitude > 0.01f) TumbleRotation(__instance) = Quaternion.LookRotation(direction);
				__instance.transform.rotation = SemiFunc.SpringQuaternionGet(__instance.mainMeshSpring, TumbleRotation(__instance));
				return false;
			}
		}

		[HarmonyPatch(typeof(EnemyTumbler), "StateTumble")]
		private static class TumblerLaunch {
			/// <summary>
			/// A void prefix, so the game's StateTumble still runs afterwards; it acts only while a
			/// focus is held in Tumble with the impulse flag set, then clears the flag and sets the
			/// timer to 1.
			/// </summary>
			private static void Prefix(EnemyTumbler __instance) {
				if (!FocusPoint(__instance, __instance.currentState == EnemyTumbler.State.Tumble, out var point) || !TumbleImpulse(__instance)) return;
				var enemy = __instance.GetComponent<Enemy>();
				TumbleImpulse(__instance) = false; TumbleTimer(__instance) = 1f;
				var body = Body(enemy);
				// The agent is moved onto the body and its path cleared before the push.
				var agent = enemy.GetComponent<EnemyNavMeshAgent>(); agent.Warp(body.transform.position); agent.ResetPath();
				// Blends 60% toward up: a flat direction (1,0,0) becomes about (0.55,0.83,0)
				// before the 40 impulse and the 8 torque about the body's right axis.
				var direction = Vector3.Lerp((point - body.transform.position).normalized, Vector3.up, 0.6f).normalized;
				PhysicsBody(body).AddForce(direction * 40f, ForceMode.Impulse); PhysicsBody(body).AddTorque(body.transform.right * 8f, ForceMode.Impulse);
			}
		}
	}
}
