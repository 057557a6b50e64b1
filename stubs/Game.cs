// Stand-in for the game's own code (its Assembly-CSharp): the stations, belts, sorters, windows and
// menus that BigTower patches or reads. No game is rebuilt: each method does only the plain work that
// BigTower's patches build on, within the game's own widths (six needs entries, the first slots).
// Every patched method is NoInlining: Mono inlines small methods, and a patch on one never runs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct StationStore
{
    public int itemId, count, max, inc, keepMode;
    public float keepIncRatio;
}

public struct StationPriorityLock
{
    public byte priorityIndex;
}

public enum IODir { None, Input, Output }

public struct SlotData
{
    public IODir dir;
    public int counter, beltId, storageIdx;
}

public struct BeltComponent
{
    public int segPathId;
}

public class StationComponent
{
    private const int GameNeedsLength = 6;

    public int id;
    public bool isStellar, isCollector, isVeinCollector;
    public StationStore[] storage;
    public StationPriorityLock[] priorityLocks;
    public int[] collectionIds;
    public int[] needs;
    public SlotData[] slots;
    public int warperCount, warperMaxCount;

    /// <summary>A planetary station gets 4 storage slots, an interstellar one 5, collectors their own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(int _id, bool _isStellar, bool _isCollector = false, bool _isVeinCollector = false)
    {
        id = _id;
        isStellar = _isStellar;
        isCollector = _isCollector;
        isVeinCollector = _isVeinCollector;
        int count = isCollector ? 2 : isVeinCollector ? 1 : isStellar ? 5 : 4;
        storage = new StationStore[count];
        priorityLocks = new StationPriorityLock[count];
        needs = new int[GameNeedsLength];
        slots = new SlotData[12];
    }

    /// <summary>The game's own table: the first five slots, then the warper request.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNeeds()
    {
        for (int i = 0; i < GameNeedsLength - 1; i++)
            needs[i] = i < storage.Length && storage[i].count < storage[i].max ? storage[i].itemId : 0;
        needs[GameNeedsLength - 1] = isStellar && warperCount < warperMaxCount ? 1210 : 0;
    }

    /// <summary>The game's own input: an idle input slot takes its belt's rear item for one of the first six needs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInputSlots(CargoTraffic traffic)
    {
        for (int i = 0; i < slots.Length; i++)
        {
            ref SlotData slot = ref slots[i];
            if (slot.dir != IODir.Input || slot.counter != 0 || slot.beltId == 0) continue;
            CargoPath path = traffic.GetCargoPath(traffic.beltPool[slot.beltId].segPathId);
            if (path == null) continue;
            int itemId = path.TryPickItemAtRear(needs, out int index, out byte stack, out byte inc);
            if (index < 0) continue;
            InputItem(itemId, index, stack, inc);
            slot.storageIdx = index + 1;
            slot.counter = 1;
        }
    }

    /// <summary>The game's own: the first of the first six slots that holds the item takes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddItem(int itemId, int count, int inc)
    {
        for (int i = 0; i < storage.Length && i < GameNeedsLength; i++)
        {
            if (storage[i].itemId != itemId) continue;
            storage[i].count += count;
            storage[i].inc += inc;
            return count;
        }
        return 0;
    }

    /// <summary>The game's own keeps the first slots; BigTower's patch does the rest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateKeepMode() { }

    /// <summary>The needs table's last entry is the warper request: an item taken for it joins the warpers.</summary>
    public void InputItem(int itemId, int index, byte stack, byte inc)
    {
        if (index == needs.Length - 1)
        {
            warperCount += stack;
            return;
        }
        storage[index].count += stack;
        storage[index].inc += inc;
    }
}

public class PlanetTransport
{
    public StationComponent[] stationPool;
}

public class PlanetFactory
{
    public PlanetTransport transport;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int PickFrom(int entityId, int offset, int filter, int[] needs, out byte stack, out byte inc) =>
        Pick(transport.stationPool[entityId], filter, needs, out stack, out inc);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int PickFrom(uint ioTargetTypedId, int offset, int filter, int[] needs, out byte stack, out byte inc) =>
        Pick(transport.stationPool[ioTargetTypedId], filter, needs, out stack, out inc);

    /// <summary>The game's own sorter pick: one item of a slot whose item is in the first six needs.</summary>
    private static int Pick(StationComponent station, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = inc = 0;
        for (int i = 0; i < station.storage.Length; i++)
        {
            ref StationStore store = ref station.storage[i];
            if (store.count <= 0 || (filter != 0 && filter != store.itemId)
                || Array.IndexOf(needs, store.itemId, 0, Math.Min(needs.Length, 6)) < 0) continue;
            inc = (byte)(store.inc / store.count);
            store.inc -= inc;
            store.count--;
            stack = 1;
            return store.itemId;
        }
        return 0;
    }
}

public class CargoTraffic
{
    public BeltComponent[] beltPool;
    public CargoPath[] pathPool;

    public CargoPath GetCargoPath(int index) => pathPool[index];
}

public class CargoPath
{
    /// <summary>The items at the path's rear, the rearmost first: the host's part puts them there.</summary>
    public readonly Queue<(int itemId, byte stack, byte inc)> rear = new Queue<(int, byte, byte)>();

    /// <summary>Takes the rearmost item when one of the first six needs entries asks for it.</summary>
    public int TryPickItemAtRear(int[] needs, out int needIdx, out byte stack, out byte inc)
    {
        stack = inc = 0;
        needIdx = rear.Count == 0 ? -1 : Array.IndexOf(needs, rear.Peek().itemId, 0, Math.Min(needs.Length, 6));
        if (needIdx < 0) return 0;
        var cargo = rear.Dequeue();
        stack = cargo.stack;
        inc = cargo.inc;
        return cargo.itemId;
    }
}

/// <summary>The base of the game's UI behaviours.</summary>
public class ManualBehaviour : MonoBehaviour
{
    public bool created, inited, active;
    public object data;

    public void _Create()
    {
        created = true;
        _OnCreate();
    }

    public void _Init(object _data)
    {
        data = _data;
        inited = true;
    }

    protected virtual void _OnCreate() { }
}

public class UIStationStorage : ManualBehaviour
{
    public UIStationWindow stationWindow;
}

public class UIStationWindow : ManualBehaviour
{
    public PlanetTransport transport;
    public UIStationStorage storageUIPrefab;
    public RectTransform windowTrans;
    private UIStationStorage[] storageUIs = new UIStationStorage[0];
    private int _stationId;

    public int stationId
    {
        get => _stationId;
        set
        {
            if (_stationId == value) return;
            _stationId = value;
            OnStationIdChange();
        }
    }

    /// <summary>The game's own binds the rows to the station: not played here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnStationIdChange() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshTrans() { }
}

public class UIControlPanelStationInspector : ManualBehaviour
{
    public StationComponent station;
    public PlanetFactory factory;
    private UIControlPanelStationStorage[] storageUIs;

    protected override void _OnCreate() => storageUIs = GetComponentsInChildren<UIControlPanelStationStorage>(true);

    /// <summary>The game's own refresh: storage UI i shows slot i.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate()
    {
        for (int i = 0; i < storageUIs.Length; i++) storageUIs[i].SetData(factory, station, i);
    }
}

public class UIControlPanelStationStorage : ManualBehaviour
{
    public StationComponent station;
    public int index;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetData(PlanetFactory factory, StationComponent _station, int _index)
    {
        station = _station;
        index = _index;
    }
}

public class UIRoot : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen() { }
}

public static class VFInput
{
    /// <summary>The game's camera zoom from the mouse wheel.</summary>
    public static float _cameraZoomIn
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Math.Max(Input.mouseScrollDelta.y, 0f);
    }

    public static float _cameraZoomOut
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Math.Max(-Input.mouseScrollDelta.y, 0f);
    }
}

public static class VFPreload
{
    public static bool done;

    /// <summary>Preloading has ended.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InvokeOnLoadWorkEnded() => done = true;
}

public static class DSPGame
{
    public static bool IsMenuDemo { get; set; }
}

public static class UIMessageBox
{
    public const int ERROR = 3;

    /// <summary>There is no screen here: the box is written to the console.</summary>
    public static void Show(string title, string message, string button, int type) =>
        Console.WriteLine("[UIMessageBox " + type + "] " + title + "\n" + message + "\n[" + button + "]");
}

public static class Localization
{
    /// <summary>No translations here: the text comes back as it is.</summary>
    public static string Translate(string text) => text;
}
