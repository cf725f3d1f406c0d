/*
 * Decides when an echo's original counts as encountered: after a 2 s grace, the original must stay
 * visible to an active player while eligible for 0.4 s; Observe then returns true once and waits 8
 * s.
 */
using System;
using System.Collections.Generic;

namespace RepoEnemyMod {
	public sealed class EchoOriginalEncounterPolicy {
		public const float GraceSeconds = 2f;
		public const float ExposureSeconds = 0.4f;
		private float eligibleAt;
		private float exposedFor;
		private bool encountered;
		public static bool SharesRoom<T>(IReadOnlyList<T> echoRooms, IReadOnlyList<T> originalRooms) where T : class {
			if (echoRooms == null || originalRooms == null) return false;
			// Rooms match by reference, not Equals; null entries in the echo list are skipped.
			foreach (var room in echoRooms) if (room != null) foreach (var candidate in originalRooms) if (ReferenceEquals(room, candidate)) return true;
			return false;
		}
		public void Reset(float now) { eligibleAt = now + GraceSeconds; exposedFor = 0f; encountered = false; }
		public void SuspendExposure() { exposedFor = 0f; }

		public bool Observe(float now, float dt, bool eligible, bool originalVisible, int activePlayers) {
			// Losing sight after an encounter re-arms it, but no sooner than 2 s from now or the
			// wait already set.
			if (!originalVisible || activePlayers < 1) { exposedFor = 0f; if (encountered) { encountered = false; eligibleAt = Math.Max(eligibleAt, now + GraceSeconds); } return false; }
			if (!eligible || now < eligibleAt) { exposedFor = 0f; return false; }
			if (!float.IsNaN(dt) && !float.IsInfinity(dt)) exposedFor += Math.Max(0f, dt);
			if (exposedFor < ExposureSeconds - 0.001f) return false; // float sums of 0.2 s samples can read 0.39999986
			encountered = true; exposedFor = 0f; eligibleAt = now + 8f; return true;
		}
	}
}
