/*
 * Tracks each faction's remaining starting credits in two static counters and treats every
 * refinery in Core.BuildingsList that is not destroyed as further stock it can spend. CanAfford
 * compares the counter plus the summed refinery stock against the cost. TrySpend drains the
 * counter first and withdraws only the shortfall from refineries, visiting them in list order.
 * Refinery amounts are floats, so comparisons allow a small tolerance. If the refineries hand over
 * less than was asked, the counter deduction is reversed and the withdrawn stock is stored back.
 * InitializeNewGame or RestoreSaveState sets the counters before play.
 */
using System;
using System.Linq;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Main;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems;

/// <summary>
/// Personal faction economy. Hierarchy:
/// 1. Faction starting credits.
/// 2. Physical star resources stored in refineries for faction-wide spending.
///
/// Spending uses the starting credits first, then withdraws the rest from the
/// refineries in list order.
/// </summary>
public static class FactionEconomySystem
{
    /// <summary>
    /// Tolerance for float rounding in refinery totals: with 99.99995 stored and a cost of 100,
    /// CanAfford still passes because 99.99995 + 0.0001 ≥ 100.
    /// </summary>
    private const float SpendingEpsilon = 0.0001f;

    public static int PlayerStartingStarCreditsRemaining { get; private set; }
    public static int AiStartingStarCreditsRemaining { get; private set; }

    public static void InitializeNewGame()
    {
        PlayerStartingStarCreditsRemaining = Settings.Current.Gameplay.PlayerStartingStarCredits;
        AiStartingStarCreditsRemaining = Settings.Current.Gameplay.AiStartingStarCredits;
    }

    public static void RestoreSaveState(int playerStartingStarCreditsRemaining,
        int aiStartingStarCreditsRemaining)
    {
        // Negative saved values are clamped to zero, so a restored counter never starts below
        // zero.
        PlayerStartingStarCreditsRemaining = Math.Max(0, playerStartingStarCreditsRemaining);
        AiStartingStarCreditsRemaining = Math.Max(0, aiStartingStarCreditsRemaining);
    }

    public static int GetStartingStarCreditsRemaining(Faction faction)
    {
        // Every faction other than Player reads the AI counter.
        return faction == Faction.Player
            ? PlayerStartingStarCreditsRemaining
            : AiStartingStarCreditsRemaining;
    }

    public static float GetStoredStarResources(Faction faction)
    {
        float total = 0f;
        for (int i = 0; i < Core.BuildingsList.Count; i++)
        {
            // Destroyed refineries are skipped, so their stock neither counts toward the total nor
            // is drawn on for spending.
            if (Core.BuildingsList[i] is not Refinery refinery || refinery.IsDestroyed)
                continue;

            total += refinery.GetStoredStarResources(faction);
        }

        return total;
    }

    public static float GetAvailableStarCredits(Faction faction)
    {
        return GetStartingStarCreditsRemaining(faction)
             + GetStoredStarResources(faction);
    }

    public static bool CanAfford(Faction faction, int cost)
    {
        return cost >= 0 && GetAvailableStarCredits(faction) + SpendingEpsilon >= cost;
    }

    public static bool TrySpend(Faction faction, int cost)
    {
        // Negative costs are refused, and a zero cost succeeds without touching the counter or any
        // refinery.
        if (cost < 0 || !CanAfford(faction, cost))
            return false;
        if (cost == 0)
            return true;

        // Example: with 30 starting credits and a cost of 60, 30 come from the counter (leaving 0)
        // and the other 30 must come from refineries.
        int fromStartingCredits = Math.Min(
            GetStartingStarCreditsRemaining(faction),
            cost);
        SetStartingStarCreditsRemaining(
            faction,
            GetStartingStarCreditsRemaining(faction) - fromStartingCredits);

        float fromStoredResources = cost - fromStartingCredits;
        // When the counter alone covers the cost, no refinery is touched.
        if (fromStoredResources <= SpendingEpsilon)
            return true;

        float withdrawn = WithdrawStoredStarResources(faction, fromStoredResources);
        if (withdrawn + SpendingEpsilon >= fromStoredResources)
            return true;

        // This should be unreachable because CanAfford just checked the same resources.
        // Roll back defensively if a state object was externally mutated.
        SetStartingStarCreditsRemaining(
            faction,
            GetStartingStarCreditsRemaining(faction) + fromStartingCredits);
        // The withdrawn stock goes back in list order, so it may land in different refineries than
        // the ones it came from.
        RestoreStoredStarResources(faction, withdrawn);
        return false;
    }

    private static void SetStartingStarCreditsRemaining(Faction faction, int amount)
    {
        amount = Math.Max(0, amount);
        if (faction == Faction.Player)
            PlayerStartingStarCreditsRemaining = amount;
        else
            AiStartingStarCreditsRemaining = amount;
    }

    private static float WithdrawStoredStarResources(Faction faction, float amount)
    {
        float remaining = MathF.Max(0f, amount);
        float withdrawn = 0f;
        for (int i = 0; i < Core.BuildingsList.Count && remaining > SpendingEpsilon; i++)
        {
            if (Core.BuildingsList[i] is not Refinery refinery || refinery.IsDestroyed)
                continue;

            // WithdrawStars returns what it actually gave, which can be less than asked. The loop
            // asks the next refinery for the rest and stops once the remainder is within
            // tolerance.
            float amountFromRefinery = refinery.WithdrawStars(remaining, faction);
            withdrawn += amountFromRefinery;
            remaining -= amountFromRefinery;
        }

        return withdrawn;
    }

    private static void RestoreStoredStarResources(Faction faction, float amount)
    {
        float remaining = MathF.Max(0f, amount);
        for (int i = 0; i < Core.BuildingsList.Count && remaining > SpendingEpsilon; i++)
        {
            if (Core.BuildingsList[i] is not Refinery refinery || refinery.IsDestroyed)
                continue;

            // StoreStars returns how much it accepted. Anything still left after the last refinery
            // makes the method throw, so stock is never silently lost.
            remaining -= refinery.StoreStars(remaining, faction);
        }

        if (remaining > SpendingEpsilon)
        {
            throw new InvalidOperationException(
                "Failed economy transaction could not restore all withdrawn physical resources.");
        }
    }
}
