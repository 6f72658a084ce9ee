/*
 * Multiplies the starting coins, tickets and deposit by the configured integer factor right after
 * each GameplayData is built. It also replaces the has-deposited check so its threshold is the
 * configured base deposit times that same factor. Both patches read the same config values, so the
 * resources and the threshold move together.
 */
using System.Numerics;
using HarmonyLib;

namespace CloverPitCoop
{
    // Multiplies starting coins / tickets / deposit by a configurable factor
    // (rules.startingResourcesMultiplier).
    //
    // Postfix on the GameplayData constructor. Scaling here means:
    //   (a) a fixed configured value always lands regardless of host or client,
    //       so no network sync of starting resources is required — every peer
    //       reads the same constant from its config;
    //   (b) shop multipliers, slot bonuses, etc. still stack on top.
    [HarmonyPatch(typeof(GameplayData), MethodType.Constructor)]
    internal static class StartingResourcesPatch
    {
        /// <summary>
        /// Field references are resolved once by field name and let the postfix read and write
        /// these private fields in place.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameplayData, BigInteger> Coins =
            AccessTools.FieldRefAccess<GameplayData, BigInteger>("coins");
        private static readonly AccessTools.FieldRef<GameplayData, BigInteger> Deposit =
            AccessTools.FieldRefAccess<GameplayData, BigInteger>("depositedCoins");
        private static readonly AccessTools.FieldRef<GameplayData, long> Tickets =
            AccessTools.FieldRefAccess<GameplayData, long>("cloverTickets");

        private static void Postfix(GameplayData __instance)
        {
            // A factor of 1 leaves the starting values as they are, and 0 sets all three to zero.
            int m = Plugin.Cfg.rules.startingResourcesMultiplier;
            Coins(__instance) *= m;
            Tickets(__instance) *= m;
            Deposit(__instance) *= m;
        }
    }

    // Rescales the deposit threshold to match StartingResourcesPatch.
    // Threshold = configured vanilla starting deposit * multiplier, so the
    // check tracks the player's actual starting deposit.
    [HarmonyPatch(typeof(GameplayData), "HasDepositedSomething")]
    internal static class HasDepositedPatch
    {
        private static bool Prefix(ref bool __result)
        {
            // With base 10 and factor 3, this is true only once the deposit exceeds 30.
            __result = GameplayData.DepositGet()
                       > Plugin.Cfg.rules.vanillaStartingDeposit
                         * Plugin.Cfg.rules.startingResourcesMultiplier;
            // Returning false skips the original method, so the result set above is the one
            // returned.
            return false;
        }
    }
}
