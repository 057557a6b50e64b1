using HarmonyLib;
using System;

namespace BigTower;

[HarmonyPatch]
public static class StationLogicPatch
{
    // Vanilla needs arrays hold six entries; wider needs are handled in chunks of six.
    private const int VanillaNeedsLength = 6;
    private const int WarperItemId = 1210;

    /// <summary>
    /// Rebuilds the needs table so it covers every storage slot, with the
    /// warper request in the last entry. When only entries beyond the first
    /// six need items, entry 0 is set to -1.
    /// </summary>
    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.UpdateNeeds))]
    [HarmonyPostfix]
    public static void UpdateNeeds_Postfix(StationComponent __instance)
    {
        var storage = __instance.storage;
        int n = storage.Length;
        // With n <= 5 the table is left to the game. From 6 slots on, it is rebuilt with n+1
        // entries.
        if (n <= 5) return;

        lock (storage)
        {
            var needs = __instance.needs;
            // Example: 9 slots gives 10 entries, with slots in 0..8 and the warper request in 9.
            if (needs == null || needs.Length != n + 1) needs = new int[n + 1];

            bool hasRealNeed = false;
            bool wantsAnyExtra = false;
            for (int i = 0; i < n; i++)
                needs[i] = storage[i].count < storage[i].max ? storage[i].itemId : 0;
            needs[n] = __instance.isStellar && __instance.warperCount < __instance.warperMaxCount
                ? WarperItemId : 0;
            for (int i = 0; i < needs.Length; i++)
            {
                if (needs[i] == 0) continue;
                if (i < VanillaNeedsLength) hasRealNeed = true;
                else wantsAnyExtra = true;
            }
            // With 9 slots, if only slot 7 needs an item, entries 0..5 are all 0. Entry 0 then
            // becomes -1 so the table is not read as empty; GetNeedsChunk skips -1 because it only
            // counts values above 0.
            if (!hasRealNeed && wantsAnyExtra) needs[0] = -1;

            __instance.needs = needs;
        }
    }

    /// <summary>
    /// Remembers which input slots were idle (counter 0, belt attached) before
    /// the update runs. Only the first 64 slots are tracked.
    /// </summary>
    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.UpdateInputSlots))]
    [HarmonyPrefix]
    public static void UpdateInputSlots_Prefix(StationComponent __instance, out long __state)
    {
        __state = 0;
        if (__instance.needs == null || __instance.needs.Length <= VanillaNeedsLength) return;

        var slots = __instance.slots;
        // Bits 0..63 of a long hold one slot each, so slots from 64 on are never handled.
        for (int i = 0; i < slots.Length && i < 64; i++)
            if (slots[i].dir == IODir.Input && slots[i].counter == 0 && slots[i].beltId != 0)
                __state |= 1L << i;
    }

    /// <summary>
    /// For input slots that were idle before the update and are still idle,
    /// try to pick an item matching the needs beyond the first six, one chunk
    /// at a time, and stop at the first match.
    /// </summary>
    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.UpdateInputSlots))]
    [HarmonyPostfix]
    public static void UpdateInputSlots_Postfix(StationComponent __instance, CargoTraffic traffic, long __state)
    {
        if (__state == 0) return;

        var needs = __instance.needs;
        var slots = __instance.slots;
        var belts = traffic.beltPool;
        for (int i = 0; i < slots.Length && i < 64; i++)
        {
            if ((__state & (1L << i)) == 0) continue;   // slot was not idle before the update
            ref var slot = ref slots[i];
            // Only slots still idle after the game's own update are tried, so an item the game
            // already picked is not taken twice.
            if (slot.counter != 0 || slot.beltId == 0) continue;
            var path = traffic.GetCargoPath(belts[slot.beltId].segPathId);
            if (path == null) continue;
            // Example: with 10 needs, j = 6 covers entries 6..9 padded with zeros. The chunk
            // offset plus j gives the storage slot.
            for (int j = VanillaNeedsLength; j < needs.Length; j += VanillaNeedsLength)
            {
                var chunk = GetNeedsChunk(needs, j);
                if (chunk == null) continue;
                int found = path.TryPickItemAtRear(chunk, out var offset, out var stack, out var inc);
                if (offset < 0) continue;
                __instance.InputItem(found, j + offset, stack, inc);
                // storageIdx is stored one higher than the slot index.
                slot.storageIdx = j + offset + 1;
                slot.counter = 1;
                break;
            }
        }
    }

    // When the pick found nothing, retry with the needs beyond the first six,
    // one chunk at a time.
    [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.PickFrom), new Type[] { typeof(int), typeof(int), typeof(int), typeof(int[]), typeof(byte), typeof(byte) }, new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
    [HarmonyPostfix]
    public static void PickFrom_Entity_Postfix(PlanetFactory __instance, ref int __result, int entityId, int offset, int filter, int[] needs, ref byte stack, ref byte inc)
    {
        // A second pick is tried only when the game's pick found nothing. The chunks are tried in
        // order and the first hit wins.
        if (__result != 0 || needs == null || needs.Length <= VanillaNeedsLength) return;
        for (int j = VanillaNeedsLength; j < needs.Length; j += VanillaNeedsLength)
        {
            var chunk = GetNeedsChunk(needs, j);
            if (chunk == null) continue;
            __result = __instance.PickFrom(entityId, offset, filter, chunk, out stack, out inc);
            if (__result != 0) return;
        }
    }

    [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.PickFrom), new Type[] { typeof(uint), typeof(int), typeof(int), typeof(int[]), typeof(byte), typeof(byte) }, new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
    [HarmonyPostfix]
    public static void PickFrom_Typed_Postfix(PlanetFactory __instance, ref int __result, uint ioTargetTypedId, int offset, int filter, int[] needs, ref byte stack, ref byte inc)
    {
        if (__result != 0 || needs == null || needs.Length <= VanillaNeedsLength) return;
        for (int j = VanillaNeedsLength; j < needs.Length; j += VanillaNeedsLength)
        {
            var chunk = GetNeedsChunk(needs, j);
            if (chunk == null) continue;
            __result = __instance.PickFrom(ioTargetTypedId, offset, filter, chunk, out stack, out inc);
            if (__result != 0) return;
        }
    }

    // When nothing was added, put the items into an extra slot holding the
    // same item.
    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.AddItem))]
    [HarmonyPostfix]
    public static void AddItem_Postfix(StationComponent __instance, ref int __result, int itemId, int count, int inc)
    {
        var storage = __instance.storage;
        // Runs only when the game added nothing. Items go to the first extra slot (index 6 on)
        // with the same item, with no check against max.
        if (__result != 0 || itemId <= 0 || storage.Length <= VanillaNeedsLength) return;

        lock (storage)
        {
            for (int i = VanillaNeedsLength; i < storage.Length; i++)
            {
                if (storage[i].itemId != itemId) continue;
                storage[i].count += count;
                storage[i].inc += inc;
                __result = count;
                return;
            }
        }
    }

    // Apply the keep mode to the slots from index 5 on.
    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.UpdateKeepMode))]
    [HarmonyPostfix]
    public static void UpdateKeepMode_Postfix(StationComponent __instance)
    {
        var storage = __instance.storage;
        // Slot 5 is included here, although the extra slots start at 6.
        if (storage.Length <= 5) return;

        lock (storage)
        {
            for (int i = 5; i < storage.Length; i++)
            {
                ref var slot = ref storage[i];
                if (slot.keepMode <= 0 || slot.itemId <= 0) continue;
                // Modes 1 and 2 set count to max or max/2. Above 2, count and inc become 0.
                // Example: max 5000 with mode 2 gives 2500.
                slot.count = slot.keepMode <= 2 ? slot.max / slot.keepMode : 0;
                slot.inc = slot.keepMode <= 2
                    ? (int)(slot.count * slot.keepIncRatio + 0.00001f)
                    : 0;
            }
        }
    }

    /// <summary>
    /// Each thread reuses one buffer, so a returned chunk is only valid until the next call on that
    /// thread.
    /// </summary>
    [ThreadStatic]
    private static int[] needsChunk;

    private static int[] GetNeedsChunk(int[] needs, int start)
    {
        var chunk = needsChunk ?? (needsChunk = new int[VanillaNeedsLength]);
        bool hasNeed = false;
        for (int k = 0; k < VanillaNeedsLength; k++)
        {
            int p = start + k;
            chunk[k] = p < needs.Length ? needs[p] : 0;
            if (chunk[k] > 0) hasNeed = true;
        }
        // A chunk with nothing above 0 returns null, so callers skip it.
        return hasNeed ? chunk : null;
    }
}
