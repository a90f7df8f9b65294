/*
 * Checks that the plugin applies each patch group, logs a per-group outcome, and leaves no patches
 * after it is destroyed. Each test starts the host, sometimes with given plugin types, then checks
 * the log text and Harmony patch ownership.
 */
using System.Linq;
using BepInEx;
using Xunit;

public class LoadTests : HostTest
{
    [Fact]
    public void EveryGroupAppliesAndOnDestroyRemovesAllPatches()
    {
        Start();
        foreach (string group in new[] { "Zodiac+", "Control Freak", "Snake Attack", "SCME Egg", "Blood Pact",
            "Demeter's Bounty", "Orion Stars", "Sniper's Nest", "Alchemist" })
        {
            // Splitting the log by line means the group name and "applied" must appear on the same
            // line.
            Assert.Contains(Log.Split('\n'), line => line.Contains(group) && line.Contains("applied"));
        }
        Assert.DoesNotContain("[Error", Log);
        Assert.True(PatchCount() > 0);
        UnityEngine.Object.Destroy(plugin);
        plugin = null;
        Assert.Equal(0, PatchCount());
    }

    [Fact]
    public void WrongVersionFailsOnlyItsGroupAndLeavesNoPatch()
    {
        // Registering Cards+ as version 1.8.13 before starting gives the Snake Attack group a
        // version it reports as wrong.
        Host.Load(typeof(CardsPlusPlugin.CardsPlus), new BepInPlugin("com.willis.rounds.cardsplus", "Cards+", "1.8.13"));
        Start(typeof(CardsPlusPlugin.CardsPlus));
        Assert.Contains("Snake Attack patch could not be applied", Log);
        Assert.Contains("found 1.8.13", Log);
        Assert.Contains("Control Freak fixed 1-second cooldown patch applied", Log);
        // No patched method may still list the Snake Attack group's Harmony owner id.
        Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods(), method =>
            HarmonyLib.Harmony.GetPatchInfo(method).Owners.Contains(EmoPatchMod.Plugin.ModId + ".snakeattack"));
    }

    [Fact]
    public void AbsentSoftDependencySkipsItsGroup()
    {
        Start(typeof(FlairsCards.FlairsCards), typeof(MapObjects.MapObjects));
        Assert.Contains("FlairsCards not installed; Control Freak patch skipped.", Log);
        Assert.Contains("com.willuwontu.rounds.MapObjects not installed", Log);
        // A group whose dependency is absent is skipped, while Alchemist still applies.
        Assert.Contains("Alchemist permanent double-strength Potions applied", Log);
    }
}
