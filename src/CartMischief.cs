/*
 * Pieces of a cart-theft behaviour that share no state: a timed stage machine advanced by Step, a
 * bounded steering acceleration toward a target and a leader, a stall check for a theft already
 * under way, and a shortest-route search over an adjacency matrix.
 */
using System;
using System.Collections.Generic;

namespace RepoEnemyMod {
	public sealed class CartMischiefCycle {
		public enum Stage { Idle, Approaching, Helping, Readying, Stealing }
		private float heldSeconds;
		public Stage Current { get; private set; }
		public float Remaining { get; private set; }
		/// <summary>
		/// Step never moves Approaching on to Helping, so the caller must call Hold before the 12 s
		/// run out or the cycle cancels.
		/// </summary>
		public void Begin() { Current = Stage.Approaching; Remaining = 12f; }
		public void Hold() { Current = Stage.Helping; Remaining = 3f; heldSeconds = 0f; }
		public void Cancel() { Current = Stage.Idle; Remaining = 0f; }
		public void Steal() { Current = Stage.Stealing; Remaining = 12f; }

		/// <summary>
		/// heldSeconds grows during Helping and Readying and is reset only by Hold, so after 8 s
		/// held the cart counts as unwatched. Example: held while watched and loaded, the 3 s
		/// Helping timer lapses without effect, Readying starts at 8 s and Steal fires at 9.2 s.
		/// </summary>
		public void Step(float dt, bool loaded, bool unwatched, bool interrupted) {
			dt = float.IsNaN(dt) || float.IsInfinity(dt) ? 0f : Math.Max(0f, dt);
			if (interrupted) { Cancel(); return; }
			Remaining -= Math.Max(0f, dt);
			if (Current == Stage.Helping || Current == Stage.Readying) heldSeconds += Math.Max(0f, dt);
			var surreptitious = unwatched || heldSeconds >= 8f;
			if (Current == Stage.Approaching && Remaining <= 0f) { Cancel(); return; }
			if (Current == Stage.Helping && Remaining <= 0f && loaded && surreptitious) { Current = Stage.Readying; Remaining = 1.2f; return; }
			if (Current == Stage.Readying) {
				if (!loaded || !surreptitious) { Current = Stage.Helping; Remaining = 2f; return; }
				if (Remaining <= 0f) Steal();
			} else if (Current == Stage.Stealing && (!loaded || Remaining <= 0f)) Cancel();
		}
	}

	public static class CartTheftMotion {
		public const float Speed = 4.5f;
		public const float AccelerationLimit = 8f;
		public const float HeldDrag = 0.5f;
		public const float PullDistance = 2.6f;
		public const float PushDistance = 3.4f;
		public static bool CanRefreshOverride(float secondsRemaining, float currentValue, float heldValue) {
			return Finite(secondsRemaining) && Finite(currentValue) && Finite(heldValue) && heldValue >= 0f
				&& (secondsRemaining <= 0f || currentValue <= heldValue);
		}
		public static float LeaderPace(float separation) {
			if (!Finite(separation) || separation < 0f) return 0f;
			// Full Speed at separations up to 3.2, zero from 3.8 on; 3.5 gives 4.5 × 0.5 = 2.25.
			return Speed * Math.Max(0f, Math.Min(1f, (3.8f - separation) / 0.6f));
		}
		public static ValueTuple<float,float> Acceleration(float errorX, float errorZ, float leaderX, float leaderZ, float velocityX, float velocityZ, float speedLimit) {
			if (!Finite(errorX) || !Finite(errorZ) || !Finite(leaderX) || !Finite(leaderZ) || !Finite(velocityX) || !Finite(velocityZ) || !Finite(speedLimit) || speedLimit < 0f) return new ValueTuple<float,float>(0f,0f);
			// Position error times 3 plus leader velocity, capped at the smaller of Speed and
			// speedLimit, then gain 5 toward that plus 0.5 feed-forward, capped at 8: error (1,0)
			// from rest gives (3,0), then (16.5,0), clamped to (8,0).
			var requestedX = errorX * 3.0 + leaderX; var requestedZ = errorZ * 3.0 + leaderZ;
			Clamp(ref requestedX, ref requestedZ, Math.Min(Speed, speedLimit));
			var x = (requestedX - velocityX) * 5.0 + requestedX * 0.5; var z = (requestedZ - velocityZ) * 5.0 + requestedZ * 0.5;
			Clamp(ref x, ref z, AccelerationLimit);
			return new ValueTuple<float,float>((float)x,(float)z);
		}
		private static void Clamp(ref double x, ref double z, float limit) {
			var length = Math.Sqrt(x * x + z * z);
			if (length > limit) { x = x / length * limit; z = z / length * limit; }
		}
		private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
	}

	public sealed class CartTheftProgress {
		private const float MinimumImprovement = 0.15f;
		private const float IdleLimit = 2.5f;
		private const float BlockedLimit = 1.25f;
		private float bestRemaining;
		private float idleSeconds;
		private float blockedSeconds;
		public void Begin(float remaining) { bestRemaining = remaining; idleSeconds = blockedSeconds = 0f; }
		/// <summary>
		/// Progress means beating the best distance by more than 0.15 (from 5.0, a reading of 4.9
		/// still counts as idle); release after 2.5 s idle, 1.25 s of unbroken blocking, or at once
		/// on non-finite or negative input.
		/// </summary>
		public bool ShouldRelease(float dt, float remaining, bool physicallyBlocked) {
			if (float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0f || float.IsNaN(remaining) || float.IsInfinity(remaining) || remaining < 0f) return true;
			if (remaining < bestRemaining - MinimumImprovement) { bestRemaining = remaining; idleSeconds = 0f; } else idleSeconds += dt;
			blockedSeconds = physicallyBlocked ? blockedSeconds + dt : 0f;
			return idleSeconds >= IdleLimit || blockedSeconds >= BlockedLimit;
		}
	}

	public static class CartApproachPath {
		/// <summary>
		/// Dijkstra from node 0 to node 1 that stops once 1 is settled; NaN, negative or infinite
		/// weights mean no edge. Returns the nodes after 0 up to and including 1, e.g. [2, 1] for
		/// 0→2 = 1, 2→1 = 1, 0→1 = 5, or null if 1 is unreachable.
		/// </summary>
		public static int[] Find(float[,] edges) {
			var count=edges.GetLength(0); if(count<2||edges.GetLength(1)!=count) throw new ArgumentException("Expected a square route graph.",nameof(edges));
			var distance=new float[count]; var previous=new int[count]; var visited=new bool[count];
			for(int i=0;i<count;i++){distance[i]=float.PositiveInfinity;previous[i]=-1;} distance[0]=0f;
			for(int pass=0;pass<count;pass++){
				var node=-1; for(int i=0;i<count;i++) if(!visited[i]&&(node<0||distance[i]<distance[node])) node=i;
				if(node<0||float.IsPositiveInfinity(distance[node])||node==1) break; visited[node]=true;
				for(int next=1;next<count;next++){
					var length=edges[node,next]; if(visited[next]||float.IsNaN(length)||length<0f||float.IsInfinity(length)) continue;
					var total=distance[node]+length; if(total<distance[next]){distance[next]=total;previous[next]=node;}
				}
			}
			if(previous[1]<0)return null; var reversed=new List<int>(); int current=1; while(current!=0){reversed.Add(current);current=previous[current];}
			reversed.Reverse(); return reversed.ToArray();
		}
	}
}
