/*
 * Enables more transport-station storage slots once the game reaches its main menu, and refuses to
 * run when the LogisticsStationSlots plugin is also loaded. At Awake only the main-menu bootstrap
 * patches are applied, and a one-frame-delayed conflict scan is started. When preloading has
 * finished, MainMenuBootstrap calls ConflictStartup.OnMainMenuReady. That either shows a conflict
 * dialog or goes through BigTowerPlugin.EnableFeatures to ApplyPatchesAndConfig, which reads the
 * config and installs the slot, window, logic and control-panel patches. The control-panel part
 * pages the inspector's fixed storage grid when a station has more slots than widgets, and blocks
 * camera zoom while the wheel is used over that grid.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using YummiHarness;

namespace BigTower
{
    /// <summary>
    /// The soft dependency on LogisticsStationSlots makes BepInEx load that plugin first when it is
    /// installed, so the conflict checks below can find it in Chainloader.PluginInfos.
    /// </summary>
    [BepInPlugin("com.yummi.dsp.bigtower", "More station slots (max 8/9, safe 6), kept after uninstall. | 运输塔扩容（max 8/9，safe 6），卸载mod后依旧保留6格", "1.3.0")]
    [BepInDependency("com.yummi.dsp.yummiharness", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("local.logisticsstationslots", BepInDependency.DependencyFlags.SoftDependency)]
    public class BigTower : BaseUnityPlugin
    {
        public const string PLUGIN_GUID = "com.yummi.dsp.bigtower";
        public const string PLUGIN_NAME = "More station slots (max 8/9, safe 6), kept after uninstall. | 运输塔扩容（max 8/9，safe 6），卸载mod后依旧保留6格";
        public const string PLUGIN_VERSION = "1.3.0";

        /// <summary>
        /// One Harmony instance is shared by every patch group, so the single UnpatchSelf in
        /// OnDestroy removes the bootstrap patches and all feature patches together.
        /// </summary>
        private static readonly Harmony harmony = new Harmony(PLUGIN_GUID);
        private static readonly PatchOptions HarnessOptions = new PatchOptions
        {
            ModName = "BigTower"
        };

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static BigTower Instance { get; private set; }

        /// <summary>
        /// Only the bootstrap patches are installed here; every gameplay and UI patch waits for
        /// ApplyPatchesAndConfig, so a detected conflict leaves the game unpatched apart from the
        /// menu hooks.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = base.Logger;
            Log.LogInfo(PLUGIN_NAME + " v" + PLUGIN_VERSION + " 等待主菜单就绪后再启用（若与 LogisticsStationSlots 共存将弹窗并停用）");

            // The host must be stored before the bootstrap patches go live, because their
            // postfixes do nothing while it is null.
            MainMenuBootstrap.Init(this);
            ConflictStartup.BeginScan(this);
            Harness.RegisterConflict("BigTower", LogisticsStationSlotsConflict.LogisticsStationSlotsGuid, "LogisticsStationSlots");
            Harness.PatchAll(harmony, typeof(MainMenuBootstrap), HarnessOptions);
        }

        /// <summary>
        /// Reached only through BigTowerPlugin.EnableFeatures, which lets it run at most once. The
        /// conflict is checked again here so that a late-detected LogisticsStationSlots still
        /// prevents any feature patch from being applied.
        /// </summary>
        internal void ApplyPatchesAndConfig()
        {
            if (LogisticsStationSlotsConflict.IsPresent())
            {
                Log.LogError(LogisticsStationSlotsConflict.GetErrorMessage());
                return;
            }

            // Bound here rather than in Awake, so the config entry is only created when the
            // features actually start. AcceptableValueList limits the stored value to "max" or
            // "safe".
            ConfigEntry<string> expansionMode = base.Config.Bind<string>(
                "General",
                "ExpansionMode",
                "max",
                new ConfigDescription(
                    "max: planetary stations 8 slots, interstellar 9. safe: all stations 6 slots (best vanilla compatibility after uninstall).\nmax：行星内运输塔 8 格、星际 9 格。safe：全部 6 格（卸载后原版兼容性最好）。",
                    new AcceptableValueList<string>("max", "safe")));

            // Must be set before StationExpandPatch is patched, because its StationComponent.Init
            // postfix reads the flag for every station initialised from then on. Any value other
            // than "safe" (ignoring case) selects max mode.
            StationExpandPatch.UseSafeMode = expansionMode.Value.Equals("safe", StringComparison.OrdinalIgnoreCase);

            Harness.PatchAll(harmony, typeof(StationExpandPatch), HarnessOptions);
            Harness.PatchAll(harmony, typeof(StationWindowPatch), HarnessOptions);
            Harness.PatchAll(harmony, typeof(StationLogicPatch), HarnessOptions);
            Harness.PatchAll(harmony, typeof(ControlPanelStoragePaging), HarnessOptions);
            Harness.PatchAll(harmony, typeof(ControlPanelWheelZoomGuard), HarnessOptions);

            Log.LogInfo(PLUGIN_NAME + " v" + PLUGIN_VERSION + " 已加载 (ExpansionMode=" + expansionMode.Value + ")");
        }

        private void OnDestroy()
        {
            // Removes every patch made through this plugin's Harmony id, including the feature
            // patches if they were applied.
            harmony.UnpatchSelf();
        }
    }

    /// <summary>Defer startup checks until Chainloader has finished loading all plugins (incl. soft dependencies).</summary>
    internal static class ConflictStartup
    {
        /// <summary>
        /// True once a LogisticsStationSlots plugin has been found; after that, EnableFeatures
        /// refuses to start.
        /// </summary>
        internal static bool Blocked { get; private set; }

        /// <summary>
        /// Lets OnMainMenuReady tell whether the delayed scan has already run, so it can scan for
        /// itself if the coroutine has not yet completed.
        /// </summary>
        internal static bool ScanComplete { get; private set; }

        internal static void BeginScan(BaseUnityPlugin host)
        {
            host.StartCoroutine(ScanAfterChainloader());
        }

        /// <summary>
        /// Waits one frame after Awake so that Chainloader has finished filling PluginInfos, then
        /// records whether the conflicting plugin is present and logs the error once.
        /// </summary>
        private static System.Collections.IEnumerator ScanAfterChainloader()
        {
            // Let Chainloader.PluginInfos include LogisticsStationSlots (soft / late-loading path).
            yield return null;
            ScanComplete = true;
            Blocked = LogisticsStationSlotsConflict.IsPresent();
            if (Blocked)
            {
                BigTower.Log?.LogError(LogisticsStationSlotsConflict.GetErrorMessage());
            }
        }

        /// <summary>
        /// Called when the main menu is ready, possibly more than once. It settles the scan if
        /// needed, and checks presence again regardless, so a plugin found late still blocks the
        /// features.
        /// </summary>
        internal static void OnMainMenuReady()
        {
            if (!ScanComplete)
            {
                Blocked = LogisticsStationSlotsConflict.IsPresent();
                ScanComplete = true;
            }

            if (Blocked || LogisticsStationSlotsConflict.IsPresent())
            {
                // Blocked stays true from here on, so later calls keep refusing to enable the
                // features; the dialog itself only appears once because of ShowConflictDialog's
                // flag.
                Blocked = true;
                LogisticsStationSlotsConflict.ShowConflictDialog();
                return;
            }

            BigTowerPlugin.EnableFeatures();
        }
    }

    /// <summary>
    /// Paging for the control panel's fixed-size custom-storage grid: slots beyond the widget count
    /// are shown on further pages. Pages rebind data only via a virtual index offset into SetData,
    /// and are switched with PageUp / PageDown or the scroll wheel while the cursor is over the storage grid.
    /// </summary>
    [HarmonyPatch]
    public static class ControlPanelStoragePaging
    {
        /// <summary>
        /// Per-station paging data: the current page, the canvas cached for hit tests, the previous
        /// frame's wheel delta for debouncing, and the station id last seen. LastStationId starts
        /// at -1, so the first update for a new state resets the page to 0.
        /// </summary>
        private sealed class PageState
        {
            public int Page;
            public Canvas Canvas;
            public float LastScroll;
            public int LastStationId = -1;
        }

        private const int DefaultPageSize = 6;

        /// <summary>
        /// Widget count of the inspector's grid. OnUpdate_Postfix refreshes it every frame from
        /// storageUIs.Length, and SetData_Prefix and Rebind use it to convert page numbers into
        /// slot offsets.
        /// </summary>
        private static int pageSize = DefaultPageSize;
        /// <summary>
        /// Unscaled time before which wheel input cannot change the page again. It is shared by all
        /// stations and is set 0.05 s ahead after a wheel event and 0.15 s ahead after a page
        /// change.
        /// </summary>
        private static float nextPageTime;
        /// <summary>
        /// A single label shared by all inspectors; it is created once by EnsurePageLabel and stays
        /// parented to the inspector it was first created on.
        /// </summary>
        private static Text pageLabel;
        /// <summary>
        /// Remembers the inspector and widget array from the last update that needed paging; it is
        /// cleared when the current station fits on one page, which switches the zoom suppression
        /// off.
        /// </summary>
        private static UIControlPanelStationInspector lastInspector;
        private static UIControlPanelStationStorage[] lastUis;

        /// <summary>
        /// Keys page state by the station object without keeping the station alive; an entry
        /// disappears when the station is collected, so no manual cleanup is needed.
        /// </summary>
        private static readonly ConditionalWeakTable<StationComponent, PageState> states = new ConditionalWeakTable<StationComponent, PageState>();

        // Plain field, not cached: the game reassigns storageUIs (ValidateInspector/Layout) and the
        // cached array would then point at destroyed widgets.
        private static readonly AccessTools.FieldRef<UIControlPanelStationInspector, UIControlPanelStationStorage[]> storageUIsRef
            = AccessTools.FieldRefAccess<UIControlPanelStationInspector, UIControlPanelStationStorage[]>("storageUIs");

        /// <summary>Whether the last-hovered inspector's storage grid is still shown and the cursor is still over it
        /// (used by ControlPanelWheelZoomGuard to suppress camera zoom on that area).</summary>
        internal static bool CursorOverPagingArea()
        {
            if (lastInspector == null || lastUis == null || lastUis.Length == 0)
            {
                return false;
            }

            if (lastInspector.gameObject == null || !lastInspector.gameObject.activeInHierarchy)
            {
                return false;
            }

            StationComponent station = lastInspector.station;
            if (!StorageShowingStation(station, lastUis))
            {
                return false;
            }

            // Reuses the station's cached canvas from its PageState, which also creates that state
            // if the station had none.
            return MouseOverStorage(lastInspector, StateOf(station), lastUis);
        }

        // How many storage widgets the current station uses (collectors: collectionIds, otherwise storage).
        private static int ValidCount(StationComponent station)
        {
            // A null array counts as 0 slots, so such a station never pages.
            if (station.isCollector || station.isVeinCollector)
            {
                return station.collectionIds?.Length ?? 0;
            }

            return station.storage?.Length ?? 0;
        }

        /// <summary>
        /// Gets the state for a station or creates and stores a new one, so each station keeps its
        /// own page across frames.
        /// </summary>
        private static PageState StateOf(StationComponent station)
        {
            if (!states.TryGetValue(station, out PageState state))
            {
                state = new PageState();
                states.Add(station, state);
            }

            return state;
        }

        private static int ClampPage(PageState state, int valid)
        {
            // Example: with pageSize 6, 9 valid slots give maxPage (9-1)/6 = 1, 12 slots also give
            // 1, and 13 give 2; when there are 6 or fewer slots the only page is 0.
            int maxPage = valid > pageSize ? (valid - 1) / pageSize : 0;
            if (state.Page > maxPage)
            {
                state.Page = maxPage;
            }

            if (state.Page < 0)
            {
                state.Page = 0;
            }

            return state.Page;
        }

        /// <summary>
        /// Widget binding: page N's slot i is index N*pageSize+i (virtual index), applied only while
        /// that index is below the station's valid slot count.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(UIControlPanelStationStorage), nameof(UIControlPanelStationStorage.SetData))]
        public static void SetData_Prefix(StationComponent _station, ref int _index)
        {
            // Runs before every SetData call, whether it comes from the game's own refresh or from
            // Rebind, so a widget always binds to the slot on the station's current page.
            if (_station == null)
            {
                return;
            }

            int valid = ValidCount(_station);
            // When all slots fit on one page the game's own index is used unchanged.
            if (valid <= pageSize)
            {
                return;
            }

            int page = ClampPage(StateOf(_station), valid);
            if (page > 0)
            {
                // Example: page 1 with pageSize 6 turns widget index 2 into slot 8. If there are 9
                // valid slots, that index is used; widget index 3 would give 9, which is not below
                // 9, so the widget keeps index 3, and Rebind hides that widget.
                int index = page * pageSize + _index;
                if (index < valid)
                {
                    _index = index;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIControlPanelStationInspector), "_OnUpdate")]
        public static void OnUpdate_Postfix(UIControlPanelStationInspector __instance)
        {
            // The array is read again every frame through the field reference, since the game can
            // replace it.
            UIControlPanelStationStorage[] uis = storageUIsRef(__instance);
            StationComponent station = __instance.station;
            if (station == null || uis == null || uis.Length == 0)
            {
                return;
            }

            pageSize = uis.Length;
            int valid = ValidCount(station);

            // Single-page case: forgetting the inspector stops zoom suppression, and a maxPage of
            // 0 hides the label.
            if (valid <= pageSize)
            {
                lastInspector = null;
                lastUis = null;
                ControlPanelPageIndicator.Update(pageLabel, 0, 0);
                return;
            }

            lastInspector = __instance;
            lastUis = uis;

            PageState state = StateOf(station);
            // Page resets to 0 when this state is first used or when the station's id no longer
            // matches the one recorded.
            if (state.LastStationId != station.id)
            {
                state.LastStationId = station.id;
                state.Page = 0;
            }

            EnsurePageLabel(__instance, uis);
            // Example: 9 valid slots over 6 widgets on page 0 give maxPage 1, shown as "1/2".
            ControlPanelPageIndicator.Update(pageLabel, state.Page, (valid - 1) / pageSize);

            int delta = 0;
            // The PageDown and PageUp keys work whenever a paging station is inspected, without
            // the cursor-position check the wheel requires.
            if (Input.GetKeyDown(KeyCode.PageDown))
            {
                delta = 1;
            }
            else if (Input.GetKeyDown(KeyCode.PageUp))
            {
                delta = -1;
            }
            else
            {
                float scroll = Input.mouseScrollDelta.y;
                // A frame with no wheel motion clears the recorded delta, so the next wheel notch
                // is treated as new input.
                if (scroll == 0f)
                {
                    state.LastScroll = 0f;
                    return;
                }

                if (scroll == state.LastScroll)
                {
                    return; // Same wheel delta as the previous frame: already handled.
                }

                state.LastScroll = scroll;
                // Wheel paging is ignored while the left mouse button is held, during the
                // cool-down, when the widgets show a different station, or when the cursor is not
                // over a storage widget.
                if (Input.GetMouseButton(0) || Time.unscaledTime < nextPageTime || !StorageShowingStation(station, uis) || !MouseOverStorage(__instance, state, uis))
                {
                    return;
                }

                // Scrolling up (positive y) goes back a page and scrolling down goes forward.
                delta = scroll > 0f ? -1 : 1;
                nextPageTime = Time.unscaledTime + 0.05f;
            }

            if (delta == 0)
            {
                return;
            }

            // The page is clamped before and after the step, so a page made stale by a slot-count
            // change is corrected first, and stepping past either end leaves the page unchanged
            // with no rebind.
            int oldPage = ClampPage(state, valid);
            state.Page = oldPage + delta;
            state.Page = ClampPage(state, valid);
            if (state.Page != oldPage)
            {
                // After a page change the longer 0.15 s cool-down applies, which keeps one wheel
                // gesture from skipping several pages.
                nextPageTime = Time.unscaledTime + 0.15f;
                Rebind(__instance, station, uis);
            }
        }

        private static void EnsurePageLabel(UIControlPanelStationInspector inspector, UIControlPanelStationStorage[] uis)
        {
            // Created only once for the whole session; later calls return at once while the label
            // still exists.
            if (pageLabel != null || inspector == null || uis == null || uis.Length == 0 || uis[0] == null)
            {
                return;
            }

            RectTransform anchor = inspector.transform as RectTransform;
            Text fontSource = uis[0].GetComponentInChildren<Text>(true);
            if (anchor == null || fontSource == null)
            {
                return;
            }

            // The label is placed at the top centre of the inspector, 22 units down, and copies
            // its font from the first storage widget's text.
            pageLabel = ControlPanelPageIndicator.Create(
                "bigtower-cpanel-page-label",
                anchor,
                fontSource,
                new Vector2(0f, -22f),
                TextAnchor.UpperCenter,
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f));
        }

        /// <summary>
        /// True if any widget is currently bound to this station object, which guards against
        /// acting on a grid that is showing another station.
        /// </summary>
        private static bool StorageShowingStation(StationComponent station, UIControlPanelStationStorage[] uis)
        {
            for (int i = 0; i < uis.Length; i++)
            {
                if (uis[i] != null && ReferenceEquals(uis[i].station, station))
                {
                    return true;
                }
            }

            return false;
        }

        // Screen-point hit test against every active storage widget, so the wheel zoom can be suppressed anywhere on the grid.
        private static bool MouseOverStorage(UIControlPanelStationInspector inspector, PageState state, UIControlPanelStationStorage[] uis)
        {
            // The mouse is tested against each active widget's own rectangle, not a combined area,
            // so gaps between widgets do not count as over the grid.
            Camera camera = CameraFor(inspector, state);
            Vector2 mouse = Input.mousePosition;
            for (int i = 0; i < uis.Length; i++)
            {
                if (uis[i] == null || !uis[i].gameObject.activeInHierarchy)
                {
                    continue;
                }

                RectTransform rect = uis[i].transform as RectTransform;
                if (rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, mouse, camera))
                {
                    return true;
                }
            }

            return false;
        }

        private static Camera CameraFor(Component component, PageState state)
        {
            // The canvas is looked up once per station state and then reused; if none is found,
            // the lookup is repeated on later calls.
            if (state.Canvas == null)
            {
                state.Canvas = component.GetComponentInParent<Canvas>();
            }

            Canvas canvas = state.Canvas;
            // Screen-space-overlay canvases need a null camera for RectTransformUtility
            // screen-point tests; other modes use the canvas's world camera.
            if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                return null;
            }

            return canvas.worldCamera;
        }

        /// <summary>
        /// Re-binds the visible slots with SetData(factory, station, i) (the prefix adds the page offset)
        /// and hides widgets past the last valid slot.
        /// </summary>
        private static void Rebind(UIControlPanelStationInspector inspector, StationComponent station, UIControlPanelStationStorage[] uis)
        {
            // Without a factory no widget can be bound, so the visible page stays as it was.
            PlanetFactory factory = inspector.factory;
            if (factory == null)
            {
                return;
            }

            int valid = ValidCount(station);
            int start = StateOf(station).Page * pageSize;

            try
            {
                for (int i = 0; i < uis.Length; i++)
                {
                    UIControlPanelStationStorage ui = uis[i];
                    if (ui == null)
                    {
                        continue;
                    }

                    int index = start + i;
                    if (index < valid)
                    {
                        if (!ui.gameObject.activeSelf)
                        {
                            ui.gameObject.SetActive(true);
                        }

                        // Passes the widget's own index i; SetData_Prefix adds page*pageSize to
                        // it, so the offset is applied exactly once.
                        ui.SetData(factory, station, i);
                    }
                    else if (ui.gameObject.activeSelf)
                    {
                        // Widgets past the last valid slot on the final page are hidden; they
                        // become active again when a page with enough slots is shown.
                        ui.gameObject.SetActive(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while binding is logged as a warning instead of being thrown out of
                // the inspector's update.
                BigTower.Log?.LogWarning("总控面板储物栏翻页刷新失败: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Small "page/total" label for the paged storage grid; hidden when there is only one page.
    /// A missing font is reported once per label.
    /// </summary>
    internal static class ControlPanelPageIndicator
    {
        /// <summary>
        /// Label names already created, so the missing-font warning is logged at most once per
        /// name.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();

        internal static Text Create(string name, RectTransform anchor, Text fontSource, Vector2 offset, TextAnchor alignment, Vector2 anchorRef, Vector2 pivot)
        {
            if (anchor == null)
            {
                return null;
            }

            Font font = ResolveFont(fontSource, anchor);
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(anchor, false);

            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = anchorRef;
            rt.anchorMax = anchorRef;
            rt.pivot = pivot;
            rt.anchoredPosition = offset;
            // Fixed 90 by 30 box; SetAsLastSibling draws it above the inspector's other children.
            rt.sizeDelta = new Vector2(90f, 30f);
            rt.SetAsLastSibling();

            Text text = go.GetComponent<Text>();
            text.font = font;
            text.fontSize = fontSource != null && fontSource.fontSize > 0 ? fontSource.fontSize : 14;
            text.fontStyle = fontSource != null ? fontSource.fontStyle : FontStyle.Normal;
            text.alignment = alignment;
            text.color = new Color(0.75f, 0.88f, 1f, 0.95f);
            text.raycastTarget = false;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.text = string.Empty;

            // The name is recorded on its first creation whether or not a font was found, so only
            // that first creation for a name can produce the warning.
            if (logged.Add(name) && font == null)
            {
                BigTower.Log?.LogWarning("总控面板页码：找不到可用字体");
            }

            return text;
        }

        internal static void Update(Text label, int page, int maxPage)
        {
            if (label == null)
            {
                return;
            }

            // One page (maxPage 0) hides the label. Otherwise the page is shown 1-based, for
            // example page 1 of maxPage 2 as "2/3".
            bool visible = maxPage > 0;
            if (label.gameObject.activeSelf != visible)
            {
                label.gameObject.SetActive(visible);
            }

            if (visible)
            {
                string display = (page + 1) + "/" + (maxPage + 1);
                // Text is only assigned when it differs, so a frame with no change does not touch
                // the Text component.
                if (label.text != display)
                {
                    label.text = display;
                }
            }
        }

        private static Font ResolveFont(Text source, RectTransform anchor)
        {
            if (source != null && source.font != null)
            {
                return source.font;
            }

            // Fallback search: the anchor and up to seven of its ancestors are scanned, including
            // inactive children, and the first text with a font is used; the result is null when
            // none is found.
            Transform t = anchor;
            for (int up = 0; up < 8 && t != null; t = t.parent, up++)
            {
                Text[] texts = t.GetComponentsInChildren<Text>(true);
                for (int i = 0; i < texts.Length; i++)
                {
                    if (texts[i] != null && texts[i].font != null)
                    {
                        return texts[i].font;
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Scrolling the wheel over the custom-storage grid should page the panel, not zoom the camera:
    /// VFInput's camera zoom inputs read as 0 while the cursor is over the paged grid.
    /// </summary>
    [HarmonyPatch]
    public static class ControlPanelWheelZoomGuard
    {
        /// <summary>
        /// Any exception from the hit test counts as not over the grid, so zoom then behaves
        /// normally.
        /// </summary>
        private static bool SuppressZoom()
        {
            try
            {
                return ControlPanelStoragePaging.CursorOverPagingArea();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Skipping the getter and returning 0 makes zoom-in read as no input while the cursor is
        /// over a paged grid; otherwise the original getter runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(VFInput), "get__cameraZoomIn")]
        public static bool ZoomIn_Prefix(ref float __result)
        {
            if (!SuppressZoom())
            {
                return true;
            }

            __result = 0f;
            return false;
        }

        /// <summary>
        /// Same rule for zoom-out, so both wheel directions are blocked over the grid.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(VFInput), "get__cameraZoomOut")]
        public static bool ZoomOut_Prefix(ref float __result)
        {
            if (!SuppressZoom())
            {
                return true;
            }

            __result = 0f;
            return false;
        }
    }

    /// <summary>
    /// Detects the LogisticsStationSlots plugin, which cannot run together with BigTower.
    /// </summary>
    internal static class LogisticsStationSlotsConflict
    {
        internal const string LogisticsStationSlotsGuid = "local.logisticsstationslots";

        private static bool messageShown;

        /// <summary>
        /// Several checks in turn: the exact GUID, a plugin named LogisticsStationSlots, any GUID
        /// containing that text (ignoring case), and a plugin instance whose type is in the
        /// LogisticsStationSlots namespace. The first match returns true.
        /// </summary>
        internal static bool IsPresent()
        {
            if (Chainloader.PluginInfos.ContainsKey(LogisticsStationSlotsGuid))
            {
                return true;
            }

            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info.Metadata.Name.Equals("LogisticsStationSlots", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (info.Metadata.GUID.IndexOf("logisticsstationslots", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                object instance = info.Instance;
                Type pluginType = instance?.GetType();
                if (pluginType != null && pluginType.Namespace == "LogisticsStationSlots")
                {
                    return true;
                }
            }

            return false;
        }

        internal static string GetErrorMessage()
        {
            string ourMod = "BigTower 1.3.0 | 运输塔扩容 1.3.0";
            return "Could not load [" + ourMod + "] because it is incompatible with LogisticsStationSlots (local.logisticsstationslots). " +
                   "BigTower has been disabled; uninstall one of them.\n\n" +
                   "无法加载 [" + ourMod + "]，因其与 LogisticsStationSlots（local.logisticsstationslots）不兼容。" +
                   "BigTower 已停用，请卸载其中一个 mod。";
        }

        internal static void ShowConflictDialog()
        {
            // The dialog and the error log appear at most once per session, even though
            // OnMainMenuReady can run several times.
            if (messageShown)
            {
                return;
            }

            messageShown = true;
            BigTower.Log?.LogError(GetErrorMessage());
            UIMessageBox.Show("BigTower | 运输塔扩容", GetErrorMessage(), Localization.Translate("确定"), UIMessageBox.ERROR);
        }
    }

    [HarmonyPatch]
    internal static class MainMenuBootstrap
    {
        /// <summary>
        /// The plugin used to start coroutines; both hooks do nothing until Init has stored it.
        /// </summary>
        private static BaseUnityPlugin host;
        private static bool preloadHookFired;

        internal static void Init(BaseUnityPlugin pluginHost)
        {
            host = pluginHost;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(VFPreload), "InvokeOnLoadWorkEnded")]
        [HarmonyPriority(Priority.Last)]
        public static void InvokeOnLoadWorkEnded_Postfix()
        {
            if (preloadHookFired || host == null)
            {
                return;
            }

            preloadHookFired = true;
            host.StartCoroutine(AfterPreloadSplash());
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIRoot), "_OnOpen")]
        [HarmonyPriority(Priority.Last)]
        public static void UIRoot_OnOpen_Postfix()
        {
            // Also start once the main menu demo is open.
            if (!DSPGame.IsMenuDemo || host == null)
            {
                return;
            }

            host.StartCoroutine(AfterPreloadSplash());
        }

        private static System.Collections.IEnumerator AfterPreloadSplash()
        {
            // Waits until the game's preload is done, then one more frame, before deciding between
            // the conflict dialog and enabling the features.
            if (!VFPreload.done)
            {
                yield return new WaitUntil(() => VFPreload.done);
            }

            // One extra frame after preloading before enabling.
            yield return null;
            ConflictStartup.OnMainMenuReady();
        }
    }

    internal static class BigTowerPlugin
    {
        /// <summary>
        /// Makes enabling one-time: the first successful call applies patches and config, and later
        /// calls return immediately.
        /// </summary>
        private static bool featuresEnabled;

        internal static void EnableFeatures()
        {
            // A blocked state stops the features even when this is called directly rather than
            // through OnMainMenuReady.
            if (featuresEnabled || ConflictStartup.Blocked)
            {
                return;
            }

            featuresEnabled = true;
            BigTower.Instance.ApplyPatchesAndConfig();
        }
    }
}
