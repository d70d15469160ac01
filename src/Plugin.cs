/*
 * Plugin entry point under BepInEx: Awake binds every setting, copies a few settings from another
 * config file when this plugin had no config file yet, and applies the Harmony patches in this
 * assembly. Two Postfix patches on the Start methods of StaminaBar and GUIManager hand the bar to
 * HudController, and OnDestroy removes the patches and the attached view. Every Display setting
 * bumps DisplaySettingsVersion when changed, a counter that only increases. ReportOnce logs each
 * pair of operation and exception type at most once, with a cap on distinct pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace StaminaStatsTalvara;

/// <summary>
/// BepInEx loads this plugin only into the named process and skips it when the plugin with the
/// listed incompatible GUID is present.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInProcess("PEAK.exe")]
[BepInIncompatibility("com.StaminaStats")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.talvara.StaminaStatsTalvara";
    public const string PluginName = "StaminaStatsTalvara";
    public const string PluginVersion = "1.3.8";

    /// <summary>
    /// These statics are set in Awake; the null! initializers only silence nullable warnings, so
    /// reading them before Awake gives null.
    /// </summary>
    internal static ManualLogSource Log { get; private set; } = null!;
    internal static ConfigEntry<bool> Enabled { get; private set; } = null!;
    internal static ConfigEntry<bool> ShowStamina { get; private set; } = null!;
    internal static ConfigEntry<bool> ShowBonusStamina { get; private set; } = null!;
    internal static ConfigEntry<bool> ShowAfflictions { get; private set; } = null!;
    internal static ConfigEntry<bool> ShowPercentageSign { get; private set; } = null!;
    internal static ConfigEntry<bool> ShowZeroValues { get; private set; } = null!;
    internal static ConfigEntry<RoundingMode> RoundingMode { get; private set; } = null!;
    internal static ConfigEntry<int> DecimalPlaces { get; private set; } = null!;
    internal static ConfigEntry<int> StaminaFontSize { get; private set; } = null!;
    internal static ConfigEntry<int> AfflictionFontSize { get; private set; } = null!;
    internal static ConfigEntry<float> TextOutlineThickness { get; private set; } = null!;
    internal static ConfigEntry<float> HudOpacity { get; private set; } = null!;
    internal static ConfigEntry<float> StaminaVerticalOffset { get; private set; } = null!;
    internal static ConfigEntry<float> AfflictionVerticalOffset { get; private set; } = null!;
    internal static ConfigEntry<int> MaxAfflictionLabelLanes { get; private set; } = null!;
    internal static ConfigEntry<float> AfflictionLaneTransitionDuration { get; private set; } = null!;
    internal static ConfigEntry<bool> HighContrastMode { get; private set; } = null!;
    internal static ConfigEntry<bool> FollowGameColorblindMode { get; private set; } = null!;
    internal static ConfigEntry<int> ValueRefreshRate { get; private set; } = null!;
    internal static ConfigEntry<bool> VerboseLogging { get; private set; } = null!;
    /// <summary>
    /// Incremented on any Display setting change; starts at 0 and is never reset.
    /// </summary>
    internal static int DisplaySettingsVersion { get; private set; }

    private HarmonyLib.Harmony? harmony;

    /// <summary>
    /// Keys combine operation and exception type, so different messages of one type count once;
    /// after 64 distinct keys, further errors go unlogged.
    /// </summary>
    private const int MaximumReportedErrors = 64;
    private static readonly HashSet<string> ReportedErrors = new HashSet<string>();

    private void Awake()
    {
        Log = Logger;
        // Checked before BindConfig, because binding entries may write the file and would hide
        // whether it existed.
        var hadCurrentConfig = File.Exists(Config.ConfigFilePath);
        BindConfig();
        // Must follow BindConfig, since the migration writes into the bound entries.
        MigrateLegacyConfig(hadCurrentConfig);

        harmony = new HarmonyLib.Harmony(PluginGuid);
        // PatchAll applies the HarmonyPatch classes in this assembly, including the two nested
        // below.
        harmony.PatchAll();

        Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
    }

    private void OnDestroy()
    {
        // UnpatchSelf removes only patches made under this plugin's Harmony id.
        harmony?.UnpatchSelf();
        HudController.Cleanup();
    }

    private void BindConfig()
    {
        // Each entry here goes to the Display section and so bumps DisplaySettingsVersion;
        // VerboseLogging, bound directly, does not.
        Enabled = BindDisplay("Enabled", true, "Enable the numeric HUD overlay.");
        ShowStamina = BindDisplay("ShowStamina", true, "Show current stamina.");
        ShowBonusStamina = BindDisplay("ShowBonusStamina", true, "Show bonus stamina independently of the main value.");
        ShowAfflictions = BindDisplay("ShowAfflictions", true, "Show values for visible affliction segments.");
        ShowPercentageSign = BindDisplay("ShowPercentageSign", false, "Show a percentage sign (%) after values.");
        ShowZeroValues = BindDisplay("ShowZeroValues", false, "Show values that round to zero.");
        RoundingMode = BindDisplay(
            "RoundingMode",
            StaminaStatsTalvara.RoundingMode.Balanced,
            "Value rounding: Balanced preserves the combined total and favors stable rounding; Standard rounds independently; Truncate discards extra digits.");
        // The range makes BepInEx clamp out-of-range values, keeping DecimalPlaces within the 0 to
        // 2 that NumericRounding.GetScale accepts.
        DecimalPlaces = BindDisplay(
            "DecimalPlaces",
            0,
            "Number of digits shown after the decimal point.",
            new AcceptableValueRange<int>(0, 2));
        StaminaFontSize = BindDisplay("StaminaFontSize", 18, "Font size for stamina values.", new AcceptableValueRange<int>(10, 36));
        AfflictionFontSize = BindDisplay("AfflictionFontSize", 16, "Font size for affliction values.", new AcceptableValueRange<int>(10, 32));
        TextOutlineThickness = BindDisplay(
            "TextOutlineThickness",
            0.1f,
            "Text outline thickness. Set to 0 to disable the outline.",
            new AcceptableValueRange<float>(0f, 0.3f));
        HudOpacity = BindDisplay(
            "HudOpacity",
            1f,
            "Opacity of numeric labels.",
            new AcceptableValueRange<float>(0.25f, 1f));
        StaminaVerticalOffset = BindDisplay(
            "StaminaVerticalOffset",
            25f,
            "Vertical offset of stamina labels relative to the native bar.",
            new AcceptableValueRange<float>(-80f, 120f));
        AfflictionVerticalOffset = BindDisplay(
            "AfflictionVerticalOffset",
            -15f,
            "Vertical offset of affliction labels relative to their native segments.",
            new AcceptableValueRange<float>(-100f, 100f));
        // A minimum of 1 matches AssignLanes' requirement that laneCount be positive.
        MaxAfflictionLabelLanes = BindDisplay(
            "MaxAfflictionLabelLanes",
            3,
            "Maximum label rows used to prevent overlapping affliction values.",
            new AcceptableValueRange<int>(1, 3));
        AfflictionLaneTransitionDuration = BindDisplay(
            "AfflictionLaneTransitionDuration",
            0.12f,
            "Seconds used to smoothly move labels between rows. Set to 0 for instant movement.",
            new AcceptableValueRange<float>(0f, 0.5f));
        HighContrastMode = BindDisplay("HighContrastMode", false, "Lighten numeric labels further and use a stronger outline.");
        FollowGameColorblindMode = BindDisplay(
            "FollowGameColorblindMode",
            true,
            "Use PEAK's HUD hues, including color-blind adjustments; dark shades are brightened for readability.");
        ValueRefreshRate = BindDisplay(
            "ValueRefreshRate",
            20,
            "Numeric value refreshes per second. Position and visibility still update every frame.",
            new AcceptableValueRange<int>(5, 60));
        VerboseLogging = Config.Bind("Debug", "VerboseLogging", false, "Enable detailed diagnostic logging.");
    }

    private ConfigEntry<T> BindDisplay<T>(string key, T defaultValue, string description)
    {
        return BindDisplay(key, defaultValue, description, null);
    }

    private ConfigEntry<T> BindDisplay<T>(string key, T defaultValue, string description, AcceptableValueBase? acceptableValues)
    {
        var configDescription = acceptableValues == null
            ? new ConfigDescription(description)
            : new ConfigDescription(description, acceptableValues);
        var entry = Config.Bind("Display", key, defaultValue, configDescription);
        entry.SettingChanged += OnDisplaySettingChanged;
        return entry;
    }

    private static void OnDisplaySettingChanged(object? sender, EventArgs eventArgs)
    {
        DisplaySettingsVersion++;
    }

    private void MigrateLegacyConfig(bool hadCurrentConfig)
    {
        // Migration happens only when this plugin had no config file before Awake, so existing
        // settings are never overwritten.
        if (hadCurrentConfig)
            return;

        var legacyPath = Path.Combine(Paths.ConfigPath, "com.StaminaStats.cfg");
        if (!File.Exists(legacyPath))
            return;

        try
        {
            // Each Bind defaults to the current value, so a key absent from that file leaves the
            // setting unchanged; copied values are clamped by the ranges bound above.
            var legacy = new ConfigFile(legacyPath, false);
            ShowPercentageSign.Value = legacy.Bind("Display", "ShowPercentageSign", ShowPercentageSign.Value).Value;
            StaminaFontSize.Value = legacy.Bind("Display", "StaminaFontSize", StaminaFontSize.Value).Value;
            AfflictionFontSize.Value = legacy.Bind("Display", "AfflictionFontSize", AfflictionFontSize.Value).Value;
            TextOutlineThickness.Value = legacy.Bind("Display", "TextOutlineThickness", TextOutlineThickness.Value).Value;
            VerboseLogging.Value = legacy.Bind("Debug", "VerboseLogging", VerboseLogging.Value).Value;
            Config.Save();
            Log.LogInfo("Migrated settings from com.StaminaStats.cfg.");
        }
        catch (Exception exception)
        {
            // Failure is logged once and Awake continues, keeping whatever was copied before the
            // throw.
            ReportOnce("Legacy config migration failed", exception);
        }
    }

    internal static void ReportOnce(string operation, Exception exception)
    {
        // Example: two NullReferenceExceptions from the StaminaBar patch share one key, so only
        // the first is logged.
        var key = $"{operation}:{exception.GetType().FullName}";
        // The cap check comes first; Add returning false means this key was already seen.
        if (ReportedErrors.Count >= MaximumReportedErrors || !ReportedErrors.Add(key))
            return;
        Log?.LogError($"{operation}: {exception.Message}");
        // The full exception, including its stack trace, is logged only when VerboseLogging is
        // bound and on.
        if (VerboseLogging != null && VerboseLogging.Value)
            Log?.LogError(exception);
    }

    [HarmonyPatch(typeof(StaminaBar), "Start")]
    private static class StaminaBarStartPatch
    {
        /// <summary>
        /// Runs after the game's Start; exceptions are caught and reported here instead of
        /// propagating out of the patched method.
        /// </summary>
        private static void Postfix(StaminaBar __instance)
        {
            try { HudController.AttachTo(__instance); }
            catch (Exception exception) { ReportOnce("StaminaBar.Start patch failed", exception); }
        }
    }

    [HarmonyPatch(typeof(GUIManager), "Start")]
    private static class GUIManagerStartPatch
    {
        private static void Postfix(GUIManager __instance)
        {
            // Passes the manager's bar, so whichever Start runs second finds both the manager
            // instance and its bar set.
            try { HudController.AttachTo(__instance.bar); }
            catch (Exception exception) { ReportOnce("GUIManager.Start patch failed", exception); }
        }
    }
}
