/*
 * Runs after Player.PlacePiece, passing the placing player and PlacePiece's second argument, a
 * Vector3 bound through Harmony's __1 index name, to WhiteWhaleSystem.ReportShoreBuild.
 */
using HarmonyLib;
using UnityEngine;

namespace Sollavik.Calmenix
{
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class PlayerPlacePieceWhiteWhalePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, Vector3 __1)
        {
            WhiteWhaleSystem.ReportShoreBuild(__instance, __1);
        }
    }
}
