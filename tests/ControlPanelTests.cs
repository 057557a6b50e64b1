/*
 * Drives the station inspector's storage paging through the stubbed input. Each test builds an
 * inspector over six storage UIs with GameUi.Inspector, sets key, wheel and pointer state on
 * Input, and then calls _OnUpdate itself to play one frame. It then reads which slot each UI shows
 * and what the page label says. Time moves only through MonoBehaviour.StepFrame, so a test crosses
 * a cool-down by stepping frames. Results leave the session through GameSession.Results and are
 * asserted after GameSession.Run returns.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ControlPanelTests
{
    /// <summary>
    /// UI 0 is centred at (0, 0) with size 200 by 50, so this point lies inside it: x runs from
    /// -100 to 100 and y from -25 to 25. Elsewhere, at (500, 500), lies outside every UI.
    /// </summary>
    private static readonly Vector3 OverStorage = new Vector3(0f, 0f, 0f);
    private static readonly Vector3 Elsewhere = new Vector3(500f, 500f, 0f);

    /// <summary>The slot each storage UI shows, "-" where it is hidden.</summary>
    private static string Shown(UIControlPanelStationInspector inspector) => string.Join(" ",
        inspector.GetComponentsInChildren<UIControlPanelStationStorage>(true).Select(ui => ui.gameObject.activeSelf ? ui.index.ToString() : "-"));

    private static string Label(UIControlPanelStationInspector inspector)
    {
        // Hidden objects are searched too, so a hidden label is still found. Single throws unless
        // exactly one Text has this name.
        var label = inspector.GetComponentsInChildren<Text>(true).Single(text => text.gameObject.name == "bigtower-cpanel-page-label");
        return label.gameObject.activeSelf ? label.text : "hidden";
    }

    private static void Press(UIControlPanelStationInspector inspector, KeyCode key)
    {
        Input.keysDown.Add(key);
        inspector._OnUpdate();
        // Clearing keeps the press to one frame, because the stub's GetKeyDown stays true while
        // the key is in the set. Without it, the next _OnUpdate would still see the key as
        // pressed.
        Input.keysDown.Clear();
    }

    /// <summary>A frame without the wheel, then a frame with one wheel tick.</summary>
    private static int Wheel(UIControlPanelStationInspector inspector, float delta)
    {
        // The zero frame ends any earlier tick. A tick held over several frames turns the page
        // only once, as the held step of the wheel test expects.
        Input.mouseScrollDelta = new Vector2(0f, 0f);
        inspector._OnUpdate();
        Input.mouseScrollDelta = new Vector2(0f, delta);
        inspector._OnUpdate();
        return inspector.GetComponentInChildren<UIControlPanelStationStorage>(true).index;
    }

    private static void StepFrames(int count)
    {
        for (int i = 0; i < count; i++) MonoBehaviour.StepFrame();
    }

    [Fact]
    public void Page_keys_turn_the_storage_list_to_the_extra_slots_and_back()
    {
        var results = GameSession.Run(() =>
        {
            GameSession.Start();
            // After Start this station has 9 slots, so six UIs give two pages: slots 0 to 5, then
            // 6, 7 and 8 with three UIs hidden.
            var inspector = GameUi.Inspector(Program.NewStation(1, true));
            inspector._OnUpdate();
            GameSession.Results["first page"] = Shown(inspector) + " " + Label(inspector);
            Press(inspector, KeyCode.PageDown);
            GameSession.Results["turned"] = Shown(inspector);
            // A later plain update must keep page 2, and the label then reads 2/2.
            inspector._OnUpdate();
            GameSession.Results["refreshed"] = Shown(inspector) + " " + Label(inspector);
            Press(inspector, KeyCode.PageUp);
            GameSession.Results["back"] = Shown(inspector);
        });

        Assert.Equal("0 1 2 3 4 5 1/2", results["first page"]);
        Assert.Equal("6 7 8 - - -", results["turned"]);
        Assert.Equal("6 7 8 - - - 2/2", results["refreshed"]);
        Assert.Equal("0 1 2 3 4 5", results["back"]);
    }

    [Fact]
    public void The_wheel_turns_one_page_a_tick_over_the_storage_with_the_button_up_after_a_cool_down()
    {
        var results = GameSession.Run(() =>
        {
            GameSession.Start();
            var station = Program.NewStation(1, true);
            // 14 slots make three pages, starting at slots 0, 6 and 12. The last page shows only
            // 12 and 13.
            station.storage = new StationStore[14];
            var inspector = GameUi.Inspector(station);
            Input.mousePosition = OverStorage;
            var first = Wheel(inspector, -1f);
            // Ten frames move Time.unscaledTime on by 10/60 s. The expected results need this to
            // outlast the cool-down: second turns the page again, while coolingDown, read with no
            // frame stepped, does not.
            StepFrames(10);
            inspector._OnUpdate(); // the same tick still held
            var held = inspector.GetComponentInChildren<UIControlPanelStationStorage>(true).index;
            var second = Wheel(inspector, -1f);
            GameSession.Results["last page"] = Shown(inspector);
            var coolingDown = Wheel(inspector, 1f);
            StepFrames(10);
            // With button 0 held, the wheel turns nothing (12 stays 12). It also turns nothing
            // with the pointer off the storage.
            Input.mouseButtonsHeld.Add(0);
            var buttonDown = Wheel(inspector, 1f);
            Input.mouseButtonsHeld.Clear();
            Input.mousePosition = Elsewhere;
            var offStorage = Wheel(inspector, 1f);
            Input.mousePosition = OverStorage;
            GameSession.Results["first slots"] = new[] { first, held, second, coolingDown, buttonDown, offStorage, Wheel(inspector, 1f) };
        });

        Assert.Equal(new[] { 6, 6, 12, 12, 12, 12, 6 }, results["first slots"]);
        Assert.Equal("12 13 - - - -", results["last page"]);
    }

    [Fact]
    public void Paging_follows_the_slot_count_collectors_ids_and_a_changed_station_id()
    {
        var results = GameSession.Run(() =>
        {
            GameSession.Start();
            var station = Program.NewStation(1, true);
            var inspector = GameUi.Inspector(station);
            inspector._OnUpdate();
            Press(inspector, KeyCode.PageDown);
            // Changing the shown station's id sends the list back to page 1 of 2.
            station.id = 7;
            inspector._OnUpdate();
            GameSession.Results["id changed"] = Label(inspector);
            // Six slots fit on one page, so the label is hidden.
            inspector.station = new StationComponent { id = 2, storage = new StationStore[6] };
            inspector._OnUpdate();
            GameSession.Results["six slots"] = Label(inspector);
            // A collector pages by its nine collection ids even though it has only two storage
            // slots. A vein collector with nine slots and no collection ids is expected to stay
            // unpaged.
            inspector.station = new StationComponent { id = 3, isCollector = true, storage = new StationStore[2], collectionIds = new int[9] };
            inspector._OnUpdate();
            GameSession.Results["collector"] = Label(inspector);
            inspector.station = new StationComponent { id = 4, isVeinCollector = true, storage = new StationStore[9] };
            inspector._OnUpdate();
            GameSession.Results["no collection ids"] = Label(inspector);
        });

        Assert.Equal("1/2", results["id changed"]);
        Assert.Equal("hidden", results["six slots"]);
        Assert.Equal("1/2", results["collector"]);
        Assert.Equal("hidden", results["no collection ids"]);
    }

    [Fact]
    public void Camera_zoom_reads_0_over_the_paged_storage()
    {
        var results = GameSession.Run(() =>
        {
            GameSession.Start();
            GameUi.Inspector(Program.NewStation(1, true))._OnUpdate();
            Input.mousePosition = OverStorage;
            Input.mouseScrollDelta = new Vector2(0f, 1f);
            var zoomIn = VFInput._cameraZoomIn;
            Input.mouseScrollDelta = new Vector2(0f, -1f);
            GameSession.Results["zoom"] = new[] { zoomIn, VFInput._cameraZoomOut };
        });

        Assert.Equal(new[] { 0f, 0f }, results["zoom"]);
    }

    [Fact]
    public void Camera_zoom_keeps_the_games_value_off_the_storage_unpaged_or_hidden()
    {
        var results = GameSession.Run(() =>
        {
            GameSession.Start();
            var inspector = GameUi.Inspector(Program.NewStation(1, true));
            inspector._OnUpdate();
            Input.mouseScrollDelta = new Vector2(0f, 1f);
            Input.mousePosition = Elsewhere;
            var offStorage = VFInput._cameraZoomIn;
            Input.mousePosition = OverStorage;
            // A hidden inspector gives back the game's value even with the pointer over the
            // storage.
            inspector.gameObject.SetActive(false);
            var hidden = VFInput._cameraZoomIn;
            inspector.gameObject.SetActive(true);
            // A 6-slot station, made current through a zero-wheel update, has one page, so zoom is
            // left alone there too.
            inspector.station = new StationComponent { id = 2, storage = new StationStore[6] };
            Input.mouseScrollDelta = new Vector2(0f, 0f);
            inspector._OnUpdate();
            Input.mouseScrollDelta = new Vector2(0f, 1f);
            GameSession.Results["zoom"] = new[] { offStorage, hidden, VFInput._cameraZoomIn };
        });

        Assert.Equal(new[] { 1f, 1f, 1f }, results["zoom"]);
    }
}
