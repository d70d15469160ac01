using System;
using System.Collections.Generic;
using System.Linq;
using StaminaStatsTalvara;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The host's part, from the stand-ins in stubs/: the mod loader's loading of the plug-in, and the
/// game's HUD with its stamina bar, affliction segments and observed character.
/// </summary>
public sealed class GameHost
{
    public const string OverlayName = "StaminaStatsTalvara";

    private GameHost()
    {
        Root = new GameObject("HUD", typeof(RectTransform), typeof(Canvas));
        HudCanvas = Root.GetComponent<Canvas>()!;
        var group = Child("StaminaGroup", Root);
        StaminaGroup = group.AddComponent<CanvasGroup>();
        var barObject = Child("StaminaBar", group);
        ((RectTransform)barObject.transform).sizeDelta = new Vector2(600f, 30f);
        Bar = barObject.AddComponent<StaminaBar>();
        Bar.staminaBar = WithImage(Child("Stamina", barObject), new Color(0.3f, 0.8f, 0.3f, 1f)).rectTransform;
        Bar.extraBar = WithImage(Child("Extra", barObject), new Color(0.95f, 0.85f, 0.2f, 1f)).rectTransform;

        // The game's font material, which the plug-in copies for its own texts.
        ShaderUtilities.GetShaderPropertyIDs();
        var fontMaterial = new Material { name = "Game Font Material" };
        fontMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, 0f);
        fontMaterial.SetColor(ShaderUtilities.ID_OutlineColor, Color.black);
        fontMaterial.SetColor(ShaderUtilities.ID_FaceColor, Color.white);
        Bar.moraleBoostText = Child("MoraleBoostText", barObject).AddComponent<TextMeshProUGUI>();
        Bar.moraleBoostText.font = new TMP_FontAsset { name = "Game Font", material = fontMaterial };
        Bar.moraleBoostText.fontSharedMaterial = fontMaterial;

        var types = StatusTypes;
        Bar.afflictions = types.Select((type, index) => Segment(type.ToString(), barObject, type, (float)index / (types.Length + 1))).ToArray();
        Bar.petrifyAffliction = Segment("Petrify", barObject, CharacterAfflictions.StatusType.Petrify, (float)types.Length / (types.Length + 1));
        Bar.petrifyAffliction.isPetrify = true;

        Manager = Child("GUIManager", Root).AddComponent<GUIManager>();
        Manager.bar = Bar;
        Manager.hudCanvas = HudCanvas;
        Manager.staminaCanvasGroup = StaminaGroup;

        Character = new Character();
        Character.data.currentStamina = 1f;
        Character.observedCharacter = Character;
    }

    /// <summary>The statuses that have a segment of their own: all but petrify.</summary>
    public static CharacterAfflictions.StatusType[] StatusTypes { get; } = ((CharacterAfflictions.StatusType[])Enum.GetValues(typeof(CharacterAfflictions.StatusType)))
        .Where(type => type != CharacterAfflictions.StatusType.Petrify)
        .ToArray();

    public GameObject Root { get; }
    public Canvas HudCanvas { get; }
    public CanvasGroup StaminaGroup { get; }
    public StaminaBar Bar { get; }
    public GUIManager Manager { get; }
    public Character Character { get; }

    /// <summary>The plug-in's overlay under the bar, or null once it is gone.</summary>
    public Transform? Overlay => Bar.transform.Find(OverlayName);

    public IEnumerable<TextMeshProUGUI> Labels =>
        Overlay?.GetComponentsInChildren<TextMeshProUGUI>() ?? Enumerable.Empty<TextMeshProUGUI>();

    /// <summary>Loads the plug-in as the mod loader does: its component on an object of its own.</summary>
    public static Plugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    public static GameHost BuildHud() => new GameHost();

    public TextMeshProUGUI Label(string name) => Labels.Single(label => label.name == name);

    private static GameObject Child(string name, GameObject parent)
    {
        var child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static Image WithImage(GameObject target, Color color)
    {
        var image = target.AddComponent<Image>();
        image.color = color;
        return image;
    }

    /// <summary>A segment with an icon of its own colour, hidden until the bar lays it out.</summary>
    private static BarAffliction Segment(string name, GameObject barObject, CharacterAfflictions.StatusType type, float hue)
    {
        var segmentObject = Child(name, barObject);
        segmentObject.SetActive(false);
        var segment = segmentObject.AddComponent<BarAffliction>();
        segment.afflictionType = type;
        segment.rtf = (RectTransform)segmentObject.transform;
        segment.icon = WithImage(Child("Icon", segmentObject), Color.HSVToRGB(hue, 0.8f, 0.9f));
        return segment;
    }
}
