using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace StaminaStatsTalvara.Tests;

/// <summary>
/// Parallelization is off because every test changes the process's current directory and static
/// plug-in state, so tests running together would read each other's settings and HUD.
/// </summary>
[CollectionDefinition(nameof(PluginJobTests), DisableParallelization = true)]
public class PluginJobCollection
{
}

/// <summary>
/// Each test plays the host as the example does: a fresh game folder, the plug-in loaded as the
/// mod loader loads it, the game's HUD, and frames; each unloads the plug-in at its end.
/// </summary>
[Collection(nameof(PluginJobTests))]
public sealed class PluginJobTests : IDisposable
{
    /// <summary>
    /// This is read during field initialization, before the constructor body switches directories,
    /// so it still holds the caller's directory for Dispose to restore.
    /// </summary>
    private readonly string previousDirectory = Directory.GetCurrentDirectory();
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder, and
    /// Dispose deletes it.
    /// </summary>
    private readonly string gameFolder = Directory.CreateTempSubdirectory("game").FullName;
    private Plugin? plugin;
    private GameHost? hud;

    /// <summary>
    /// The settings-file assertions expect the plug-in's files under this folder, which the plug-in
    /// finds because the folder is now current.
    /// </summary>
    public PluginJobTests() => Directory.SetCurrentDirectory(gameFolder);

    private string ConfigFolder => Path.Combine(gameFolder, "BepInEx", "config");
    private string SettingsFile => Path.Combine(ConfigFolder, Plugin.PluginGuid + ".cfg");
    /// <summary>
    /// This is only valid after Start has run; before that it dereferences null.
    /// </summary>
    private GameHost Hud => hud!;

    public void Dispose()
    {
        // Destroying the plug-in's object is what unloads it, as the unload test shows, so the
        // next test starts from an unpatched game.
        if (plugin != null)
            UnityEngine.Object.Destroy(plugin.gameObject);
        if (hud != null)
            UnityEngine.Object.Destroy(hud.Root);
        // The observed character is static and would otherwise leak this test's HUD into the next
        // test.
        Character.observedCharacter = null;
        // The previous directory is restored before the delete, so the temp folder is no longer
        // the current directory when it is removed.
        Directory.SetCurrentDirectory(previousDirectory);
        Directory.Delete(gameFolder, true);
    }

    [Fact]
    public void Load_WritesEveryDefault_AndPatchesBothStartMethods()
    {
        Start();

        var settings = File.ReadAllLines(SettingsFile);
        // Each written setting is one "key = value" line, so twenty such lines means every default
        // was written on load.
        Assert.Equal(20, settings.Count(line => line.Contains(" = ")));
        Assert.Contains("RoundingMode = Balanced", settings);
        Assert.Contains("DecimalPlaces = 0", settings);
        Assert.Contains("VerboseLogging = false", settings);
        foreach (var type in new[] { typeof(StaminaBar), typeof(GUIManager) })
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(type, "Start")).Postfixes, patch => patch.owner == Plugin.PluginGuid);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LegacySettings_AreTakenOnlyOnAFirstRun(bool ownFileExists)
    {
        Directory.CreateDirectory(ConfigFolder);
        File.WriteAllText(Path.Combine(ConfigFolder, "com.StaminaStats.cfg"), string.Join("\n",
            "[Display]", "ShowPercentageSign = true", "StaminaFontSize = 24", "AfflictionFontSize = 20",
            "TextOutlineThickness = 0.2", "Enabled = false", "[Debug]", "VerboseLogging = true"));
        if (ownFileExists)
            File.WriteAllText(SettingsFile, "[Display]\nStaminaFontSize = 30\n");

        Start();

        // When the plug-in's own file exists, none of the legacy values apply; the 16, 0.1 and
        // false expected here are the plug-in's defaults.
        Assert.Equal(ownFileExists ? 30 : 24, Plugin.StaminaFontSize.Value);
        Assert.Equal(ownFileExists ? 16 : 20, Plugin.AfflictionFontSize.Value);
        Assert.Equal(ownFileExists ? 0.1f : 0.2f, Plugin.TextOutlineThickness.Value);
        Assert.Equal(!ownFileExists, Plugin.ShowPercentageSign.Value);
        Assert.Equal(!ownFileExists, Plugin.VerboseLogging.Value);
        Assert.True(Plugin.Enabled.Value);
        // On a first run the migrated legacy values are also written into the plug-in's own file.
        Assert.Contains(ownFileExists ? "StaminaFontSize = 30" : "StaminaFontSize = 24", File.ReadAllLines(SettingsFile));
    }

    [Fact]
    public void Attach_GivesOnlyTheManagersBarOneView()
    {
        // This bar is not under the GUI manager's HUD, so attaching must skip it.
        var strayBar = new GameObject("OtherBar", typeof(RectTransform)).AddComponent<StaminaBar>();

        Start();

        Assert.Single(Hud.Bar.GetComponentsInChildren<StaminaHudView>());
        Assert.Null(strayBar.GetComponent<StaminaHudView>());
        UnityEngine.Object.Destroy(strayBar.gameObject);
    }

    [Fact]
    public void StaminaAndBonus_AreRoundedToTheDecimalPlaces_WithThePercentSign()
    {
        Start();
        Plugin.DecimalPlaces.Value = 1;
        Plugin.ShowPercentageSign.Value = true;
        Hud.Character.data.currentStamina = 0.7346f;
        Hud.Character.data.extraStamina = 0.2f;

        // The settings change after load, so a few frames are needed for the values to refresh.
        Frames(4);

        // 0.7346 is 73.46 percent, and one decimal place rounds it to 73.5; the bonus of 0.2
        // becomes +20.0.
        Assert.Equal("73.5%", Hud.Label("StaminaValue").text);
        Assert.Equal("+20.0%", Hud.Label("BonusStaminaValue").text);
    }

    [Fact]
    public void Afflictions_ShowOnTheirSegments_AndOverlappingLabelsTakeDifferentLanes()
    {
        Start();
        Plugin.DecimalPlaces.Value = 2;
        Plugin.AfflictionLaneTransitionDuration.Value = 0f;
        Hud.Character.data.currentStamina = 0.5f;
        Hud.Character.refs.afflictions.currentStatuses[(int)CharacterAfflictions.StatusType.Cold] = 0.05f;
        Hud.Character.refs.afflictions.currentStatuses[(int)CharacterAfflictions.StatusType.Poison] = 0.04f;

        Frames(4);

        var cold = Hud.Label("ColdValue");
        var poison = Hud.Label("PoisonValue");
        Assert.Equal("5.00", cold.text);
        Assert.Equal("4.00", poison.text);
        Assert.False(Hud.Label("HungerValue").gameObject.activeSelf);
        // Stamina fills 300 of the bar's 600; cold spans 300 to 330, poison 330 to 354.
        Assert.Equal(315f, cold.rectTransform.anchoredPosition.x, 3);
        Assert.Equal(342f, poison.rectTransform.anchoredPosition.x, 3);
        Assert.Equal(-15f, cold.rectTransform.anchoredPosition.y, 3);
        // The two labels overlap horizontally, so poison drops one lane step below cold.
        Assert.Equal(-15f - HudLabelLayout.CalculateLaneStep(16f), poison.rectTransform.anchoredPosition.y, 3);
    }

    [Fact]
    public void ASettingChangedWhileRunning_ShowsOnTheNextFrame()
    {
        Start();
        Frames(4);

        // The change goes through the config's serialized-value path, the same path an edit to the
        // file takes.
        plugin!.Config.Find("DecimalPlaces")!.SetSerializedValue("2");
        Engine.RunFrame();

        // The host's full stamina, shown as 100 at the new two decimal places.
        Assert.Equal("100.00", Hud.Label("StaminaValue").text);
    }

    [Fact]
    public void Overlay_HidesWhileTheObservedCharacterIsDead()
    {
        Start();
        Hud.Character.data.dead = true;
        Engine.RunFrame();
        Assert.False(Hud.Overlay!.gameObject.activeSelf);

        Hud.Character.data.dead = false;
        Engine.RunFrame();
        Assert.True(Hud.Overlay!.gameObject.activeSelf);
    }

    [Fact]
    public void Unload_RemovesTheOverlay_AndALaterStartAttachesNothing()
    {
        Start();
        Assert.NotNull(Hud.Overlay);

        UnityEngine.Object.Destroy(plugin!.gameObject);
        // The overlay is gone at once, without waiting for a frame.
        Assert.Null(Hud.Overlay);
        // A HUD built after unload gets no overlay, even after its first frame.
        var later = GameHost.BuildHud();
        Engine.RunFrame();

        Assert.Null(later.Overlay);
        UnityEngine.Object.Destroy(later.Root);
    }

    [Fact]
    public void FailingUpdates_HideTheOverlay_AndOnlyThreeInARowStopTheView()
    {
        Start();
        // Sets NaN, then runs frames until the overlay hides (the first failure, up to 10 frames),
        // and then runs failures - 1 more frames, each of which is one more consecutive failure.
        bool AfterFailures(int failures)
        {
            // NaN stamina makes the rounding throw. Values refresh 20 times a second, so the first
            // failure comes with the next refresh; the hidden overlay then retries every frame.
            Hud.Character.data.currentStamina = float.NaN;
            for (var frame = 0; frame < 10 && Hud.Overlay!.gameObject.activeSelf; frame++)
                Engine.RunFrame();
            Frames(failures - 1);
            return Hud.Overlay!.gameObject.activeSelf;
        }

        bool AfterGoodFrames(int count)
        {
            Hud.Character.data.currentStamina = 0.5f;
            Frames(count);
            return Hud.Overlay!.gameObject.activeSelf;
        }

        // Two failures in a row followed by one good frame bring the overlay back, and this
        // happens twice.
        Assert.False(AfterFailures(2));
        Assert.True(AfterGoodFrames(1));
        Assert.False(AfterFailures(2));
        Assert.True(AfterGoodFrames(1));
        // Three failures in a row stop the view for good, so four good frames still leave the
        // overlay hidden.
        Assert.False(AfterFailures(3));
        Assert.False(AfterGoodFrames(4));
    }

    private void Start()
    {
        // The plug-in loads before the HUD exists, so its patches are in place when the HUD's
        // Start methods run on the following frame.
        plugin = GameHost.LoadPlugin();
        hud = GameHost.BuildHud();
        Engine.RunFrame();
    }

    private static void Frames(int count)
    {
        for (var frame = 0; frame < count; frame++)
            Engine.RunFrame();
    }
}
