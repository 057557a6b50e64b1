/*
 * Checks what setting a station window's stationId does. It acts only on an active window whose
 * transport holds a station with that id: the station widens, the window gets one storage row per
 * slot, and it is scaled to fit. Any mismatch leaves both the window and the station unchanged.
 * Rows are reused across stations and are set up only when the window itself went through _Init.
 */
using System.Linq;
using Xunit;

public class StationWindowTests
{
    [Fact]
    public void A_window_showing_a_wider_station_gets_its_rows_and_fits_the_canvas()
    {
        var results = GameSession.Run(() =>
        {
            GameSession.Start();
            var station = new StationComponent { id = 1, storage = new StationStore[4] };
            var window = GameUi.StationWindow(1200f, station);
            // _Init runs before the id change, so each new row is created with this data.
            window._Init("window data");
            window.stationId = 1;
            GameSession.Results["slots"] = station.storage.Length;
            GameSession.Results["rows"] = GameUi.Rows(window).Select(row =>
            {
                var position = ((UnityEngine.RectTransform)row.transform).anchoredPosition;
                // Each row reports its position, whether it sits beside the storage prefab, its
                // window link, its created flag and its data.
                return position.x + " " + position.y + " " + (row.transform.parent == window.storageUIPrefab.transform.parent)
                    + " " + (row.stationWindow == window) + " " + row.created + " " + row.data;
            }).ToArray();
            GameSession.Results["scale"] = window.windowTrans.localScale.y;
        });

        Assert.Equal(8, results["slots"]);
        // Rows stack downward 76 units apart from y -90: row 0 at -90, row 1 at -166, row 7 at
        // -622.
        Assert.Equal(Enumerable.Range(0, 8).Select(i => "40 " + (-90 - 76 * i) + " True True True window data"), (string[])results["rows"]);
        // With 1200 passed to StationWindow, the window shrinks to 1000 / 1200, about 0.833.
        Assert.Equal(1000f / 1200f, (float)results["scale"], 5);
    }

    [Fact]
    public void A_window_without_a_matching_active_station_changes_nothing()
    {
        var results = GameSession.Run(() =>
        {
            GameSession.Start();
            var station = new StationComponent { id = 1, storage = new StationStore[4] };
            var elsewhere = new StationComponent { id = 4, storage = new StationStore[4] };
            var windows = Enumerable.Range(0, 5).Select(i => GameUi.StationWindow(500f, station)).ToArray();
            // Each window fails one condition: inactive, no transport, id -1, an id absent from
            // the pool, or pool entry 3 holding a station whose id is 4.
            windows[0].active = false;
            windows[0].stationId = 1;
            windows[1].transport = null;
            windows[1].stationId = 1;
            windows[2].stationId = -1;
            windows[3].stationId = 2;
            windows[4].transport.stationPool[3] = elsewhere;
            windows[4].stationId = 3;
            GameSession.Results["rows"] = windows.Select(window => GameUi.Rows(window).Length).ToArray();
            GameSession.Results["slots"] = new[] { station.storage.Length, elsewhere.storage.Length };
        });

        Assert.Equal(new[] { 0, 0, 0, 0, 0 }, results["rows"]);
        Assert.Equal(new[] { 4, 4 }, results["slots"]);
    }

    [Fact]
    public void Rows_are_kept_and_left_uninitialised_in_a_window_not_inited()
    {
        var results = GameSession.Run(() =>
        {
            GameSession.Start();
            var window = GameUi.StationWindow(500f, Program.NewStation(1, false), Program.NewStation(2, true), Program.NewStation(3, false));
            window.stationId = 1;
            var first = GameUi.Rows(window)[0];
            // Station 2's nine slots add a row, and moving on to an eight-slot station keeps all
            // nine.
            window.stationId = 2;
            window.stationId = 3;
            var rows = GameUi.Rows(window);
            GameSession.Results["rows"] = rows.Length;
            GameSession.Results["first kept"] = rows[0] == first;
            GameSession.Results["inited"] = rows.Any(row => row.inited);
        });

        Assert.Equal(9, results["rows"]);
        Assert.True((bool)results["first kept"]);
        // No _Init ran, so no row is inited.
        Assert.False((bool)results["inited"]);
    }

    [Fact]
    public void A_window_that_fits_keeps_scale_1_and_RefreshTrans_fits_it_again()
    {
        var results = GameSession.Run(() =>
        {
            GameSession.Start();
            var window = GameUi.StationWindow(1000f, Program.NewStation(1, true));
            window.stationId = 1;
            GameSession.Results["fits"] = window.windowTrans.localScale.y;
            // Growing the window to 1250 high and calling RefreshTrans rescales it to 1000 / 1250
            // = 0.8.
            window.windowTrans.sizeDelta = new UnityEngine.Vector2(600f, 1250f);
            window.RefreshTrans();
            GameSession.Results["taller"] = window.windowTrans.localScale.y;
        });

        // At 1000 the window fits and keeps scale 1.
        Assert.Equal(1f, results["fits"]);
        Assert.Equal(0.8f, (float)results["taller"], 5);
    }
}
