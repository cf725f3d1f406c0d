/*
 * Chooses the player an enemy copies and the cosmetic it adds or removes: a current player still
 * present is kept, otherwise one is picked at random, while cosmetics come from a hash of the
 * copied player and the enemy identity, so equal inputs give the same item. It also gates and
 * fades a flashlight.
 */
using System;
using System.Linq;

namespace RepoEnemyMod {
	internal static class DisguiseSelection {
		internal readonly struct CosmeticOption : IEquatable<CosmeticOption> {
			internal readonly int Slot;
			internal readonly string Resource;
			internal CosmeticOption(int slot,string resource){Slot=slot;Resource=resource;}
			public bool Equals(CosmeticOption other){return Slot==other.Slot&&Resource==other.Resource;}
			public override bool Equals(object other){return other is CosmeticOption option&&Equals(option);}
			/// <summary>
			/// Hash uses the slot alone; options equal under Equals share a slot, so the two agree.
			/// </summary>
			public override int GetHashCode(){return Slot;}
		}

		internal static bool HeadAccessorySlot(int slot) =>
			slot==0||slot==17||slot==18||slot==24||slot==25||slot==30||slot==31||slot==32;

		internal static int Choose(int[] players,int current,Func<int,int> randomIndex){
			if(current>=0&&Array.IndexOf(players,current)>=0)return current;
			return players.Length==0?-1:players[randomIndex(players.Length)];
		}

		internal static int ChooseAfterRebirth(int[] players,int current,int previous,Func<int,int> randomIndex){
			// With no current choice and several players, the previous one is excluded so a
			// rebirth picks someone else.
			var candidates=current<0&&players.Length>1?players.Where(id=>id!=previous).ToArray():players;
			return Choose(candidates,current,randomIndex);
		}

		internal static CosmeticOption? ChooseCosmetic(CosmeticOption[] available,CosmeticOption[] equipped,int copiedPlayer,int enemyIdentity){
			// Keeps options in a valid slot that holds at most one equipped item and not already
			// worn, sorted so the hash indexes a stable order.
			var candidates=available
				.Where(c=>c.Slot>=0&&!string.IsNullOrEmpty(c.Resource)
					&&equipped.Count(e=>e.Slot==c.Slot)<=1&&!equipped.Contains(c))
				.Distinct().OrderBy(c=>c.Slot).ThenBy(c=>c.Resource,StringComparer.Ordinal).ToArray();
			if(candidates.Length==0)return null;
			var slots=candidates.Select(c=>c.Slot).Distinct().ToArray();
			uint identity=(uint)enemyIdentity;
			uint playerMix=Mix((uint)copiedPlayer);
			// Sums run in ulong so they cannot wrap; the slot uses the identity directly, the item
			// within it the identity divided by the slot count, e.g. identity 7 over 3 slots adds
			// 2.
			var slot=slots[((ulong)playerMix+identity)%(uint)slots.Length];
			var choices=candidates.Where(c=>c.Slot==slot).ToArray();
			return choices[((ulong)Mix(playerMix^(uint)slot)+identity/(uint)slots.Length)%(uint)choices.Length];
		}

		internal static string CosmeticResource(string objectName){
			// "Hat (Clone)" becomes "cosmetics/Hat".
			return "cosmetics/"+objectName.Replace("(Clone)","").Trim();
		}

		internal static CosmeticOption? ChooseRemoval(CosmeticOption[] safeCandidates,
			CosmeticOption[] equipped,int copiedPlayer,int enemyIdentity){
			// Only items that are the sole occupant of their slot can be removed; the empty
			// equipped list lets each such item pass ChooseCosmetic's filter.
			return ChooseCosmetic(safeCandidates.Where(c=>equipped.Contains(c)
				&&equipped.Count(e=>e.Slot==c.Slot)==1).ToArray(),
				Array.Empty<CosmeticOption>(),copiedPlayer,enemyIdentity);
		}

		internal static bool ShowFlashlight(bool ready,bool level,bool fallen,bool diving,float health){
			return ready&&level&&!fallen&&!diving&&health>0f&&!float.IsInfinity(health);
		}
		internal static float FlashAmount(float until,float now){
			return float.IsNaN(until)||float.IsNaN(now)||float.IsInfinity(until)||float.IsInfinity(now)
				?0f:Math.Max(0f,Math.Min(1f,(until-now)/0.4f));
		}

		private static uint Mix(uint value){
			value^=value>>16;value*=0x7feb352d;value^=value>>15;value*=0x846ca68bu;return value^(value>>16);
		}
	}
}
