// Stand-in for the game's HUD classes that src/ uses, in the global namespace as there: a plain
// replacement written from src/'s calls, not the game's code. The stamina bar lays out its
// affliction segments from the observed character each frame; nothing is drawn.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class GUIManager : MonoBehaviour
{
    public static GUIManager? instance;

    public StaminaBar? bar;
    public Canvas? hudCanvas;
    public CanvasGroup? staminaCanvasGroup;

    private void Awake() => instance = this;

    private void Start()
    {
    }
}

public sealed class StaminaBar : MonoBehaviour
{
    public RectTransform? staminaBar;
    public RectTransform? extraBar;
    public TextMeshProUGUI? moraleBoostText;
    public BarAffliction[]? afflictions;
    public BarAffliction? petrifyAffliction;

    private void Start()
    {
    }

    /// <summary>
    /// Lays out the segments behind the stamina fill: a segment is shown while its status is above
    /// zero, as wide as its share of the bar, and placed after the one before.
    /// </summary>
    private void Update()
    {
        var character = Character.observedCharacter;
        if (character == null)
            return;

        var barSize = ((RectTransform)transform).sizeDelta;
        var segments = afflictions ?? new BarAffliction[0];
        var x = Mathf.Max(0f, character.data.currentStamina) * barSize.x;
        foreach (var segment in segments)
            x = Place(segment, character.refs.afflictions.GetCurrentStatus(segment.afflictionType), x, barSize);
        // Petrify is kept on the scale it is shown on, 0 to 100.
        if (petrifyAffliction != null && System.Array.IndexOf(segments, petrifyAffliction) < 0)
            Place(petrifyAffliction, character.data.petrifyAmount / 100f, x, barSize);
    }

    private static float Place(BarAffliction segment, float share, float x, Vector2 barSize)
    {
        segment.gameObject.SetActive(share > 0f);
        if (share <= 0f || segment.rtf == null)
            return x;

        var width = share * barSize.x;
        segment.rtf.pivot = new Vector2(0f, 0.5f);
        segment.rtf.anchoredPosition = new Vector2(x, 0f);
        segment.rtf.sizeDelta = new Vector2(width, barSize.y);
        return x + width;
    }
}

public sealed class BarAffliction : MonoBehaviour
{
    public RectTransform? rtf;
    public Image? icon;
    public CharacterAfflictions.StatusType afflictionType;
    public bool isPetrify;
}

public sealed class Character
{
    public static Character? observedCharacter;

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
}

public sealed class CharacterData
{
    public bool dead;
    /// <summary>Stamina and bonus stamina as fractions of the bar: 0.734 is 73.4.</summary>
    public float currentStamina;
    public float extraStamina;
    /// <summary>On the scale it is shown on, 0 to 100.</summary>
    public float petrifyAmount;
}

public sealed class CharacterRefs
{
    public CharacterAfflictions afflictions = new CharacterAfflictions();
}

public sealed class CharacterAfflictions
{
    public enum StatusType
    {
        Injury,
        Hunger,
        Cold,
        Heat,
        Poison,
        Drowsy,
        Curse,
        /// <summary>Carried by the petrify segment, whose amount is CharacterData.petrifyAmount.</summary>
        Petrify,
    }

    /// <summary>Each status as a fraction of the bar, indexed by StatusType.</summary>
    public readonly float[] currentStatuses = new float[System.Enum.GetValues(typeof(StatusType)).Length];

    public float GetCurrentStatus(StatusType type) => currentStatuses[(int)type];
}
