/*
 * Detects whether a conflicting station-slot plugin is loaded and reports the clash in the log and
 * a message box. IsPresent reads the BepInEx chainloader's plugin table, and GetErrorMessage
 * builds bilingual text that carries this plugin's version. ShowConflictDialog logs and shows that
 * text at most once per run, guarded by a static flag.
 */
using System;
using BepInEx.Bootstrap;

namespace BigTower;

/// <summary>
/// BigTower and LogisticsStationSlots (local.logisticsstationslots) both patch
/// StationComponent storage and slot layout; they cannot run together.
/// </summary>
internal static class LogisticsStationSlotsConflict
{
    internal const string LogisticsStationSlotsGuid = "local.logisticsstationslots";
    /// <summary>
    /// Set on the first ShowConflictDialog call, so later main-menu openings neither log again nor
    /// stack extra dialogs.
    /// </summary>
    private static bool messageShown;

    internal static bool IsPresent()
    {
        if (Chainloader.PluginInfos.ContainsKey(LogisticsStationSlotsGuid))
            return true;

        // The GUID key can miss a renamed build, so every entry is also matched by display name, a
        // GUID substring, or the namespace of its instance.
        foreach (var info in Chainloader.PluginInfos.Values)
        {
            if (info.Metadata.Name.Equals("LogisticsStationSlots", StringComparison.OrdinalIgnoreCase))
                return true;
            if (info.Metadata.GUID.IndexOf("logisticsstationslots", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // The null-conditional stops an entry with no plugin instance from throwing.
            var instanceType = info.Instance?.GetType();
            if (instanceType is { Namespace: "LogisticsStationSlots" })
                return true;
        }
        return false;
    }

    internal static string GetErrorMessage()
    {
        string version = "BigTower " + BigTower.PLUGIN_VERSION + " | 运输塔扩容 " + BigTower.PLUGIN_VERSION;
        return
            "Could not load [" + version + "] because it is incompatible with LogisticsStationSlots (" + LogisticsStationSlotsGuid + "). " +
            "BigTower has been disabled; uninstall one of them.\n\n" +
            "无法加载 [" + version + "]，因其与 LogisticsStationSlots（" + LogisticsStationSlotsGuid + "）不兼容。" +
            "BigTower 已停用，请卸载其中一个 mod。";
    }

    internal static void ShowConflictDialog()
    {
        if (messageShown)
            return;
        messageShown = true;

        BigTower.Log?.LogError(GetErrorMessage());
        UIMessageBox.Show(
            "BigTower | 运输塔扩容",
            GetErrorMessage(),
            Localization.Translate("确定"),
            UIMessageBox.ERROR);
    }
}
