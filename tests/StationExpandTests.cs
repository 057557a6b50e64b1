/*
 * Checks how ExpansionMode sets station storage: new stations get the configured slot counts, and
 * showing a station in a window widens it to that count but never shrinks it. Collectors keep
 * their own counts, and priority locks grow with the storage.
 */
using System.Linq;
using Xunit;

public class StationExpandTests
{
    [Theory]
    [InlineData("safe", 6, 6)]
    [InlineData("huge", 8, 9)]
    public void ExpansionMode_sets_the_slot_counts(string mode, int planetary, int interstellar)
    {
        // The lambda fills GameSession.Results under the given config, and Run returns those
        // entries for the asserts.
        var results = GameSession.Run(() =>
        {
            GameSession.Start();
            GameSession.Results["slots"] = new[] { Program.NewStation(1, false).storage.Length, Program.NewStation(2, true).storage.Length };
        }, config: "[General]\nExpansionMode = " + mode + "\n");

        Assert.Equal(new[] { planetary, interstellar }, results["slots"]);
    }

    [Fact]
    public void Storage_never_shrinks_collectors_keep_theirs_and_locks_follow_the_storage()
    {
        var results = GameSession.Run(() =>
        {
            GameSession.Start();
            var widened = new StationComponent { id = 1, storage = new StationStore[8] };
            var locked = new StationComponent { id = 2, storage = new StationStore[4], priorityLocks = new StationPriorityLock[4] };
            for (byte i = 0; i < 4; i++) locked.priorityLocks[i].priorityIndex = (byte)(i + 1);
            var unlocked = new StationComponent { id = 3, storage = new StationStore[4] };
            var window = GameUi.StationWindow(500f, widened, locked, unlocked);
            // Setting stationId to each station in turn is what widens it; in safe mode the target
            // is 6 slots.
            for (int id = 1; id <= 3; id++) window.stationId = id;
            var collector = new StationComponent();
            collector.Init(4, true, _isCollector: true);
            var veinCollector = new StationComponent();
            veinCollector.Init(5, false, _isVeinCollector: true);
            GameSession.Results["slots"] = new[] { widened.storage.Length, locked.storage.Length, collector.storage.Length, veinCollector.storage.Length };
            GameSession.Results["locks"] = locked.priorityLocks.Select(l => (int)l.priorityIndex).ToArray();
            GameSession.Results["new locks"] = unlocked.priorityLocks.Length;
        }, config: "[General]\nExpansionMode = safe\n");

        // 8 stays 8, 4 grows to 6, and the collector and vein collector keep their 2 and 1 slots.
        Assert.Equal(new[] { 8, 6, 2, 1 }, results["slots"]);
        // Lock indices 1 to 4 stay in place, and the two added locks default to 0.
        Assert.Equal(new[] { 1, 2, 3, 4, 0, 0 }, results["locks"]);
        Assert.Equal(6, results["new locks"]);
    }
}
