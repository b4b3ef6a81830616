/*
 * Unit tests for the pure rule and helper types: the trigger checks in TriggerPolicy; intensity
 * rounding, responsibility windows, enemy-contact grace windows and pruning in ValuablePolicy; the
 * timing of BreakObservationBuffer; and the value and label lists in SliderSteps. Each test calls
 * the methods directly with fixed numbers and times, without the game or the plugin.
 */
using OmniShock.Repo;
using OmniShock.Repo.Menu;

namespace OmniShock.Tests;

public sealed class RuleTests
{
    [Fact]
    public void HealthLost_IgnoresLethalRemoteAndDeadHits()
    {
        // Each call turns off one condition, and in every case no health loss is counted.
        Assert.Equal(0, TriggerPolicy.HealthLost(10, 0, true, true));
        Assert.Equal(0, TriggerPolicy.HealthLost(100, 90, false, true));
        Assert.Equal(0, TriggerPolicy.HealthLost(100, 90, true, false));
    }

    [Fact]
    public void AcceptedDeath_IsOnlyAFreshLocalDeathThatWasAllowed()
    {
        // Only the first combination is accepted. Setting the first flag, or clearing the third or
        // fourth, rejects the death.
        Assert.True(TriggerPolicy.AcceptedDeath(false, true, true, true));
        Assert.False(TriggerPolicy.AcceptedDeath(true, true, true, true));
        Assert.False(TriggerPolicy.AcceptedDeath(false, true, false, true));
        Assert.False(TriggerPolicy.AcceptedDeath(false, true, true, false));
    }

    [Fact]
    public void BreakLoss_CountsARemainderUnder15PercentAsAllLost()
    {
        Assert.Equal(50f, TriggerPolicy.BreakLoss(100f, 200f, 50f));
        // A NaN argument or a zero second argument yields no loss at all, rather than a NaN or a
        // division by zero.
        Assert.Equal(0f, TriggerPolicy.BreakLoss(100f, 200f, float.NaN));
        Assert.Equal(0f, TriggerPolicy.BreakLoss(100f, 0f, 50f));
    }

    [Fact]
    public void Intensity_RoundsUpCapsAndMapsProportionally()
    {
        // 10.1 rounds up to 11. In the next case 400 is held at 100 even though 250 is passed as
        // the limit. With mapping on, 30 of 120 is 25%, and 25% of 80 is 20. A zero total or an
        // infinite loss gives 0.
        Assert.Equal(11, ValuablePolicy.Intensity(10.1f, 1f, 25));
        Assert.Equal(100, ValuablePolicy.Intensity(400f, 1f, 250));
        Assert.Equal(20, ValuablePolicy.Intensity(30f, 0.1f, 80, true, 120f));
        Assert.Equal(0, ValuablePolicy.Intensity(30f, 0.1f, 80, true, 0f));
        Assert.Equal(0, ValuablePolicy.Intensity(float.PositiveInfinity, 1f, 25));
    }

    [Fact]
    public void Responsibility_LastsTheWindowAfterTheLastHold()
    {
        var policy = new ValuablePolicy();
        // A hold at time 10 with a 15 s window keeps item 1 responsible up to and including 25,
        // but not at 25.1. Item 2 was never held, so it is not responsible.
        Assert.True(policy.IsResponsible(1, true, 10, 15));
        Assert.True(policy.IsResponsible(1, false, 25, 15));
        Assert.False(policy.IsResponsible(1, false, 25.1, 15));
        Assert.False(policy.IsResponsible(2, false, 0, 15));
    }

    [Fact]
    public void GraceWindows_MergeWhenTheyOverlapKeepTheNewestEightAndSkipLateThrows()
    {
        var policy = new ValuablePolicy();
        policy.Touch(1, 0);
        // A contact with the flag false doesn't open a window. The contacts at 10 and 10.5 overlap
        // and merge into one window that covers both 9.9 and 11.4.
        policy.EnemyContact(1, false, 3, 2, 1);
        Assert.False(policy.IsOffensive(1, 3));
        policy.EnemyContact(1, true, 10, 2, 1);
        policy.EnemyContact(1, true, 10.5, 2, 1);
        Assert.True(policy.IsOffensive(1, 9.9));
        Assert.True(policy.IsOffensive(1, 11.4));
        // Eight more windows at 20 through 90 push the merged window out, since only the newest
        // eight are kept. Time 10 is then uncovered, while 20 still is.
        for (int i = 1; i <= 8; i++) policy.EnemyContact(1, true, 10 + 10 * i, 2, 1);
        Assert.False(policy.IsOffensive(1, 10));
        Assert.True(policy.IsOffensive(1, 20));
    }

    [Fact]
    public void Prune_DropsStaleItemsButKeepsLiveWindows()
    {
        var policy = new ValuablePolicy();
        policy.Touch(1, 0);
        policy.EnemyContact(2, true, 0, 2, 5);
        // At 5.5, with a limit of 3, item 1 last touched at 0 is dropped, so even a 100 s window
        // can't make it responsible. Item 2's contact window, opened with 5 as the last argument,
        // still covers 4 until the prune at 6 removes it.
        policy.Prune(5.5, 3);
        Assert.False(policy.IsResponsible(1, false, 5.5, 100));
        Assert.True(policy.IsOffensive(2, 4));
        policy.Prune(6, 3);
        Assert.False(policy.IsOffensive(2, 4));
    }

    [Fact]
    public void BreakObservations_ComeOutWhenDueAndTurnStale()
    {
        var buffer = new BreakObservationBuffer();
        // An observation added at 10.0 is not yet ready at 10.1 but is at 10.15. Once taken, it
        // counts as stale from 10.66, not at 10.65.
        Assert.True(buffer.TryAdd(1, 5f, 10f, 10.0));
        Assert.False(buffer.TryTakeReady(10.1, out _));
        Assert.True(buffer.TryTakeReady(10.15, out var observation));
        Assert.False(observation.IsStale(10.65));
        Assert.True(observation.IsStale(10.66));
    }

    [Fact]
    public void SliderSteps_AreMultiplesOfTheStepPlusTheCurrentValue()
    {
        // The multiples of 0.5 between 0.25 and 1 are 0.5 and 1. The current value 0.3 is added in
        // sorted order and labeled with the suffix. A current value of 2, outside 0 to 1, throws.
        var steps = new SliderSteps(0.25f, 1f, 0.5f, 0.3f, " s");
        Assert.Equal([0.3f, 0.5f, 1f], steps.Values);
        Assert.Equal(["0.3 s", "0.5 s", "1 s"], steps.Labels);
        Assert.Equal(0.5f, steps.ValueFor("0.5 s"));
        Assert.Throws<ArgumentOutOfRangeException>(() => new SliderSteps(0f, 1f, 0.5f, 2f));
    }
}
