// Plays the mod loader and the game for the plug-in: loads it, builds the game's HUD from the
// stand-ins in stubs/, and runs frames while commands from standard input change the game.
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using StaminaStatsTalvara;
using TMPro;
using UnityEngine;

var plugin = GameHost.LoadPlugin();
var host = GameHost.BuildHud();
// The first frame runs the game's Start methods, where the plug-in's patches attach its view.
Engine.RunFrame();

string? line;
while ((line = Console.ReadLine()) != null)
{
    // Empty entries are dropped, so extra spaces between words do no harm, and a blank or
    // all-space line gives no words and is skipped.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    if (words[0] == "quit")
        break;
    // Only bad-value exceptions are caught here. The parsers used in Run throw FormatException for
    // text they cannot read, so a typo prints one message and the loop goes on to the next line.
    try
    {
        Run(words);
    }
    catch (Exception exception) when (exception is FormatException || exception is OverflowException)
    {
        Console.WriteLine($"bad value in: {line}");
    }
}

// The loader destroys the plug-in's object when the game closes.
UnityEngine.Object.Destroy(plugin.gameObject);
// Destroying the plug-in's object stands for the game closing; these two lines report whether its
// overlay and its Harmony patches outlived it.
Console.WriteLine(host.Overlay == null ? "overlay: gone" : $"overlay: still there, {host.Labels.Count()} labels");
Console.WriteLine(Harmony.HasAnyPatches(Plugin.PluginGuid) ? "patches: still in place" : "patches: none");

void Run(string[] words)
{
    var data = host.Character.data;
    // The command word and the word count are matched together, so a known command with the wrong
    // number of arguments, such as "stamina" alone, falls to the default case and is reported as
    // unknown.
    switch (words[0], words.Length)
    {
        case ("stamina", 2): data.currentStamina = Number(words[1]); break;
        case ("bonus", 2): data.extraStamina = Number(words[1]); break;
        case ("status", 3):
            // Enum.TryParse ignores case and also accepts a number, so "cold" and "2" both give
            // Cold. The StatusTypes check then refuses petrify, which has its own command, and any
            // number outside the enum such as 99.
            if (!Enum.TryParse(words[1], true, out CharacterAfflictions.StatusType type) || !GameHost.StatusTypes.Contains(type))
                throw new FormatException();
            host.Character.refs.afflictions.currentStatuses[(int)type] = Number(words[2]);
            break;
        case ("petrify", 2): data.petrifyAmount = Number(words[1]); break;
        case ("dead", 2): data.dead = Flag(words[1]); break;
        case ("hud", 2): host.HudCanvas.enabled = Flag(words[1]); break;
        case ("fade", 2): host.StaminaGroup.alpha = Number(words[1]); break;
        case ("set", 3):
            // As an in-game settings menu would: through the plug-in's own Config.
            var entry = plugin.Config.Find(words[1]);
            if (entry == null)
                Console.WriteLine($"unknown setting: {words[1]}");
            else
                entry.SetSerializedValue(words[2]);
            break;
        case ("frame", 1):
        case ("frame", 2):
            // With no count, one frame runs; a count of zero or less runs none but still prints
            // the overlay.
            var frames = words.Length == 2 ? int.Parse(words[1], CultureInfo.InvariantCulture) : 1;
            for (var frame = 0; frame < frames; frame++)
                Engine.RunFrame();
            PrintOverlay();
            break;
        default:
            Console.WriteLine($"unknown command: {string.Join(' ', words)}");
            break;
    }
}

void PrintOverlay()
{
    var overlay = host.Overlay;
    if (overlay == null)
    {
        Console.WriteLine("overlay: none");
        return;
    }

    var material = host.Labels.First().fontSharedMaterial;
    Console.WriteLine(FormattableString.Invariant(
        $"overlay: {(overlay.gameObject.activeSelf ? "shown" : "hidden")}, outline {material?.GetFloat(ShaderUtilities.ID_OutlineWidth):0.00}"));
    foreach (var label in host.Labels)
    {
        var rect = label.rectTransform;
        var color = label.color;
        Console.WriteLine(FormattableString.Invariant(
            $"  {label.name,-18} {(label.gameObject.activeInHierarchy ? "shown " : "hidden")} {"\"" + label.text + "\"",-9} at ({rect.anchoredPosition.x:0.0}, {rect.anchoredPosition.y:0.0}) size {rect.sizeDelta.x:0.0}x{rect.sizeDelta.y:0.0} font {label.fontSize:0} colour ({color.r:0.00}, {color.g:0.00}, {color.b:0.00}, {color.a:0.00})"));
    }
}

// Invariant culture makes "0.5" parse the same on every machine; text that is not a number throws
// FormatException, which the loop reports.
static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

static bool Flag(string text) => text switch
{
    "0" => false,
    "1" => true,
    _ => throw new FormatException(),
};
