/*
 * Times an echo's wandering between roaming, inspecting an arrival point and keeping company, and
 * scores escape and route candidates; Step returns true whenever the caller should pick a new
 * target.
 */
using System;

namespace RepoEnemyMod {
	public sealed class EchoBehaviourPolicy {
		public enum Intent { Roaming, Inspecting, Company }
		public const float RoamSeconds = 18f;
		public const float InspectionSeconds = 1.5f;
		public const float CompanySeconds = 3f;
		private float companyCooldown;

		public Intent Current { get; private set; }
		public float Remaining { get; private set; }
		public EchoBehaviourPolicy() { Reset(); }

		public void Reset() {
			Current = Intent.Roaming;
			Remaining = RoamSeconds;
			companyCooldown = RoamSeconds;
		}

		/// <summary>
		/// Roaming and Inspecting fall through to the choice below when their time is up; Company
		/// ends on timeout, a lost companion or a failed route through Reset, which also restarts
		/// the 18 s company cooldown, so another Company needs 18 s after the last.
		/// </summary>
		public bool Step(float dt, bool companionNearby, bool arrived, bool routeFailed) {
			if (float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0f) dt = 0f;
			Remaining -= dt;
			companyCooldown = Math.Max(0f, companyCooldown - dt);
			switch (Current) {
			case Intent.Roaming:
				if (routeFailed) { Reset(); return true; }
				if (arrived) { Current = Intent.Inspecting; Remaining = InspectionSeconds; return true; }
				if (Remaining > 0f) return false;
				break;
			case Intent.Inspecting:
				if (Remaining > 0f) return false;
				break;
			case Intent.Company:
				if (Remaining > 0f && companionNearby && !routeFailed) return false;
				Reset(); return true;
			}
			if (companionNearby && companyCooldown <= 0f) { Current = Intent.Company; Remaining = CompanySeconds; }
			else { Current = Intent.Roaming; Remaining = RoamSeconds; }
			return true;
		}

		public static float FriendlyDelay(float configuredSeconds, float intervalScale, float variation) {
			// Never below 8 s: (10 + 2) × 0.5 = 6 becomes 8.
			return Math.Max(8f, (Math.Max(0f, configuredSeconds) + Math.Max(0f, variation)) * Math.Max(0f, intervalScale));
		}

		public static bool NeedsEscapeReplan(bool hasRoute, bool arrived, bool blocked, bool invalidPath, bool progressSampleDue, float progressMetres) {
			return !hasRoute || arrived || blocked || invalidPath || (progressSampleDue && progressMetres < 0.3f);
		}

		public static float EscapeScore(float travel, float threatDistance, float awayDot, bool repeatsFailedRoute) {
			// Candidates travelling under 0.65 are rejected; otherwise distance from the threat,
			// travel up to 6 and heading away raise the score, and repeating a failed route costs
			// 12.
			if (travel < 0.65f) return float.NegativeInfinity;
			return threatDistance + Math.Min(travel, 6f) * 0.3f + awayDot * 2f - (repeatsFailedRoute ? 12f : 0f);
		}
		public static float RouteScore(float length, float startDistance, float endDistance, float closestPass, float firstStepAway, bool concealed, float clearance, bool repeatsFailedRoute, bool exitsRoom = false) {
			// Room exits start from 1000 and favour short routes; in-room routes that begin over
			// 2.5 from the threat but pass within 1.7 of it are rejected, and the rest gain for
			// ending far away, stepping away first and cover, and lose for detours beyond start
			// plus end distance and for closing on the threat.
			if (length < 1f) return float.NegativeInfinity;
			if (exitsRoom) return 1000f - length * 3f + (concealed ? 12f : 0f) + Math.Min(clearance, 2f) - Math.Max(0f, 1f - closestPass) * 4f - (repeatsFailedRoute ? 500f : 0f);
			if (startDistance > 2.5f && closestPass < 1.7f) return float.NegativeInfinity;
			return endDistance * 1.5f + (endDistance - startDistance) + Math.Min(length, 10f) * 0.15f - Math.Max(0f, length - endDistance - startDistance) * 0.6f + firstStepAway * 3f + (concealed ? 7f : 0f) + Math.Min(clearance, 2f) - Math.Max(0f, startDistance - closestPass) * 3f - (repeatsFailedRoute ? 18f : 0f);
		}
	}
}
