/*
 * Extends station logistics to slots beyond the sixth storage slot. Game methods handle needs
 * arrays in blocks of 6, so the postfixes split the longer array into 6-entry chunks and retry
 * belt input, sorter picking and item adding against those chunks. UpdateNeeds_Postfix rebuilds
 * needs with one entry per storage slot plus a final warper entry; the input and pick patches then
 * read that layout. The UpdateInputSlots prefix and postfix work as a pair, passing a bitmask of
 * idle input slots from before the original method to after it.
 */
using System;
using HarmonyLib;

namespace BigTower
{
    [HarmonyPatch]
    public static class StationLogicPatch
    {
        private const int VanillaNeedsLength = 6;
        private const int WarperItemId = 1210;

        /// <summary>
        /// One buffer per thread, reused by every call, so a returned chunk is overwritten by the
        /// next GetNeedsChunk call on that thread and has to be used straight away.
        /// </summary>
        [ThreadStatic] private static int[] needsChunk;

        /// <summary>
        /// Copies needs[start..start+5] into the buffer, padding past the end with 0, and returns
        /// null when no entry is a positive item id. Example: needs of length 9 with start 6 gives
        /// entries 6, 7, 8 followed by three zeros.
        /// </summary>
        private static int[] GetNeedsChunk(int[] needs, int start)
        {
            int[] chunk = needsChunk ?? (needsChunk = new int[VanillaNeedsLength]);
            bool any = false;

            for (int i = 0; i < VanillaNeedsLength; i++)
            {
                int index = start + i;
                chunk[i] = index < needs.Length ? needs[index] : 0;
                any |= chunk[i] > 0;
            }

            return any ? chunk : null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StationComponent), "UpdateNeeds")]
        public static void UpdateNeeds_Postfix(StationComponent __instance)
        {
            StationStore[] store = __instance.storage;
            int storageCount = store.Length;
            if (storageCount < VanillaNeedsLength)
            {
                return;
            }

            lock (store)
            {
                int[] needsArray = __instance.needs;
                // The existing array is rewritten in place when its length already equals
                // storageCount + 1; otherwise a new one is allocated. Example: 8 slots give a
                // length of 9 with the warper at index 8.
                if (needsArray == null || needsArray.Length != storageCount + 1)
                {
                    needsArray = new int[storageCount + 1];
                }

                bool priorityNeedsFound = false;
                bool auxiliaryNeedsFound = false;

                for (int i = 0; i < storageCount; i++)
                {
                    // A slot counts as needed when it holds less than its max; the entry is that
                    // slot's item id, or 0.
                    needsArray[i] = store[i].count < store[i].max ? store[i].itemId : 0;
                }

                needsArray[storageCount] = __instance.isStellar && __instance.warperCount < __instance.warperMaxCount ? WarperItemId : 0;

                for (int n = 0; n < needsArray.Length; n++)
                {
                    if (needsArray[n] == 0)
                    {
                        continue;
                    }

                    if (n < VanillaNeedsLength)
                    {
                        priorityNeedsFound = true;
                    }
                    else
                    {
                        auxiliaryNeedsFound = true;
                    }
                }

                // When only entries from index 6 on have needs, entry 0 is set to -1, so the first
                // 6-entry block is no longer all zeros even though it still holds no positive item
                // id.
                if (!priorityNeedsFound && auxiliaryNeedsFound)
                {
                    needsArray[0] = -1;
                }

                __instance.needs = needsArray;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(StationComponent), "UpdateInputSlots")]
        public static void UpdateInputSlots_Prefix(StationComponent __instance, out long __state)
        {
            // Bit i marks slot i as an input slot on a belt whose counter was 0 before the
            // original method ran; only the first 64 slots fit in the long.
            __state = 0L;
            if (__instance.needs == null || __instance.needs.Length <= VanillaNeedsLength)
            {
                return;
            }

            SlotData[] slots = __instance.slots;
            for (int i = 0; i < slots.Length && i < 64; i++)
            {
                ref SlotData slot = ref slots[i];
                if (slot.dir == IODir.Input && slot.counter == 0 && slot.beltId != 0)
                {
                    __state |= 1L << i;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StationComponent), "UpdateInputSlots")]
        public static void UpdateInputSlots_Postfix(StationComponent __instance, CargoTraffic traffic, long __state)
        {
            // Nothing to do when the prefix found no idle input slot or when needs has at most 6
            // entries.
            if (__state == 0L)
            {
                return;
            }

            int[] needs = __instance.needs;
            SlotData[] slots = __instance.slots;
            BeltComponent[] beltPool = traffic.beltPool;

            for (int i = 0; i < slots.Length && i < 64; i++)
            {
                if ((__state & (1L << i)) == 0L)
                {
                    continue;
                }

                ref SlotData slot = ref slots[i];
                // Slots the original method already served this frame now have a non-zero counter
                // and are skipped.
                if (slot.counter != 0 || slot.beltId == 0)
                {
                    continue;
                }

                CargoPath cargoPath = traffic.GetCargoPath(beltPool[slot.beltId].segPathId);
                if (cargoPath == null)
                {
                    continue;
                }

                for (int start = VanillaNeedsLength; start < needs.Length; start += VanillaNeedsLength)
                {
                    int[] needsChunk = GetNeedsChunk(needs, start);
                    if (needsChunk == null)
                    {
                        continue;
                    }

                    // Tries each non-empty chunk in turn and stops at the first successful pick.
                    // Example: start 6 with chunk index 1 stores into slot 7 and sets storageIdx
                    // to 8, since storageIdx is the slot number plus 1.
                    int itemId = cargoPath.TryPickItemAtRear(needsChunk, out int pickedNeedsIndex, out byte stack, out byte inc);
                    if (pickedNeedsIndex >= 0)
                    {
                        __instance.InputItem(itemId, start + pickedNeedsIndex, stack, inc);
                        slot.storageIdx = start + pickedNeedsIndex + 1;
                        slot.counter = 1;
                        break;
                    }
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetFactory), "PickFrom", new Type[] { typeof(int), typeof(int), typeof(int), typeof(int[]), typeof(byte), typeof(byte) }, new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
        public static void PickFrom_Entity_Postfix(PlanetFactory __instance, ref int __result, int entityId, int offset, int filter, int[] needs, ref byte stack, ref byte inc)
        {
            // Only acts when the original pick returned nothing. The recursive PickFrom call
            // passes a 6-entry chunk, so this postfix returns at once for it instead of recursing
            // further.
            if (__result != 0 || needs == null || needs.Length <= VanillaNeedsLength)
            {
                return;
            }

            for (int start = VanillaNeedsLength; start < needs.Length; start += VanillaNeedsLength)
            {
                int[] needsChunk = GetNeedsChunk(needs, start);
                if (needsChunk == null)
                {
                    continue;
                }

                __result = __instance.PickFrom(entityId, offset, filter, needsChunk, out stack, out inc);
                if (__result != 0)
                {
                    return;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetFactory), "PickFrom", new Type[] { typeof(uint), typeof(int), typeof(int), typeof(int[]), typeof(byte), typeof(byte) }, new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
        public static void PickFrom_Typed_Postfix(PlanetFactory __instance, ref int __result, uint ioTargetTypedId, int offset, int filter, int[] needs, ref byte stack, ref byte inc)
        {
            // Same chunked retry as the entity-id overload, for the typed-id overload of PickFrom.
            if (__result != 0 || needs == null || needs.Length <= VanillaNeedsLength)
            {
                return;
            }

            for (int start = VanillaNeedsLength; start < needs.Length; start += VanillaNeedsLength)
            {
                int[] needsChunk = GetNeedsChunk(needs, start);
                if (needsChunk == null)
                {
                    continue;
                }

                __result = __instance.PickFrom(ioTargetTypedId, offset, filter, needsChunk, out stack, out inc);
                if (__result != 0)
                {
                    return;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StationComponent), "AddItem")]
        public static void AddItem_Postfix(StationComponent __instance, ref int __result, int itemId, int count, int inc)
        {
            StationStore[] store = __instance.storage;
            // Runs only when the original AddItem added nothing and the station has slots beyond
            // the sixth.
            if (__result != 0 || itemId <= 0 || store.Length <= VanillaNeedsLength)
            {
                return;
            }

            lock (store)
            {
                // The first slot from index 6 on that holds the item receives the whole count and
                // inc, and the full count is reported as added.
                for (int i = VanillaNeedsLength; i < store.Length; i++)
                {
                    if (store[i].itemId == itemId)
                    {
                        store[i].count += count;
                        store[i].inc += inc;
                        __result = count;
                        return;
                    }
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StationComponent), "UpdateKeepMode")]
        public static void UpdateKeepMode_Postfix(StationComponent __instance)
        {
            StationStore[] store = __instance.storage;
            // Needs at least 6 slots; the loop then recomputes keep-mode levels from slot index 5
            // to the end.
            if (store.Length <= VanillaNeedsLength - 1)
            {
                return;
            }

            lock (store)
            {
                for (int i = VanillaNeedsLength - 1; i < store.Length; i++)
                {
                    ref StationStore slot = ref store[i];
                    if (slot.keepMode <= 0 || slot.itemId <= 0)
                    {
                        continue;
                    }

                    // keepMode 1 fills to max, 2 to half of max, and anything above 2 empties the
                    // slot; inc is count times keepIncRatio, truncated. Example: max 5000 with
                    // keepMode 2 gives count 2500, and with keepIncRatio 2 gives inc 5000.
                    slot.count = slot.keepMode <= 2 ? slot.max / slot.keepMode : 0;
                    slot.inc = slot.keepMode <= 2 ? (int)(slot.count * slot.keepIncRatio + 1e-05f) : 0;
                }
            }
        }
    }
}
