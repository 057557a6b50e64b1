using HarmonyLib;

namespace BigTower;

[HarmonyPatch]
public static class StationExpandPatch
{
    internal const int SafeSlots = 6;
    internal const int PlanetaryMaxSlots = 8;
    internal const int StellarMaxSlots = 9;

    /// <summary>When true, all stations use 6 slots (fully reversible).</summary>
    internal static bool UseSafeMode;

    /// <summary>
    /// Widens the station's storage right after the game initializes it.
    /// </summary>
    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.Init))]
    [HarmonyPostfix]
    public static void StationComponent_Init_Postfix(StationComponent __instance)
    {
        Expand(__instance);
    }

    internal static int GetTargetSlots(StationComponent station)
    {
        if (UseSafeMode)
            return SafeSlots;
        return station.isStellar ? StellarMaxSlots : PlanetaryMaxSlots;
    }

    internal static void Expand(StationComponent station)
    {
        // Collectors keep their own storage layout.
        if (station.isCollector || station.isVeinCollector) return;
        if (station.storage == null) return;

        var target = GetTargetSlots(station);
        // Never shrinks. Storage that is already at or above the target is left as it is.
        if (station.storage.Length >= target) return;

        // Locks the old array, the same object other patches lock, while copying. New slots start
        // as default StationStore values.
        lock (station.storage)
        {
            var newStorage = new StationStore[target];
            System.Array.Copy(station.storage, newStorage, station.storage.Length);

            var newLocks = new StationPriorityLock[target];
            // Priority locks are resized along with storage, copying as many existing entries as
            // fit.
            if (station.priorityLocks != null)
                System.Array.Copy(station.priorityLocks, newLocks,
                    System.Math.Min(station.priorityLocks.Length, target));
            station.priorityLocks = newLocks;

            station.storage = newStorage;
        }
    }
}
