/*
 * Tests station logic for storage slots from 6 on: need lists, belt input, sorter picks, AddItem
 * and keep mode. In each case the code must act on items the game's own code leaves alone and must
 * not touch what the game already did. Helpers build an interstellar station under the default
 * config, fill slots and attach a one-path belt to input slot 0. Each test records station state
 * in GameSession.Results for the asserts.
 */
using Xunit;

public class StationLogicTests
{
    /// <summary>
    /// Under the default config this station has 9 storage slots, as the Counts asserts show.
    /// </summary>
    private static StationComponent Interstellar()
    {
        GameSession.Start();
        return Program.NewStation(1, true);
    }

    /// <summary>
    /// Replaces the whole slot, so inc and the keep settings go back to their defaults.
    /// </summary>
    private static void Store(StationComponent station, int slot, int itemId, int count, int max) =>
        station.storage[slot] = new StationStore { itemId = itemId, count = count, max = max };

    /// <summary>A belt whose path holds the given items at its rear, attached to input slot 0.</summary>
    private static CargoTraffic Belt(StationComponent station, params int[] items)
    {
        // Each entry is (item, 2, 3); the tests below find it lands as a stack of 2 carrying inc
        // 3.
        var path = new CargoPath();
        foreach (var item in items) path.rear.Enqueue((item, (byte)2, (byte)3));
        // Slot 0 becomes an input on belt 1, whose segPathId points at path 1; index 0 of both
        // pools stays empty.
        station.slots[0] = new SlotData { dir = IODir.Input, beltId = 1 };
        return new CargoTraffic { beltPool = new[] { default, new BeltComponent { segPathId = 1 } }, pathPool = new[] { null, path } };
    }

    private static int[] Counts(StationComponent station)
    {
        // Sized from storage, so it follows any widening.
        var counts = new int[station.storage.Length];
        for (int i = 0; i < counts.Length; i++) counts[i] = station.storage[i].count;
        return counts;
    }

    [Fact]
    public void Needs_cover_every_slot_and_the_warpers()
    {
        var results = GameSession.Run(() =>
        {
            var station = Interstellar();
            Store(station, 0, 1001, 0, 10);
            Store(station, 7, 1007, 10, 10);
            Store(station, 8, 1008, 5, 10);
            // warperCount stays 0, so the station is short of warpers.
            station.warperMaxCount = 50;
            station.UpdateNeeds();
            GameSession.Results["needs"] = station.needs;
        });

        // Slot 0 (0 of 10) and slot 8 (5 of 10) need their items, full slot 7 gives 0, and the
        // last entry holds 1210 for the warpers.
        Assert.Equal(new[] { 1001, 0, 0, 0, 0, 0, 0, 0, 1008, 1210 }, results["needs"]);
    }

    [Fact]
    public void Needs_from_slot_6_on_alone_mark_entry_0()
    {
        var results = GameSession.Run(() =>
        {
            var station = Interstellar();
            Store(station, 7, 1007, 0, 10);
            station.UpdateNeeds();
            GameSession.Results["slot 7"] = station.needs;
            var planetary = Program.NewStation(2, false);
            Store(planetary, 5, 1005, 0, 10);
            planetary.UpdateNeeds();
            GameSession.Results["slot 5"] = planetary.needs;
        });

        // Only slot 7 needs anything, so entry 0 carries -1 beside 1007 at entry 7; the planetary
        // need sits at slot 5, below 6, so entry 0 stays 0.
        Assert.Equal(new[] { -1, 0, 0, 0, 0, 0, 0, 1007, 0, 0 }, results["slot 7"]);
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 1005, 0, 0, 0 }, results["slot 5"]);
    }

    [Fact]
    public void An_idle_input_slot_takes_a_belt_item_for_a_slot_from_6_on()
    {
        var results = GameSession.Run(() =>
        {
            var station = Interstellar();
            Store(station, 7, 1007, 0, 100);
            var traffic = Belt(station, 1007);
            station.UpdateNeeds();
            // UpdateNeeds runs first so the input slot can see slot 7's need.
            station.UpdateInputSlots(traffic);
            GameSession.Results["slot 7"] = new[] { station.storage[7].count, station.storage[7].inc };
            GameSession.Results["input slot"] = new[] { station.slots[0].storageIdx, station.slots[0].counter };
        });

        // One belt item, a stack of 2 with inc 3, lands in slot 7.
        Assert.Equal(new[] { 2, 3 }, results["slot 7"]);
        // storageIdx is the slot index plus one, 7 + 1 = 8, and a counter of 1 leaves the input
        // slot busy.
        Assert.Equal(new[] { 8, 1 }, results["input slot"]);
    }

    [Fact]
    public void A_station_short_of_warpers_takes_them_from_its_belt()
    {
        var results = GameSession.Run(() =>
        {
            var station = Interstellar();
            station.warperMaxCount = 50;
            var traffic = Belt(station, 1210);
            station.UpdateNeeds();
            station.UpdateInputSlots(traffic);
            GameSession.Results["warpers"] = station.warperCount;
            GameSession.Results["input slot"] = new[] { station.slots[0].storageIdx, station.slots[0].counter };
        });

        // The stack of 2 goes to warperCount, and storageIdx 10 lies past the nine slots' indices
        // 1 to 9.
        Assert.Equal(2, results["warpers"]);
        Assert.Equal(new[] { 10, 1 }, results["input slot"]);
    }

    [Fact]
    public void Belt_input_tries_only_slots_the_game_left_idle_and_the_first_window_that_matches()
    {
        var results = GameSession.Run(() =>
        {
            // Slot 1 and slot 7 both need 1001: the game's own input serves slot 1 and nothing more.
            var station = Interstellar();
            Store(station, 1, 1001, 0, 100);
            Store(station, 7, 1001, 0, 100);
            var traffic = Belt(station, 1001, 1001);
            station.UpdateNeeds();
            station.UpdateInputSlots(traffic);
            GameSession.Results["served by the game"] = Counts(station);

            // Windows 6-11 and 12-17: 1013 is needed only in the second, 1008 in both.
            var wide = Program.NewStation(2, true);
            wide.storage = new StationStore[14];
            Store(wide, 8, 1008, 0, 100);
            Store(wide, 13, 1013, 0, 100);
            Store(wide, 12, 1008, 0, 100);
            traffic = Belt(wide, 1013, 1008);
            wide.UpdateNeeds();
            wide.UpdateInputSlots(traffic);
            GameSession.Results["second window"] = wide.slots[0].storageIdx;
            // Clearing the counter makes the input slot idle again, so the second call takes the
            // next belt item.
            wide.slots[0].counter = 0;
            wide.UpdateInputSlots(traffic);
            GameSession.Results["first window"] = wide.slots[0].storageIdx;
        });

        Assert.Equal(new[] { 0, 2, 0, 0, 0, 0, 0, 0, 0 }, results["served by the game"]);
        // The first item, 1013, is needed only in the second window, so it goes to slot 13 (13 + 1
        // = 14).
        Assert.Equal(14, results["second window"]);
        // 1008 is needed in both windows, and the first window's slot 8 takes it over slot 12.
        Assert.Equal(9, results["first window"]);
    }

    [Fact]
    public void Sorters_pick_items_needed_only_from_slot_6_on_through_both_overloads()
    {
        var results = GameSession.Run(() =>
        {
            var target = Interstellar();
            Store(target, 7, 1007, 0, 100);
            target.UpdateNeeds();
            var source = Program.NewStation(2, true);
            source.storage[0] = new StationStore { itemId = 1007, count = 5, inc = 10 };
            // The source sits at pool index 2, the id both PickFrom calls pass.
            var factory = new PlanetFactory { transport = new PlanetTransport { stationPool = new[] { null, target, source } } };
            GameSession.Results["entity"] = factory.PickFrom(2, 0, 0, target.needs, out byte stack, out byte inc);
            GameSession.Results["stack and inc"] = new[] { (int)stack, inc };
            GameSession.Results["typed"] = factory.PickFrom(2u, 0, 0, target.needs, out _, out _);
        });

        Assert.Equal(1007, results["entity"]);
        // One item is picked, carrying 10 inc over 5 items = 2.
        Assert.Equal(new[] { 1, 2 }, results["stack and inc"]);
        Assert.Equal(1007, results["typed"]);
    }

    [Fact]
    public void A_pick_the_game_made_is_left_as_it_is()
    {
        var results = GameSession.Run(() =>
        {
            var target = Interstellar();
            Store(target, 0, 1001, 0, 100);
            Store(target, 7, 1007, 0, 100);
            target.UpdateNeeds();
            var source = Program.NewStation(2, true);
            Store(source, 0, 1007, 5, 100);
            Store(source, 1, 1001, 5, 100);
            var factory = new PlanetFactory { transport = new PlanetTransport { stationPool = new[] { null, target, source } } };
            GameSession.Results["entity"] = factory.PickFrom(2, 0, 0, target.needs, out _, out _);
            GameSession.Results["typed"] = factory.PickFrom(2u, 0, 0, target.needs, out _, out _);
        });

        // The target needs 1001 in slot 0 and 1007 in slot 7, and the source lists 1007 first, yet
        // both overloads keep the game's pick of 1001.
        Assert.Equal(1001, results["entity"]);
        Assert.Equal(1001, results["typed"]);
    }

    [Fact]
    public void AddItem_fills_the_first_slot_from_6_on_that_holds_the_item()
    {
        var results = GameSession.Run(() =>
        {
            var station = Interstellar();
            Store(station, 7, 1007, 10, 100);
            Store(station, 8, 1007, 10, 100);
            GameSession.Results["added"] = station.AddItem(1007, 5, 2);
            GameSession.Results["slot 7"] = new[] { station.storage[7].count, station.storage[7].inc };
            GameSession.Results["counts"] = Counts(station);
        });

        Assert.Equal(5, results["added"]);
        // Only slot 7, the first slot holding 1007, grows from 10 to 15 and takes the inc of 2;
        // slot 8 stays at 10.
        Assert.Equal(new[] { 15, 2 }, results["slot 7"]);
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 0, 15, 10 }, results["counts"]);
    }

    [Fact]
    public void AddItem_adds_nothing_more_when_the_game_added_or_no_slot_holds_the_item()
    {
        var results = GameSession.Run(() =>
        {
            var station = Interstellar();
            Store(station, 1, 1001, 10, 100);
            Store(station, 7, 1001, 10, 100);
            GameSession.Results["held by the game's slots"] = station.AddItem(1001, 5, 0);
            GameSession.Results["held by none"] = station.AddItem(1009, 5, 0);
            GameSession.Results["counts"] = Counts(station);
        });

        // The game's slot 1 takes all 5 (10 to 15), so slot 7 stays at 10.
        Assert.Equal(5, results["held by the game's slots"]);
        // No slot holds 1009, so nothing is added and the count returned is 0.
        Assert.Equal(0, results["held by none"]);
        Assert.Equal(new[] { 0, 15, 0, 0, 0, 0, 0, 10, 0 }, results["counts"]);
    }

    [Fact]
    public void Keep_mode_sets_the_slots_from_5_on()
    {
        var results = GameSession.Run(() =>
        {
            var station = Interstellar();
            station.storage = new StationStore[10];
            for (int slot = 4; slot < 10; slot++)
                station.storage[slot] = new StationStore { itemId = 1000 + slot, count = 7, max = 100, keepIncRatio = 0.5f, keepMode = 1 };
            station.storage[6].keepMode = 2;
            station.storage[7].keepMode = 3;
            station.storage[8].keepMode = 0;
            station.storage[9].itemId = 0;
            station.UpdateKeepMode();
            GameSession.Results["counts"] = Counts(station);
            GameSession.Results["inc"] = new[] { station.storage[5].inc, station.storage[6].inc, station.storage[7].inc };
        });

        // Slot 4 keeps 7 despite mode 1. Mode 1 fills slot 5 to its max of 100, mode 2 sets slot 6
        // to half, 50, and mode 3 empties slot 7. Mode 0 on slot 8 and the empty item on slot 9
        // both leave 7.
        Assert.Equal(new[] { 0, 0, 0, 0, 7, 100, 50, 0, 7, 7 }, results["counts"]);
        // inc is count times keepIncRatio 0.5: 100 gives 50, 50 gives 25, 0 gives 0.
        Assert.Equal(new[] { 50, 25, 0 }, results["inc"]);
    }
}
