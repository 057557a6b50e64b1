/*
 * Holds the plugin entry point, the conflict gate and the control-panel storage paging. Awake only
 * records the instance and logger, starts a conflict scan one frame later, and patches
 * MainMenuBootstrap. ApplyPatchesAndConfig applies the gameplay patches and the ExpansionMode
 * setting later, once the menu is ready and no conflict was found. ControlPanelStoragePaging lets
 * the panel's fixed row of storage UIs show stations with more slots, one page at a time, turned
 * by PageUp/PageDown or the wheel. ControlPanelPageIndicator draws the page label, and
 * ControlPanelWheelZoomGuard blocks camera zoom while the wheel is over that area.
 */
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BigTower;

[BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
[BepInDependency(LogisticsStationSlotsConflict.LogisticsStationSlotsGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class BigTower : BaseUnityPlugin
{
    public const string PLUGIN_GUID = "com.jalnomex.dsp.bigtower";
    public const string PLUGIN_NAME = "More station slots (max 8/9, safe 6), kept after uninstall. | 运输塔扩容（max 8/9，safe 6），卸载mod后依旧保留6格";
    public const string PLUGIN_VERSION = "1.2.3";

    internal static BepInEx.Logging.ManualLogSource Log;
    internal static BigTower Instance { get; private set; }

    /// <summary>
    /// One static instance serves every patch group, so the UnpatchSelf call in OnDestroy removes
    /// all patches made under this GUID.
    /// </summary>
    private static readonly Harmony harmony = new Harmony(PLUGIN_GUID);

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        Log.LogInfo(PLUGIN_NAME + " v" + PLUGIN_VERSION + " 等待主菜单就绪后再启用（若与 LogisticsStationSlots 共存将弹窗并停用）");

        MainMenuBootstrap.Init(this);
        ConflictStartup.BeginScan(this);
        harmony.PatchAll(typeof(MainMenuBootstrap));
    }

    internal void ApplyPatchesAndConfig()
    {
        // Last check before anything is patched; on a conflict the config entry is never bound and
        // no gameplay patch is applied.
        if (LogisticsStationSlotsConflict.IsPresent())
        {
            Log.LogError(LogisticsStationSlotsConflict.GetErrorMessage());
            return;
        }

        var modeConfig = Config.Bind(
            "General",
            "ExpansionMode",
            "max",
            new ConfigDescription(
                "max: planetary stations 8 slots, interstellar 9. " +
                "safe: all stations 6 slots (best vanilla compatibility after uninstall).\n" +
                "max：行星内运输塔 8 格、星际 9 格。safe：全部 6 格（卸载后原版兼容性最好）。",
                new AcceptableValueList<string>("max", "safe")));

        // Only "safe", in any letter case, turns safe mode on; any other stored value leaves
        // UseSafeMode false.
        StationExpandPatch.UseSafeMode = modeConfig.Value.Equals("safe", System.StringComparison.OrdinalIgnoreCase);

        harmony.PatchAll(typeof(StationExpandPatch));
        harmony.PatchAll(typeof(StationWindowPatch));
        harmony.PatchAll(typeof(StationLogicPatch));
        harmony.PatchAll(typeof(ControlPanelStoragePaging));
        harmony.PatchAll(typeof(ControlPanelWheelZoomGuard));

        Log.LogInfo(PLUGIN_NAME + " v" + PLUGIN_VERSION + " 已加载 (ExpansionMode=" + modeConfig.Value + ")");
    }

    private void OnDestroy()
    {
        harmony.UnpatchSelf();
    }
}

internal static class ConflictStartup
{
    /// <summary>
    /// Once true it never returns to false, so the gameplay features stay off for the rest of the
    /// run.
    /// </summary>
    internal static bool Blocked { get; private set; }
    internal static bool ScanComplete { get; private set; }

    internal static void BeginScan(BaseUnityPlugin host)
    {
        host.StartCoroutine(ScanAfterChainloader());
    }

    private static IEnumerator ScanAfterChainloader()
    {
        // Yielding one frame lets plugins that load after this one reach the chainloader table
        // before IsPresent reads it.
        yield return null;
        ScanComplete = true;
        Blocked = LogisticsStationSlotsConflict.IsPresent();
        if (Blocked)
        {
            BigTower.Log?.LogError(LogisticsStationSlotsConflict.GetErrorMessage());
        }
    }

    internal static void OnMainMenuReady()
    {
        // If the menu arrives before the delayed scan has run, the scan is done here instead.
        if (!ScanComplete)
        {
            Blocked = LogisticsStationSlotsConflict.IsPresent();
            ScanComplete = true;
        }

        // The conflict is checked again even after a clean scan, so a plugin that appeared late
        // still blocks the features.
        if (Blocked || LogisticsStationSlotsConflict.IsPresent())
        {
            Blocked = true;
            LogisticsStationSlotsConflict.ShowConflictDialog();
            return;
        }

        BigTowerPlugin.EnableFeatures();
    }
}

[HarmonyPatch]
public static class ControlPanelStoragePaging
{
    /// <summary>
    /// Used only until the first inspector update replaces pageSize with the actual number of
    /// storage UIs.
    /// </summary>
    private const int DefaultPageSize = 6;
    // Minimum delay between two wheel page turns.
    private const float PageCooldown = 0.05f;

    private sealed class PageState
    {
        /// <summary>
        /// Zero-based page shown for this station.
        /// </summary>
        public int Page;
        public Canvas Canvas;
        /// <summary>
        /// Last nonzero wheel delta seen, so a delta that repeats over consecutive frames turns
        /// only one page.
        /// </summary>
        public float LastScroll;
        /// <summary>
        /// -1 matches no station id, so a new state always starts on page 0.
        /// </summary>
        public int LastStationId = -1;
    }

    /// <summary>
    /// Shared by every station, because all of them use the same inspector's row of UIs.
    /// </summary>
    private static int pageSize = DefaultPageSize;
    private static float nextPageTime;
    private static UnityEngine.UI.Text pageLabel;
    /// <summary>
    /// Cached from the last update that needed paging, so the zoom guard can test the cursor
    /// outside the inspector's own update.
    /// </summary>
    private static UIControlPanelStationInspector lastInspector;
    private static UIControlPanelStationStorage[] lastUis;
    /// <summary>
    /// Keyed weakly by station, so a station's page state goes away with the station and is never
    /// kept alive by this table.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<StationComponent, PageState> states =
        new System.Runtime.CompilerServices.ConditionalWeakTable<StationComponent, PageState>();
    private static readonly AccessTools.FieldRef<UIControlPanelStationInspector, UIControlPanelStationStorage[]>
        storageUIsRef = AccessTools.FieldRefAccess<UIControlPanelStationInspector, UIControlPanelStationStorage[]>("storageUIs");

    internal static bool CursorOverPagingArea()
    {
        if (lastInspector == null || lastUis == null || lastUis.Length == 0) return false;
        if (lastInspector.gameObject == null || !lastInspector.gameObject.activeInHierarchy) return false;
        var station = lastInspector.station;
        if (!StorageShowingStation(station, lastUis)) return false;
        return MouseOverStorage(lastInspector, StateOf(station), lastUis);
    }

    private static int ValidCount(StationComponent station)
    {
        // Collectors page over collectionIds instead of storage; a null array counts as zero
        // slots.
        if (station.isCollector || station.isVeinCollector) return station.collectionIds?.Length ?? 0;
        return station.storage?.Length ?? 0;
    }

    private static PageState StateOf(StationComponent station)
    {
        if (!states.TryGetValue(station, out var state))
        {
            state = new PageState();
            states.Add(station, state);
        }
        return state;
    }

    private static int ClampPage(PageState state, int valid)
    {
        // Highest reachable page, e.g. with a page size of 6, 9 slots give (9-1)/6 = 1 and 13
        // slots give 2.
        var maxPage = valid > pageSize ? (valid - 1) / pageSize : 0;
        if (state.Page > maxPage) state.Page = maxPage;
        if (state.Page < 0) state.Page = 0;
        return state.Page;
    }

    // SetData binds storage[_index] to a UI whose index runs from 0 to the
    // page size. On later pages the index is shifted to the page's slots.
    [HarmonyPatch(typeof(UIControlPanelStationStorage), nameof(UIControlPanelStationStorage.SetData))]
    [HarmonyPrefix]
    public static void SetData_Prefix(StationComponent _station, ref int _index)
    {
        // Worked case: page 1, page size 6, 9 slots. Index 2 becomes 8; index 3 would be 9, which
        // is not below 9, so it stays unchanged and Rebind hides that UI.
        if (_station == null) return;
        var valid = ValidCount(_station);
        if (valid <= pageSize) return;
        var p = ClampPage(StateOf(_station), valid);
        if (p <= 0) return;
        var target = p * pageSize + _index;
        if (target < valid) _index = target;
    }

    // Runs after the game's _OnUpdate, so the page choice survives the
    // game's own refresh of the storage UIs.
    [HarmonyPatch(typeof(UIControlPanelStationInspector), "_OnUpdate")]
    [HarmonyPostfix]
    public static void OnUpdate_Postfix(UIControlPanelStationInspector __instance)
    {
        // Reads the inspector's private storageUIs array through a cached field reference.
        var uis = storageUIsRef(__instance);
        var station = __instance.station;
        if (station == null || uis == null || uis.Length == 0) return;
        pageSize = uis.Length;

        var valid = ValidCount(station);
        // Everything fits on one page: clearing the cache turns the zoom guard off, and a maxPage
        // of 0 hides the label.
        if (valid <= pageSize)
        {
            lastInspector = null;
            lastUis = null;
            ControlPanelPageIndicator.Update(pageLabel, 0, 0);
            return;
        }

        lastInspector = __instance;
        lastUis = uis;
        var state = StateOf(station);
        if (state.LastStationId != station.id)
        {
            state.LastStationId = station.id;
            state.Page = 0;
        }

        EnsurePageLabel(__instance, uis);
        // Shows page+1 of maxPage+1, e.g. "1/2" for 9 slots and a page size of 6.
        ControlPanelPageIndicator.Update(pageLabel, state.Page, (valid - 1) / pageSize);

        var direction = 0;
        // Page keys work even if the cursor is off the window.
        if (Input.GetKeyDown(KeyCode.PageDown)) direction = 1;
        else if (Input.GetKeyDown(KeyCode.PageUp)) direction = -1;
        else
        {
            var scroll = Input.mouseScrollDelta.y;
            if (scroll == 0f)
            {
                // A still wheel clears LastScroll, so the next scroll counts even if it has the
                // same delta as before.
                state.LastScroll = 0f;
                return;
            }
            if (scroll == state.LastScroll) return;
            state.LastScroll = scroll;
            // Ignore wheel events that are part of a left-button drag.
            if (Input.GetMouseButton(0) || Time.unscaledTime < nextPageTime) return;
            // Paging belongs to the station window; the cursor must be over it.
            if (!StorageShowingStation(station, uis) || !MouseOverStorage(__instance, state, uis)) return;
            direction = scroll > 0 ? -1 : 1; // wheel up: previous page
            // Even a wheel event that does not change the page waits 0.05 s before the next wheel
            // page turn.
            nextPageTime = Time.unscaledTime + PageCooldown;
        }
        if (direction == 0) return;

        // The stored page is clamped first, in case the station's slot count has dropped since it
        // was set.
        var oldPage = ClampPage(state, valid);
        state.Page = oldPage + direction;
        state.Page = ClampPage(state, valid);
        // At the first or last page nothing is rebound and the longer cooldown is not applied.
        if (state.Page == oldPage) return;
        // After a real page turn the wheel waits 0.15 s (three cooldowns) before it can turn
        // another page.
        nextPageTime = Time.unscaledTime + (PageCooldown * 3f);
        Rebind(__instance, station, uis);
    }

    private static void EnsurePageLabel(UIControlPanelStationInspector inspector, UIControlPanelStationStorage[] uis)
    {
        // Only one label is ever made, parented to the first inspector that needs paging.
        if (pageLabel != null || inspector == null || uis == null || uis.Length == 0 || uis[0] == null) return;
        var target = inspector.transform as RectTransform;
        var source = uis[0].GetComponentInChildren<UnityEngine.UI.Text>(true);
        if (target == null || source == null) return;

        // Anchored at the inspector's top centre and placed 22 units below that edge.
        pageLabel = ControlPanelPageIndicator.Create(
            "bigtower-cpanel-page-label", target, source, new Vector2(0f, -22f),
            TextAnchor.UpperCenter, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f));
    }

    private static bool StorageShowingStation(StationComponent station, UIControlPanelStationStorage[] uis)
    {
        for (int i = 0; i < uis.Length; i++)
        {
            var ui = uis[i];
            if (ui != null && ui.station == station) return true;
        }
        return false;
    }

    private static bool MouseOverStorage(UIControlPanelStationInspector inspector, PageState state, UIControlPanelStationStorage[] uis)
    {
        // Overlay canvases need a null camera for RectangleContainsScreenPoint; other render modes
        // use the canvas's world camera.
        var cam = CameraFor(inspector, state);
        Vector2 screenPoint = Input.mousePosition;
        for (int i = 0; i < uis.Length; i++)
        {
            var ui = uis[i];
            if (ui == null || !ui.gameObject.activeInHierarchy) continue;
            var rect = ui.transform as RectTransform;
            if (rect != null &&
                RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint, cam))
                return true;
        }
        return false;
    }

    private static Camera CameraFor(Component c, PageState state)
    {
        // The canvas lookup runs once per station state and is then reused.
        if (state.Canvas == null) state.Canvas = c.GetComponentInParent<Canvas>();
        var canvas = state.Canvas;
        return canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null : canvas.worldCamera;
    }

    // Refresh the icons and counts through UIControlPanelStationStorage's
    // own SetData, hiding UIs that have no slot on the current page.
    private static void Rebind(
        UIControlPanelStationInspector inspector,
        StationComponent station,
        UIControlPanelStationStorage[] uis)
    {
        var factory = inspector.factory;
        if (factory == null) return;
        var valid = ValidCount(station);
        // First slot of the current page, e.g. page 2 with a page size of 6 starts at slot 12.
        var baseIndex = StateOf(station).Page * pageSize;
        try
        {
            for (int i = 0; i < uis.Length; i++)
            {
                var ui = uis[i];
                if (ui == null) continue;
                var target = baseIndex + i;
                if (target < valid)
                {
                    if (!ui.gameObject.activeSelf) ui.gameObject.SetActive(true);
                    // Passes the raw UI index; SetData_Prefix adds the page offset, so the slot
                    // bound is baseIndex + i.
                    ui.SetData(factory, station, i);
                }
                else if (ui.gameObject.activeSelf)
                {
                    ui.gameObject.SetActive(false);
                }
            }
        }
        catch (System.Exception ex)
        {
            BigTower.Log?.LogWarning("总控面板储物栏翻页刷新失败: " + ex.Message);
        }
    }
}


/// <summary>
/// Small page-number label shown over the control-panel storage area.
/// </summary>
internal static class ControlPanelPageIndicator
{
    /// <summary>
    /// Label names already warned about, so a missing font is logged once per name.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> logged = new System.Collections.Generic.HashSet<string>();

    internal static UnityEngine.UI.Text Create(
        string name,
        RectTransform anchor,
        UnityEngine.UI.Text fontSource,
        Vector2 offset,
        TextAnchor alignment,
        Vector2 anchorRef,
        Vector2 pivot)
    {
        if (anchor == null) return null;
        var font = ResolveFont(fontSource, anchor);
        var go = new GameObject(
            name,
            typeof(RectTransform),
            typeof(UnityEngine.UI.Text));

        go.transform.SetParent(anchor, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = anchorRef;
        rt.anchorMax = anchorRef;
        rt.pivot = pivot;
        rt.anchoredPosition = offset;
        // Fixed 90 by 30 box, wide enough for labels such as "2/3".
        rt.sizeDelta = new Vector2(90f, 30f);
        rt.SetAsLastSibling();

        var t = go.GetComponent<UnityEngine.UI.Text>();
        t.font = font;
        // Copies the size of the source text, or uses 14 when there is no source or its size is
        // not positive.
        t.fontSize = fontSource != null && fontSource.fontSize > 0 ? fontSource.fontSize : 14;
        t.fontStyle = fontSource != null ? fontSource.fontStyle : FontStyle.Normal;
        t.alignment = alignment;
        t.color = new Color(0.75f, 0.88f, 1f, 0.95f);
        // The label never takes raycasts, so clicks and wheel events pass through to the storage
        // UIs below.
        t.raycastTarget = false;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        t.text = string.Empty;
        if (logged.Add(name) && font == null) BigTower.Log?.LogWarning("总控面板页码：找不到可用字体");
        return t;
    }

    internal static void Update(UnityEngine.UI.Text label, int page, int maxPage)
    {
        if (label == null) return;
        // A single page (maxPage 0) hides the label; e.g. page 1 with maxPage 2 shows "2/3".
        var visible = maxPage > 0;
        if (label.gameObject.activeSelf != visible)
            label.gameObject.SetActive(visible);
        if (!visible) return;

        var text = (page + 1).ToString() + "/" + (maxPage + 1).ToString();
        // Assigns only on change, so an unchanged label is not rebuilt every frame.
        if (label.text != text) label.text = text;
    }

    private static UnityEngine.Font ResolveFont(UnityEngine.UI.Text source, RectTransform anchor)
    {
        if (source != null && source.font != null) return source.font;
        Transform t = anchor;
        // Climbs up to eight levels from the anchor, searching each subtree (inactive objects
        // included) for the first text that has a font.
        for (int depth = 0; depth < 8 && t != null; depth++, t = t.parent)
        {
            var texts = t.GetComponentsInChildren<UnityEngine.UI.Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (texts[i] != null && texts[i].font != null) return texts[i].font;
            }
        }
        return null;
    }
}

/// <summary>
/// Suppresses camera zoom while the mouse wheel is over the control-panel
/// storage area, where the wheel turns pages instead.
/// </summary>
[HarmonyPatch]
public static class ControlPanelWheelZoomGuard
{
    private static bool SuppressZoom()
    {
        // Any exception from the paging check lets the zoom through instead of breaking camera
        // input.
        try { return ControlPanelStoragePaging.CursorOverPagingArea(); }
        catch { return false; }
    }

    [HarmonyPatch(typeof(VFInput), "get__cameraZoomIn")]
    [HarmonyPrefix]
    public static bool ZoomIn_Prefix(ref float __result)
    {
        if (!SuppressZoom()) return true;
        // Skipping the original getter and returning 0 makes the camera see no zoom-in input while
        // paging owns the wheel.
        __result = 0f;
        return false;
    }

    [HarmonyPatch(typeof(VFInput), "get__cameraZoomOut")]
    [HarmonyPrefix]
    public static bool ZoomOut_Prefix(ref float __result)
    {
        if (!SuppressZoom()) return true;
        // Same suppression for zoom-out, so wheel movement in either direction is kept from the
        // camera.
        __result = 0f;
        return false;
    }
}
