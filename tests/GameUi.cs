/*
 * Builds the small window trees the tests need from the stub objects. Every node is a
 * RectTransform 200 wide under a fresh canvas and is placed only by anchoredPosition, which is all
 * the stub's hit test reads. Inspector and StationWindow return components that the tests then
 * drive directly.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>The game's windows, laid out as the host's part of a session.</summary>
internal static class GameUi
{
    private static RectTransform Child(Transform parent, string name, float y, float height, params System.Type[] components)
    {
        // Pivot stays at its default of (0.5, 0.5), so a node of height h at y covers y - h/2 to y
        // + h/2. With height 50 at -50 i, UI i spans -50 i - 25 to -50 i + 25, touching its
        // neighbours without overlapping them.
        var rect = (RectTransform)new GameObject(name, components).transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = new Vector2(0f, y);
        rect.sizeDelta = new Vector2(200f, height);
        return rect;
    }

    private static Transform NewCanvas() =>
        Child(null, "canvas", 0f, 1080f, typeof(RectTransform), typeof(Canvas));

    /// <summary>An active station window on a canvas 1080 high, its row prefab under a "storage" parent.</summary>
    internal static UIStationWindow StationWindow(float height, params StationComponent[] stations)
    {
        var windowTrans = Child(NewCanvas(), "station window", 0f, height, typeof(RectTransform));
        var window = windowTrans.gameObject.AddComponent<UIStationWindow>();
        window.windowTrans = windowTrans;
        var rows = Child(windowTrans, "storage", 0f, 0f, typeof(RectTransform));
        window.storageUIPrefab = Child(rows, "row", 0f, 76f, typeof(RectTransform)).gameObject.AddComponent<UIStationStorage>();
        window.transport = new PlanetTransport { stationPool = new StationComponent[10] };
        // stationPool has 10 entries indexed by station id, so the ids passed in must be 0 to 9.
        foreach (var station in stations) window.transport.stationPool[station.id] = station;
        window.active = true;
        return window;
    }

    /// <summary>A station inspector with six storage UIs 50 high, UI i centred at (0, -50 i).</summary>
    internal static UIControlPanelStationInspector Inspector(StationComponent station)
    {
        var inspectorTrans = Child(NewCanvas(), "inspector", 0f, 400f, typeof(RectTransform));
        for (int i = 0; i < 6; i++)
        {
            var ui = Child(inspectorTrans, "storage " + i, -50f * i, 50f, typeof(RectTransform), typeof(UIControlPanelStationStorage));
            Child(ui, "count", 0f, 20f, typeof(RectTransform), typeof(Text)).gameObject.GetComponent<Text>().font = new Font();
        }
        var inspector = inspectorTrans.gameObject.AddComponent<UIControlPanelStationInspector>();
        inspector._Create();
        inspector.station = station;
        inspector.factory = new PlanetFactory();
        return inspector;
    }

    /// <summary>
    /// storageUIs is private, so it is read through a Harmony field reference.
    /// </summary>
    internal static UIStationStorage[] Rows(UIStationWindow window) =>
        HarmonyLib.AccessTools.FieldRefAccess<UIStationWindow, UIStationStorage[]>("storageUIs")(window);
}
