/*
 * Stops the game's pawn notifications, death notices included, for any pawn whose ID is in a
 * shared registry. The Harmony patches are applied once, at game startup, from the static
 * constructor.
 */
using HarmonyLib;
using RimWorld;
using System.Collections.Generic;
using Verse;

namespace AutoInsectHiveMod
{
    [StaticConstructorOnStartup]
    public static class AutoInsectHiveHarmonyInit
    {
        static AutoInsectHiveHarmonyInit()
        {
            var harmony = new Harmony("belvelio.autoinsecthive.nodeathnotice");
            harmony.PatchAll();
        }
    }

    public static class BELVELIO_HiveInsectRegistry
    {
        /// <summary>
        /// Keyed by thingIDNumber. The set is static and not saved, so it starts empty at each load
        /// until the hives register their pawns again.
        /// </summary>
        private static readonly HashSet<int> registeredPawnIds = new HashSet<int>();

        public static void Register(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            registeredPawnIds.Add(pawn.thingIDNumber);
        }

        public static bool IsRegistered(Pawn pawn)
        {
            if (pawn == null)
            {
                return false;
            }

            return registeredPawnIds.Contains(pawn.thingIDNumber);
        }
    }

    [HarmonyPatch(typeof(PawnUtility), nameof(PawnUtility.ShouldSendNotificationAbout), new[] { typeof(Pawn) })]
    public static class Patch_PawnUtility_ShouldSendNotificationAbout
    {
        // Runs after the game's own check and can only turn its answer to false, never to true.
        public static void Postfix(Pawn p, ref bool __result)
        {
            if (p != null && BELVELIO_HiveInsectRegistry.IsRegistered(p))
            {
                __result = false;
            }
        }
    }
}
