/*
 * Before the station window handles a station change, the prefix expands the selected station's
 * storage and grows the private storageUIs array so there is a row per storage slot. After that
 * change, and after each RefreshTrans, the window is scaled to fit the root canvas height. Rows
 * are added in the prefix so they exist before the original method runs.
 */
using HarmonyLib;
using UnityEngine;

namespace BigTower
{
    // Adds storage rows to the station window when a station holds more storage slots than
    // the window has rows, and shrinks the window to fit the screen height.
    [HarmonyPatch]
    public static class StationWindowPatch
    {
        /// <summary>
        /// New rows step down from RowTop by RowHeight per index, e.g. index 5 sits at y = -90 -
        /// 76*5 = -470.
        /// </summary>
        private const int RowTop = -90;
        private const int RowHeight = 76;
        private const float ScreenMargin = 80f;

        /// <summary>
        /// Cached accessor used both to read the array and to assign its longer replacement.
        /// </summary>
        private static readonly AccessTools.FieldRef<UIStationWindow, UIStationStorage[]> storageUIsRef =
            AccessTools.FieldRefAccess<UIStationWindow, UIStationStorage[]>("storageUIs");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UIStationWindow), "OnStationIdChange")]
        public static void OnStationIdChange_Prefix(UIStationWindow __instance)
        {
            if (!__instance.active || __instance.transport == null || __instance.stationId <= 0)
            {
                return;
            }
            StationComponent station = __instance.transport.stationPool[__instance.stationId];
            // A pool entry whose id differs from the requested one, or that has no storage, is
            // skipped.
            if (station == null || station.id != __instance.stationId || station.storage == null)
            {
                return;
            }
            StationExpandPatch.Expand(station);
            // The length is read after Expand, so rows match whatever size Expand leaves.
            EnsureRows(__instance, station.storage.Length);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIStationWindow), "OnStationIdChange")]
        public static void OnStationIdChange_Postfix(UIStationWindow __instance)
        {
            FitToScreen(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIStationWindow), nameof(UIStationWindow.RefreshTrans))]
        public static void RefreshTrans_Postfix(UIStationWindow __instance)
        {
            FitToScreen(__instance);
        }

        private static void EnsureRows(UIStationWindow window, int count)
        {
            UIStationStorage[] rows = storageUIsRef(window);
            // The array never shrinks, so extra rows stay when a station has fewer slots.
            if (rows.Length >= count)
            {
                return;
            }

            UIStationStorage[] grown = new UIStationStorage[count];
            // Existing rows keep their indices; only indices from the old length up to count-1 get
            // new clones.
            rows.CopyTo(grown, 0);

            for (int i = rows.Length; i < count; i++)
            {
                UIStationStorage row = UnityEngine.Object.Instantiate(
                    window.storageUIPrefab, window.storageUIPrefab.transform.parent);
                ((RectTransform)row.transform).anchoredPosition = new Vector2(40f, RowTop - RowHeight * i);
                row.stationWindow = window;
                row._Create();
                // _Init needs the window's data, so it runs only once the window is initialized.
                if (window.inited)
                {
                    row._Init(window.data);
                }
                grown[i] = row;
            }

            storageUIsRef(window) = grown;
        }

        private static void FitToScreen(UIStationWindow window)
        {
            RectTransform rect = window.windowTrans;
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return;
            }

            float windowHeight = rect.sizeDelta.y;
            float screenHeight = ((RectTransform)canvas.rootCanvas.transform).rect.height - ScreenMargin;
            // Example: height 1200 on a 1080 canvas gives 1000/1200 ≈ 0.83; height 900 keeps 1.
            // The positive check guards against dividing by zero when the margin exceeds the
            // canvas.
            float scale = windowHeight > screenHeight && windowHeight > 0f
                ? screenHeight / windowHeight
                : 1f;

            // Setting 1 when it fits undoes an earlier shrink.
            window.windowTrans.localScale = new Vector3(scale, scale, 1f);
        }
    }
}
