/*
 * Harmony patches on PhysGrabCart: after stock FixedUpdate the cart is passed to EchoCartTheft,
 * and AutoTurnOff is replaced while EchoCartTheft holds the cart.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice.Unity;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RepoEnemyMod;

[HarmonyPatch(typeof(PhysGrabCart), "FixedUpdate")]
internal static class EchoCartPhysics
{
	/// <summary>
	/// Last priority runs this postfix after other FixedUpdate postfixes.
	/// </summary>
	[HarmonyPriority(Priority.Last)]
	private static void Postfix(PhysGrabCart __instance)
	{
		EchoCartTheft.AfterStockCartPhysics(__instance);
	}
}

// Keeps a held cart active.
[HarmonyPatch(typeof(PhysGrabCart), "AutoTurnOff")]
internal static class EchoCartMode
{
	private static bool Prefix(PhysGrabCart __instance)
	{
		if (!EchoCartTheft.Holding(__instance))
			return true;
		Active(__instance) = true;
		// False skips the stock AutoTurnOff for held carts.
		return false;
	}

	/// <summary>
	/// Reads and writes the private cartActive field by reference.
	/// </summary>
	private static readonly AccessTools.FieldRef<PhysGrabCart, bool> Active =
		AccessTools.FieldRefAccess<PhysGrabCart, bool>("cartActive");
}
