using HarmonyLib;
using UnityEngine;

namespace Dorvoto.MultiplayerPlus
{
	// Install: add the screen to a freshly-built pause menu. Host-only.
	[HarmonyPatch(typeof(MenuPageEsc), "Start")]
	internal static class AdminInstall
	{
		/// <summary>
		/// Harmony runs this after Start, so the menu already exists.
		/// </summary>
		private static void Postfix(MenuPageEsc __instance)
		{
			if (Session.Host)
			{
				__instance.gameObject.AddComponent<AdminScreen>().Init(__instance);
			}
		}
	}
}
