/*
 * Grows each non-collector station's storage and priority-lock arrays right after
 * StationComponent.Init, to 6 slots in safe mode or otherwise 8 for planetary and 9 for
 * interstellar stations. Arrays that are already long enough are left as they are, so a loaded
 * station with more slots than the current mode allows keeps them.
 */
using System;
using HarmonyLib;

namespace BigTower
{
    [HarmonyPatch]
    public static class StationExpandPatch
    {
        internal const int SafeSlots = 6;
        internal const int PlanetaryMaxSlots = 8;
        internal const int StellarMaxSlots = 9;

        internal static bool UseSafeMode;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StationComponent), "Init")]
        public static void StationComponent_Init_Postfix(StationComponent __instance)
        {
            Expand(__instance);
        }

        internal static int GetTargetSlots(StationComponent station)
        {
            if (UseSafeMode)
            {
                return SafeSlots;
            }

            return station.isStellar ? StellarMaxSlots : PlanetaryMaxSlots;
        }

        internal static void Expand(StationComponent station)
        {
            if (station.isCollector || station.isVeinCollector || station.storage == null)
            {
                return; // Collectors remain untouched.
            }

            // Example: a planetary station with 5 slots in max mode gets arrays of length 8; slots
            // 0 to 4 are copied and slots 5 to 7 start as default entries.
            int targetSlots = GetTargetSlots(station);
            if (station.storage.Length >= targetSlots)
            {
                return; // Already at or above the requested slot count.
            }

            // Both arrays are built under the old storage array's lock and assigned only once they
            // are filled, so code that also locks storage never sees a partly filled array.
            lock (station.storage)
            {
                StationStore[] newStorage = new StationStore[targetSlots];
                System.Array.Copy(station.storage, newStorage, station.storage.Length);

                StationPriorityLock[] newLocks = new StationPriorityLock[targetSlots];
                if (station.priorityLocks != null)
                {
                    // Copies at most targetSlots locks, so a lock array longer than the new length
                    // is cut to fit instead of overflowing.
                    System.Array.Copy(station.priorityLocks, newLocks, Math.Min(station.priorityLocks.Length, targetSlots));
                }

                station.priorityLocks = newLocks;
                station.storage = newStorage;
            }
        }
    }
}
