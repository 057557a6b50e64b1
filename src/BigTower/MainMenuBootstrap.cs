/*
 * Defers BigTower's gameplay patches until the main menu is up. Two Harmony postfixes, one on
 * preload completion and one on UIRoot opening while the menu demo runs, each start a coroutine on
 * the plugin host. The coroutine waits for VFPreload.done plus one frame, then hands off to
 * ConflictStartup.OnMainMenuReady, which may call BigTowerPlugin.EnableFeatures. Init must run
 * before either postfix fires, or both return without doing anything.
 */
using HarmonyLib;
using BepInEx;
using System.Collections;
using UnityEngine;

namespace BigTower;

/// <summary>
/// Detect incompatible mods at main menu after splash.
/// </summary>
[HarmonyPatch]
internal static class MainMenuBootstrap
{
    private static BaseUnityPlugin host;
    /// <summary>
    /// Limits the preload postfix to one coroutine; the UIRoot postfix has no such guard, so
    /// EnableFeatures' own flag absorbs repeats.
    /// </summary>
    private static bool preloadHookFired;

    internal static void Init(BaseUnityPlugin pluginHost)
    {
        host = pluginHost;
    }

    [HarmonyPatch(typeof(VFPreload), nameof(VFPreload.InvokeOnLoadWorkEnded))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    public static void InvokeOnLoadWorkEnded_Postfix()
    {
        if (preloadHookFired || host == null)
            return;
        preloadHookFired = true;
        host.StartCoroutine(AfterPreloadSplash());
    }

    [HarmonyPatch(typeof(UIRoot), "_OnOpen")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    public static void UIRoot_OnOpen_Postfix()
    {
        if (!DSPGame.IsMenuDemo || host == null)
            return;
        host.StartCoroutine(AfterPreloadSplash());
    }

    private static IEnumerator AfterPreloadSplash()
    {
        if (!VFPreload.done)
            yield return new WaitUntil(() => VFPreload.done);

        yield return null;
        ConflictStartup.OnMainMenuReady();
    }
}

/// <summary>
/// Registers gameplay patches only at main menu after conflict scan.
/// </summary>
internal static class BigTowerPlugin
{
    private static bool featuresEnabled;

    internal static void EnableFeatures()
    {
        // featuresEnabled stops a second round of patching when the menu reopens, and Blocked
        // keeps the game unpatched once a conflict was found.
        if (featuresEnabled || ConflictStartup.Blocked)
            return;
        featuresEnabled = true;
        BigTower.Instance.ApplyPatchesAndConfig();
    }
}
