/*
 * Draws numeric stamina, bonus stamina and per-affliction readouts over the game's stamina bar, on
 * a child canvas sorted just above the bar's canvas. Initialize builds the texts once and caches
 * the bar's affliction segments. After that, LateUpdate checks visibility each frame, reapplies
 * settings when their version changes, refreshes values at the configured rate and lays out
 * affliction labels every frame. Main stamina and affliction values are rounded together in one
 * packed pass, with per-item history so Balanced rounding can compare against the last results,
 * while bonus stamina is rounded on its own. Three update exceptions in a row stop all further
 * updates.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StaminaStatsTalvara
{
    internal sealed class StaminaHudView : MonoBehaviour
    {
        /// <summary>
        /// Cap on cached affliction segments; every per-affliction array below is sized from it.
        /// </summary>
        private const int MaximumAfflictions = 32;
        /// <summary>
        /// Gap and row tolerance handed to the lane assignment in LayoutAfflictionLabels.
        /// </summary>
        private const float LabelGap = 1f;
        private const float LabelRowTolerance = 1f;
        /// <summary>
        /// Multiplied by the decimal scale before it reaches Balanced rounding, so it is expressed
        /// in the same scaled units as the values being rounded.
        /// </summary>
        private const float RoundingChangeTolerance = 0.0001f;
        /// <summary>
        /// LateUpdate sets faulted once this many exceptions occur in a row; any successful update
        /// resets the count.
        /// </summary>
        private const int MaximumConsecutiveUpdateFailures = 3;

        /// <summary>
        /// Used when the bar's fill Image cannot be found.
        /// </summary>
        private static readonly Color FallbackMainColor = new Color(0.72f, 1f, 0.72f, 1f);
        private static readonly Color FallbackBonusColor = new Color(1f, 0.92f, 0.25f, 1f);

        /// <summary>
        /// Parallel per-affliction slots: index i in each array refers to the same cached segment,
        /// in the order CacheAffliction appended them.
        /// </summary>
        private readonly BarAffliction[] afflictions = new BarAffliction[MaximumAfflictions];
        private readonly RectTransform[] afflictionRects = new RectTransform[MaximumAfflictions];
        private readonly Image[] afflictionImages = new Image[MaximumAfflictions];
        private readonly TextMeshProUGUI[] afflictionTexts = new TextMeshProUGUI[MaximumAfflictions];
        private readonly PresentationState[] afflictionPresentationStates = new PresentationState[MaximumAfflictions];
        private readonly int[] roundedAfflictionValues = new int[MaximumAfflictions];
        /// <summary>
        /// Rounding arrays hold one extra slot: item 0 is main stamina and item i + 1 is affliction
        /// i. The ByItem arrays keep history per item. roundingValues, roundingResults and the
        /// previous* arrays are packed and hold only the items visible this refresh, and
        /// roundingItemIndexes maps each packed slot back to its item.
        /// </summary>
        private readonly int[] previousRoundedByItem = new int[MaximumAfflictions + 1];
        private readonly double[] roundingValues = new double[MaximumAfflictions + 1];
        private readonly int[] roundingResults = new int[MaximumAfflictions + 1];
        private readonly int[] previousRoundingResults = new int[MaximumAfflictions + 1];
        private readonly double[] previousExactRoundingValues = new double[MaximumAfflictions + 1];
        private readonly bool[] hasPreviousRoundingValues = new bool[MaximumAfflictions + 1];
        private readonly int[] roundingItemIndexes = new int[MaximumAfflictions + 1];
        private readonly MinimaxRounding.Remainder[] roundingWorkspace = new MinimaxRounding.Remainder[MaximumAfflictions + 1];
        private readonly double[] previousExactByItem = new double[MaximumAfflictions + 1];
        private readonly bool[] hasPreviousExactByItem = new bool[MaximumAfflictions + 1];
        /// <summary>
        /// Per-frame layout buffers, compacted to active labels only; activeAfflictionIndexes maps
        /// each compacted slot back to its affliction index.
        /// </summary>
        private readonly int[] activeAfflictionIndexes = new int[MaximumAfflictions];
        private readonly float[] labelCenters = new float[MaximumAfflictions];
        private readonly float[] labelWidths = new float[MaximumAfflictions];
        private readonly float[] labelBaseY = new float[MaximumAfflictions];
        private readonly int[] labelLanes = new int[MaximumAfflictions];
        private readonly int[] labelOrderWorkspace = new int[MaximumAfflictions];
        /// <summary>
        /// Three-entry workspace handed to HudLabelRowLayout.AssignLanes.
        /// </summary>
        private readonly float[] laneRightWorkspace = new float[3];
        /// <summary>
        /// Animated lane offsets, indexed by affliction rather than by compacted slot, so a label
        /// keeps its motion when other labels appear or disappear.
        /// </summary>
        private readonly float[] currentLaneOffsets = new float[MaximumAfflictions];
        private readonly float[] laneOffsetVelocities = new float[MaximumAfflictions];
        private readonly bool[] laneOffsetInitialized = new bool[MaximumAfflictions];

        private StaminaBar bar;
        /// <summary>
        /// Last observed character; a change resets rounding history and lane animation.
        /// </summary>
        private Character previousObservedCharacter;
        private RectTransform overlayRoot;
        private TextMeshProUGUI staminaText;
        private TextMeshProUGUI bonusText;
        private Image staminaImage;
        private Image bonusImage;
        /// <summary>
        /// Copy of the font material owned by this view; outline settings are written to it, and it
        /// is destroyed in OnDestroy.
        /// </summary>
        private Material sharedTextMaterial;
        private int afflictionCount;
        private int appliedSettingsVersion = -1;
        private RoundingMode appliedRoundingMode;
        /// <summary>
        /// Starts at -1 so the first ApplySettings always counts as a decimal change and clears
        /// rounding history.
        /// </summary>
        private int appliedDecimalPlaces = -1;
        private float nextValueRefreshTime;
        /// <summary>
        /// -1 forces lane assignment on the first layout.
        /// </summary>
        private int previousLabelLaneCount = -1;
        private int previousActiveLabelCount = -1;
        private bool initialized;
        /// <summary>
        /// Set after repeated failures; nothing in this class clears it.
        /// </summary>
        private bool faulted;
        private int consecutiveUpdateFailures;
        private PresentationState staminaPresentationState;
        private PresentationState bonusPresentationState;

        /// <summary>
        /// Can be called repeatedly. The first call builds the overlay, caches segments and forces
        /// settings. Later calls only append newly found segments and re-force settings when the
        /// count changed, so new labels get font size, padding and colours. Cached segments are
        /// never removed.
        /// </summary>
        internal void Initialize(StaminaBar sourceBar)
        {
            if (sourceBar == null)
                return;

            if (initialized)
            {
                int previousAfflictionCount = afflictionCount;
                CacheAfflictions();
                if (afflictionCount != previousAfflictionCount)
                    ApplySettings(force: true);
                return;
            }

            // bar must be set before BuildView and CacheAfflictions, which read it, and the texts
            // must exist before ApplySettings touches them.
            bar = sourceBar;
            BuildView();
            CacheAfflictions();
            ApplySettings(force: true);
            initialized = true;
            // Zero forces a value refresh on the first LateUpdate.
            nextValueRefreshTime = 0f;

            if (Plugin.VerboseLogging.Value)
            {
                Plugin.Log.LogInfo(string.Format(
                    "Attached numeric HUD to {0} with {1} affliction slots.",
                    bar.name,
                    afflictionCount));
            }
        }

        /// <summary>
        /// Runs after every Update of the frame, so it reads stamina and bar layout as they end up
        /// for that frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!initialized || faulted)
                return;

            try
            {
                UpdateOverlay();
                consecutiveUpdateFailures = 0;
            }
            catch (Exception exception)
            {
                // Hides the overlay so a half-updated readout is not left on screen; the next
                // frame tries again until the failure limit is reached.
                SetOverlayVisible(false);
                Plugin.ReportOnce("Stamina HUD update failed", exception);
                if (++consecutiveUpdateFailures >= MaximumConsecutiveUpdateFailures)
                {
                    faulted = true;
                    Plugin.ReportOnce("Stamina HUD disabled after repeated update failures", exception);
                }
            }
        }

        private void UpdateOverlay()
        {
            Character observed = Character.observedCharacter;
            // A different observed character makes the stored history meaningless, so rounding
            // history and lane animation restart and values refresh at once.
            if (!ReferenceEquals(previousObservedCharacter, observed))
            {
                previousObservedCharacter = observed;
                ResetRoundingHistory();
                for (int i = 0; i < afflictionCount; i++)
                    ResetLaneTransition(i);
                nextValueRefreshTime = 0f;
            }

            bool visible = ShouldBeVisible(observed);
            // Coming back from hidden also drops history, so Balanced rounding does not compare
            // against values from before the gap.
            if (visible && !overlayRoot.gameObject.activeSelf)
            {
                ResetRoundingHistory();
                nextValueRefreshTime = 0f;
            }
            SetOverlayVisible(visible);
            if (!visible)
                return;

            // Does nothing unless the settings version moved.
            ApplySettings(force: false);
            // Values refresh at ValueRefreshRate per second of unscaled time; a rate of 10
            // schedules the next refresh 0.1 s later. Layout still runs every frame, so labels
            // follow moving segments between refreshes.
            if (Time.unscaledTime >= nextValueRefreshTime)
            {
                UpdateValues(observed);
                nextValueRefreshTime = Time.unscaledTime + 1f / Plugin.ValueRefreshRate.Value;
            }

            LayoutAfflictionLabels();
        }

        /// <summary>
        /// Releases the copied material and the overlay hierarchy created in BuildView.
        /// </summary>
        private void OnDestroy()
        {
            if (sharedTextMaterial != null)
            {
                Destroy(sharedTextMaterial);
                sharedTextMaterial = null;
            }

            if (overlayRoot != null)
            {
                Destroy(overlayRoot.gameObject);
                overlayRoot = null;
            }
        }

        /// <summary>
        /// Creates a stretched child canvas covering the bar on the bar's layer. Its sorting is
        /// overridden to one above the parent canvas, so the text draws over the bar. Font and
        /// material come from the bar's morale-boost text when present, otherwise from TMP's
        /// default font.
        /// </summary>
        private void BuildView()
        {
            GameObject overlayObject = new GameObject("StaminaStatsTalvara", typeof(RectTransform), typeof(Canvas));
            overlayObject.layer = bar.gameObject.layer;
            overlayRoot = (RectTransform)overlayObject.transform;
            overlayRoot.SetParent(bar.transform, false);
            overlayRoot.anchorMin = Vector2.zero;
            overlayRoot.anchorMax = Vector2.one;
            overlayRoot.offsetMin = Vector2.zero;
            overlayRoot.offsetMax = Vector2.zero;
            overlayRoot.localScale = Vector3.one;

            Canvas overlayCanvas = overlayObject.GetComponent<Canvas>();
            Canvas parentCanvas = bar.GetComponentInParent<Canvas>();
            overlayCanvas.overrideSorting = true;
            if (parentCanvas != null)
            {
                overlayCanvas.sortingLayerID = parentCanvas.sortingLayerID;
                overlayCanvas.sortingOrder = parentCanvas.sortingOrder + 1;
            }

            TMP_FontAsset font = bar.moraleBoostText != null
                ? bar.moraleBoostText.font
                : TMP_Settings.defaultFontAsset;
            Material fontMaterial = bar.moraleBoostText != null
                ? bar.moraleBoostText.fontSharedMaterial
                : font != null ? font.material : null;
            if (fontMaterial != null)
            {
                // Copied so outline and face changes affect only this overlay's texts and leave
                // the game's shared material as it was.
                sharedTextMaterial = new Material(fontMaterial);
                sharedTextMaterial.name = "StaminaStatsTalvara Shared Text Material";
            }

            // Stamina text is pivoted at its bottom-right and bonus text at its bottom-left, both
            // anchored at the bar's left middle. UpdateStaminaLayout's x offsets of 20 and 26
            // therefore leave a 6-unit gap between them.
            staminaText = CreateText("StaminaValue", font, TextAlignmentOptions.BottomRight);
            ConfigureRect(staminaText.rectTransform, new Vector2(1f, 0f), new Vector2(0f, 0.5f));
            bonusText = CreateText("BonusStaminaValue", font, TextAlignmentOptions.BottomLeft);
            ConfigureRect(bonusText.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0.5f));

            // Fill images whose colours tint the numbers; when one is null, a fixed fallback
            // colour is used instead.
            staminaImage = bar.staminaBar != null ? bar.staminaBar.GetComponent<Image>() : null;
            bonusImage = bar.extraBar != null ? bar.extraBar.GetComponent<Image>() : null;
        }

        /// <summary>
        /// Appends up to MaximumAfflictions segments from the bar's list, then the petrify segment
        /// if it is not already among them; CacheAffliction skips nulls and duplicates.
        /// </summary>
        private void CacheAfflictions()
        {
            int sourceAfflictionCount = bar.afflictions != null
                ? Mathf.Min(bar.afflictions.Length, MaximumAfflictions)
                : 0;
            for (int i = 0; i < sourceAfflictionCount; i++)
                CacheAffliction(bar.afflictions[i]);

            if (bar.petrifyAffliction != null && !ContainsAffliction(bar.petrifyAffliction))
                CacheAffliction(bar.petrifyAffliction);

            int expectedAfflictions = (bar.afflictions != null ? bar.afflictions.Length : 0) +
                (bar.petrifyAffliction != null && !ContainsAffliction(bar.petrifyAffliction) ? 1 : 0);
            // Warns when segments exist beyond the cap; those segments get no label.
            if (expectedAfflictions > MaximumAfflictions)
            {
                Plugin.Log.LogWarning(string.Format(
                    "Only the first {0} affliction segments can be displayed.",
                    MaximumAfflictions));
            }
        }

        /// <summary>
        /// Labels take staminaText's font, so BuildView must have run first. Each label starts
        /// inactive and only appears once UpdateValues gives it a visible presentation.
        /// </summary>
        private void CacheAffliction(BarAffliction affliction)
        {
            if (affliction == null || afflictionCount >= MaximumAfflictions || ContainsAffliction(affliction))
                return;

            int index = afflictionCount++;
            afflictions[index] = affliction;
            // Uses the segment's own references first and falls back to components found on its
            // object.
            afflictionRects[index] = affliction.rtf != null
                ? affliction.rtf
                : affliction.GetComponent<RectTransform>();
            afflictionImages[index] = affliction.icon != null
                ? affliction.icon
                : affliction.GetComponentInChildren<Image>();

            TextMeshProUGUI label = CreateText(
                affliction.afflictionType.ToString() + "Value",
                staminaText.font,
                TextAlignmentOptions.Center);
            ConfigureRect(label.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
            label.gameObject.SetActive(false);
            afflictionTexts[index] = label;
        }

        private bool ContainsAffliction(BarAffliction candidate)
        {
            for (int i = 0; i < afflictionCount; i++)
            {
                if (afflictions[i] == candidate)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Every text shares sharedTextMaterial, so one SetFloat in ApplySettings changes the
        /// outline on all of them. Raycasts are off, so the overlay is not a raycast target for UI
        /// input.
        /// </summary>
        private TextMeshProUGUI CreateText(string name, TMP_FontAsset font, TextAlignmentOptions alignment)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform))
            {
                layer = bar.gameObject.layer
            };
            textObject.transform.SetParent(overlayRoot, false);

            TextMeshProUGUI text = textObject.AddComponent<TextMeshProUGUI>();
            text.raycastTarget = false;
            text.font = font;
            text.fontSharedMaterial = sharedTextMaterial;
            text.alignment = alignment;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.enableAutoSizing = false;
            text.fontStyle = FontStyles.Bold;
            text.text = string.Empty;
            return text;
        }

        /// <summary>
        /// Sets a point anchor and pivot with a placeholder 40 by 24 size; later SetRect calls give
        /// the real size.
        /// </summary>
        private static void ConfigureRect(RectTransform rect, Vector2 pivot, Vector2 anchor)
        {
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.sizeDelta = new Vector2(40f, 24f);
        }

        /// <summary>
        /// Visible only when the plugin is enabled, the bar is active, the observed character has
        /// data and is alive, this bar is the GUI manager's current bar, the HUD canvas is not
        /// disabled, and the stamina group's alpha is above 0.01. A missing HUD canvas or stamina
        /// group counts as visible.
        /// </summary>
        private bool ShouldBeVisible(Character observed)
        {
            if (!Plugin.Enabled.Value ||
                bar == null ||
                !bar.gameObject.activeInHierarchy ||
                observed == null ||
                observed.data == null ||
                observed.data.dead)
            {
                return false;
            }

            GUIManager manager = GUIManager.instance;
            if (manager == null || manager.bar != bar)
                return false;
            if (manager.hudCanvas != null && !manager.hudCanvas.enabled)
                return false;

            return manager.staminaCanvasGroup == null || manager.staminaCanvasGroup.alpha > 0.01f;
        }

        /// <summary>
        /// Unforced calls return early unless Plugin.DisplaySettingsVersion changed since the last
        /// apply.
        /// </summary>
        private void ApplySettings(bool force)
        {
            if (!force && appliedSettingsVersion == Plugin.DisplaySettingsVersion)
                return;
            appliedSettingsVersion = Plugin.DisplaySettingsVersion;

            RoundingMode roundingMode = Plugin.RoundingMode.Value;
            int decimalPlaces = Plugin.DecimalPlaces.Value;
            // Stored rounding results belong to the old mode and scale, so history is dropped when
            // either changes.
            if (roundingMode != appliedRoundingMode || decimalPlaces != appliedDecimalPlaces)
            {
                ResetRoundingHistory();
                appliedRoundingMode = roundingMode;
                appliedDecimalPlaces = decimalPlaces;
            }

            staminaText.fontSize = Plugin.StaminaFontSize.Value;
            bonusText.fontSize = Plugin.StaminaFontSize.Value;
            for (int i = 0; i < afflictionCount; i++)
                afflictionTexts[i].fontSize = Plugin.AfflictionFontSize.Value;

            // High contrast keeps the outline at least 0.16 thick: a setting of 0.1 becomes 0.16,
            // while 0.2 stays 0.2.
            float outlineWidth = Plugin.HighContrastMode.Value
                ? Mathf.Max(0.16f, Plugin.TextOutlineThickness.Value)
                : Plugin.TextOutlineThickness.Value;
            if (sharedTextMaterial != null)
            {
                // Makes sure the ShaderUtilities ID fields are initialized before they are read
                // below.
                ShaderUtilities.GetShaderPropertyIDs();
                if (sharedTextMaterial.HasProperty(ShaderUtilities.ID_OutlineWidth))
                    sharedTextMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, outlineWidth);
                if (sharedTextMaterial.HasProperty(ShaderUtilities.ID_OutlineColor))
                    sharedTextMaterial.SetColor(ShaderUtilities.ID_OutlineColor, Color.black);
                if (sharedTextMaterial.HasProperty(ShaderUtilities.ID_FaceColor))
                    sharedTextMaterial.SetColor(ShaderUtilities.ID_FaceColor, Color.white);
            }

            // Mesh padding is recomputed after the outline change, then layout and colours are
            // updated. The zero refresh time forces new values on the next frame.
            UpdateMeshPadding();
            UpdateStaminaLayout();
            UpdateColors();
            nextValueRefreshTime = 0f;
        }

        private void UpdateMeshPadding()
        {
            staminaText.UpdateMeshPadding();
            bonusText.UpdateMeshPadding();
            for (int i = 0; i < afflictionCount; i++)
                afflictionTexts[i].UpdateMeshPadding();
        }

        /// <summary>
        /// Both texts are as tall as the font size plus 8 (size 18 gives 26) and share the vertical
        /// offset.
        /// </summary>
        private void UpdateStaminaLayout()
        {
            float height = Plugin.StaminaFontSize.Value + 8f;
            SetRect(staminaText.rectTransform, 20f, Plugin.StaminaVerticalOffset.Value, 72f, height);
            SetRect(bonusText.rectTransform, 26f, Plugin.StaminaVerticalOffset.Value, 72f, height);
        }

        private void UpdateValues(Character observed)
        {
            // Values are rounded as integers in scaled units; ApplyPresentation divides by the
            // same scale to display them.
            int decimalPlaces = Plugin.DecimalPlaces.Value;
            int scale = NumericRounding.GetScale(decimalPlaces);
            RoundingMode mode = Plugin.RoundingMode.Value;

            // Stamina fields are multiplied by 100 for display as percentages, and negatives clamp
            // to 0.
            float mainValue = Mathf.Max(0f, observed.data.currentStamina * 100f);
            float bonusValue = Mathf.Max(0f, observed.data.extraStamina * 100f);
            bool hasAfflictions = observed.refs != null && observed.refs.afflictions != null;

            int roundingCount = 0;
            // Item 0 is the main value. When it is hidden, its history is cleared so it starts
            // fresh when shown again.
            if (Plugin.ShowStamina.Value)
                AddRoundingValue(ref roundingCount, 0, mainValue, decimalPlaces);
            else
                ClearRoundingItem(0);
            for (int i = 0; i < afflictionCount; i++)
            {
                BarAffliction affliction = afflictions[i];
                bool visible = Plugin.ShowAfflictions.Value && hasAfflictions &&
                               affliction != null && affliction.gameObject.activeInHierarchy;
                float value = 0f;
                if (visible)
                {
                    // Petrify uses petrifyAmount as it is, without the ×100 applied to other
                    // statuses.
                    value = affliction.isPetrify
                        ? Mathf.Max(0f, observed.data.petrifyAmount)
                        : Mathf.Max(0f, observed.refs.afflictions.GetCurrentStatus(affliction.afflictionType) * 100f);
                }

                if (visible)
                    AddRoundingValue(ref roundingCount, i + 1, value, decimalPlaces);
                else
                {
                    // Hidden afflictions lose their rounded value and history and are left out of
                    // the packed rounding set.
                    roundedAfflictionValues[i] = 0;
                    ClearRoundingItem(i + 1);
                }
            }

            if (roundingCount > 0)
            {
                // Balanced rounds all packed values together with MinimaxRounding, passing each
                // item's previous result and previous exact value plus the scaled change
                // tolerance.
                if (mode == RoundingMode.Balanced)
                {
                    MinimaxRounding.RoundInto(
                        roundingValues,
                        roundingCount,
                        roundingResults,
                        roundingWorkspace,
                        previousRoundingResults,
                        previousExactRoundingValues,
                        hasPreviousRoundingValues,
                        RoundingChangeTolerance * scale,
                        true);
                }
                else
                {
                    for (int i = 0; i < roundingCount; i++)
                    {
                        // Each value is rounded on its own here. Standard rounds halves away from
                        // zero (456.5 becomes 457), and Truncate floors (456.9 becomes 456).
                        roundingResults[i] = mode == RoundingMode.Truncate
                            ? (int)Math.Floor(roundingValues[i])
                            : (int)Math.Round(roundingValues[i], MidpointRounding.AwayFromZero);
                    }
                }

                // Writes results back to per-item history, which is what the next refresh compares
                // against. Affliction items also fill roundedAfflictionValues.
                for (int i = 0; i < roundingCount; i++)
                {
                    int itemIndex = roundingItemIndexes[i];
                    int rounded = roundingResults[i];
                    previousRoundedByItem[itemIndex] = rounded;
                    if (itemIndex > 0)
                        roundedAfflictionValues[itemIndex - 1] = rounded;
                }
            }

            // Main stamina reads back from item 0's history, which holds the value just rounded
            // whenever stamina is shown.
            HudValuePresentation mainPresentation = HudValuePresentation.Create(
                Plugin.ShowStamina.Value ? previousRoundedByItem[0] : 0,
                Plugin.ShowStamina.Value,
                sourceVisible: true,
                Plugin.ShowZeroValues.Value);
            ApplyPresentation(staminaText, mainPresentation, bonus: false, decimalPlaces, ref staminaPresentationState);

            // Bonus stamina is outside the joint rounding, so Balanced falls back to Standard for
            // it.
            RoundingMode bonusMode = mode == RoundingMode.Balanced ? RoundingMode.Standard : mode;
            HudValuePresentation bonusPresentation = HudValuePresentation.Create(
                NumericRounding.RoundIndependent(bonusValue, decimalPlaces, bonusMode),
                Plugin.ShowBonusStamina.Value,
                sourceVisible: true,
                Plugin.ShowZeroValues.Value);
            ApplyPresentation(bonusText, bonusPresentation, bonus: true, decimalPlaces, ref bonusPresentationState);

            for (int i = 0; i < afflictionCount; i++)
            {
                BarAffliction affliction = afflictions[i];
                // available is passed as sourceVisible, while the main and bonus texts always pass
                // true.
                bool available = hasAfflictions && affliction != null && affliction.gameObject.activeInHierarchy;
                HudValuePresentation presentation = HudValuePresentation.Create(
                    roundedAfflictionValues[i],
                    Plugin.ShowAfflictions.Value,
                    available,
                    Plugin.ShowZeroValues.Value);
                ApplyPresentation(afflictionTexts[i], presentation, false, decimalPlaces, ref afflictionPresentationStates[i]);
            }

            // Colours are refreshed with every value update, so they follow tint changes on the
            // bar's images.
            UpdateColors();
        }

        /// <summary>
        /// Appends one item to the packed set. The packed previous slots receive that item's
        /// history, then the item's exact history is replaced with the new scaled value for the
        /// next refresh. Its previous rounded value stays in place until results are written back
        /// in UpdateValues.
        /// </summary>
        private void AddRoundingValue(ref int count, int itemIndex, float value, int decimalPlaces)
        {
            double scaledValue = NumericRounding.Scale(value, decimalPlaces);
            roundingValues[count] = scaledValue;
            roundingItemIndexes[count] = itemIndex;
            previousRoundingResults[count] = previousRoundedByItem[itemIndex];
            previousExactRoundingValues[count] = previousExactByItem[itemIndex];
            hasPreviousRoundingValues[count] = hasPreviousExactByItem[itemIndex];
            previousExactByItem[itemIndex] = scaledValue;
            hasPreviousExactByItem[itemIndex] = true;
            count++;
        }

        /// <summary>
        /// Forgets an item, so its next appearance has no previous value to compare with.
        /// </summary>
        private void ClearRoundingItem(int itemIndex)
        {
            previousRoundedByItem[itemIndex] = 0;
            previousExactByItem[itemIndex] = 0d;
            hasPreviousExactByItem[itemIndex] = false;
        }

        private void ResetRoundingHistory()
        {
            Array.Clear(previousRoundedByItem, 0, previousRoundedByItem.Length);
            Array.Clear(previousExactByItem, 0, previousExactByItem.Length);
            Array.Clear(hasPreviousExactByItem, 0, hasPreviousExactByItem.Length);
        }

        /// <summary>
        /// Shows or hides the text and rebuilds it only when kind, value, percentage sign or
        /// decimal places differ from the cached state. Hidden presentations are still recorded, so
        /// the cache is compared against them when the text comes back.
        /// </summary>
        private static void ApplyPresentation(
            TextMeshProUGUI text,
            HudValuePresentation presentation,
            bool bonus,
            int decimalPlaces,
            ref PresentationState state)
        {
            bool visible = presentation.IsVisible;
            if (text.gameObject.activeSelf != visible)
                text.gameObject.SetActive(visible);

            bool percentage = Plugin.ShowPercentageSign.Value;
            if (!visible)
            {
                state.Set(presentation, percentage, decimalPlaces);
                return;
            }

            if (state.Matches(presentation, percentage, decimalPlaces))
                return;

            // Converts the scaled integer back to display units before formatting.
            float displayedValue = presentation.Value / (float)NumericRounding.GetScale(decimalPlaces);
            // Only 0, 1 or 2 decimal places have formats. Any other count throws, which LateUpdate
            // catches and counts as a failure.
            switch (decimalPlaces)
            {
                case 0:
                    // Bonus values get a leading plus sign. With percentage on, a value of 45 at 0
                    // decimals reads 45% for the main text and +45% for the bonus.
                    text.SetText(
                        percentage
                            ? bonus ? "+{0:0}%" : "{0:0}%"
                            : bonus ? "+{0:0}" : "{0:0}",
                        displayedValue);
                    break;
                case 1:
                    text.SetText(
                        percentage
                            ? bonus ? "+{0:0.0}%" : "{0:0.0}%"
                            : bonus ? "+{0:0.0}" : "{0:0.0}",
                        displayedValue);
                    break;
                case 2:
                    text.SetText(
                        percentage
                            ? bonus ? "+{0:0.00}%" : "{0:0.00}%"
                            : bonus ? "+{0:0.00}" : "{0:0.00}",
                        displayedValue);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(decimalPlaces));
            }

            state.Set(presentation, percentage, decimalPlaces);
        }

        /// <summary>
        /// The index passed along spreads hues: 0 for main, 1 for bonus, and 2 onward for
        /// afflictions.
        /// </summary>
        private void UpdateColors()
        {
            staminaText.color = ResolveTextColor(staminaImage, FallbackMainColor, 0);
            bonusText.color = ResolveTextColor(bonusImage, FallbackBonusColor, 1);

            for (int i = 0; i < afflictionCount; i++)
                afflictionTexts[i].color = ResolveTextColor(afflictionImages[i], CreateFallbackStatusColor(i), i + 2);
        }

        /// <summary>
        /// Unless following the game's colourblind mode, this shifts hue by 0.011 per index
        /// (affliction 0, at index 2, moves by 0.022), raises saturation by 15% capped at 1, and
        /// lifts brightness to at least 0.8. It then blends toward white by HudTextColor's amount
        /// and sets alpha to the HUD opacity.
        /// </summary>
        private static Color ResolveTextColor(Image image, Color fallback, int index)
        {
            Color color = image != null ? image.color : fallback;
            if (!Plugin.FollowGameColorblindMode.Value)
            {
                Color.RGBToHSV(color, out float hue, out float saturation, out float value);
                hue = Mathf.Repeat(hue + index * 0.011f, 1f);
                color = Color.HSVToRGB(hue, Mathf.Clamp01(saturation * 1.15f), Mathf.Max(0.8f, value));
            }

            float whiteBlend = HudTextColor.GetWhiteBlend(
                color.r,
                color.g,
                color.b,
                Plugin.HighContrastMode.Value);
            color = Color.Lerp(color, Color.white, whiteBlend);
            color.a = Plugin.HudOpacity.Value;
            return color;
        }

        /// <summary>
        /// Hues step by 0.618034 and wrap. Index 0 gives hue 0, 1 gives 0.618034, and 2 gives
        /// 1.236068, which wraps to 0.236068.
        /// </summary>
        private static Color CreateFallbackStatusColor(int index)
        {
            return Color.HSVToRGB(Mathf.Repeat(index * 0.618034f, 1f), 0.68f, 1f);
        }

        /// <summary>
        /// Runs every visible frame. It collects labels that are shown and whose segment is active
        /// into compacted arrays in overlay-local space. Lane assignment reruns only when an index,
        /// position, width, count or the lane setting changed. Each label is then eased toward its
        /// lane offset and placed.
        /// </summary>
        private void LayoutAfflictionLabels()
        {
            int activeLabelCount = 0;
            int laneCount = Plugin.MaxAfflictionLabelLanes.Value;
            bool labelsChanged = laneCount != previousLabelLaneCount;
            for (int i = 0; i < afflictionCount; i++)
            {
                TextMeshProUGUI label = afflictionTexts[i];
                RectTransform rect = afflictionRects[i];
                BarAffliction affliction = afflictions[i];

                // An inactive segment hides its label right away, without waiting for the next
                // value refresh, and forgets its lane animation.
                if (affliction == null || !affliction.gameObject.activeInHierarchy)
                {
                    ResetLaneTransition(i);
                    if (label.gameObject.activeSelf)
                        label.gameObject.SetActive(false);
                    continue;
                }

                // Labels hidden by their presentation, or without a rect, drop their lane motion
                // so they snap into place when shown again.
                if (!label.gameObject.activeSelf || rect == null)
                {
                    ResetLaneTransition(i);
                    continue;
                }

                // The segment's centre is converted from its own space into the overlay root's
                // local space, where the labels are positioned.
                Vector3 worldCenter = rect.TransformPoint(rect.rect.center);
                Vector3 localCenter = overlayRoot.InverseTransformPoint(worldCenter);
                float width = Mathf.Max(1f, label.preferredWidth);
                // Compared against last frame's values in the same compacted slot before they are
                // overwritten.
                labelsChanged |= activeAfflictionIndexes[activeLabelCount] != i ||
                                 labelCenters[activeLabelCount] != localCenter.x ||
                                 labelBaseY[activeLabelCount] != localCenter.y ||
                                 labelWidths[activeLabelCount] != width;
                activeAfflictionIndexes[activeLabelCount] = i;
                labelCenters[activeLabelCount] = localCenter.x;
                labelBaseY[activeLabelCount] = localCenter.y;
                labelWidths[activeLabelCount] = width;
                activeLabelCount++;
            }

            labelsChanged |= activeLabelCount != previousActiveLabelCount;
            previousActiveLabelCount = activeLabelCount;
            previousLabelLaneCount = laneCount;
            // Change tracking is stored before this return, so a later frame that has labels again
            // sees a count change.
            if (activeLabelCount == 0)
                return;

            if (labelsChanged)
            {
                HudLabelRowLayout.AssignLanes(
                    labelCenters,
                    labelWidths,
                    labelBaseY,
                    activeLabelCount,
                    laneCount,
                    LabelGap,
                    LabelRowTolerance,
                    labelLanes,
                    labelOrderWorkspace,
                    laneRightWorkspace);
            }
            float labelHeight = Plugin.AfflictionFontSize.Value + 8f;
            float laneStep = HudLabelLayout.CalculateLaneStep(Plugin.AfflictionFontSize.Value);
            // Lanes stack in the direction of the vertical offset: zero or negative offsets push
            // extra lanes down, positive ones push them up.
            float laneDirection = Plugin.AfflictionVerticalOffset.Value <= 0f ? -1f : 1f;
            float laneTransition = Plugin.AfflictionLaneTransitionDuration.Value;
            for (int i = 0; i < activeLabelCount; i++)
            {
                int labelIndex = activeAfflictionIndexes[i];
                // For example, lane 2 with a step of 20 targets 40 units, negated when stacking
                // downward.
                float targetLaneOffset = laneDirection * labelLanes[i] * laneStep;
                // The first placement, or a transition time of 0 or less, snaps straight to the
                // target.
                if (!laneOffsetInitialized[labelIndex] || laneTransition <= 0f)
                {
                    currentLaneOffsets[labelIndex] = targetLaneOffset;
                    laneOffsetVelocities[labelIndex] = 0f;
                    laneOffsetInitialized[labelIndex] = true;
                }
                else
                {
                    // SmoothDamp on unscaled time keeps easing while game time is slowed or
                    // stopped. Within 0.01 of the target, the offset snaps and its velocity
                    // resets.
                    currentLaneOffsets[labelIndex] = Mathf.SmoothDamp(
                        currentLaneOffsets[labelIndex],
                        targetLaneOffset,
                        ref laneOffsetVelocities[labelIndex],
                        laneTransition,
                        float.PositiveInfinity,
                        Time.unscaledDeltaTime);
                    if (Mathf.Abs(currentLaneOffsets[labelIndex] - targetLaneOffset) <= 0.01f)
                    {
                        currentLaneOffsets[labelIndex] = targetLaneOffset;
                        laneOffsetVelocities[labelIndex] = 0f;
                    }
                }

                float y = labelBaseY[i] + Plugin.AfflictionVerticalOffset.Value + currentLaneOffsets[labelIndex];
                // Box width is the preferred width plus 8, held between 32 and 88: a width of 20
                // gives 32, 50 gives 58 and 100 gives 88.
                SetRect(
                    afflictionTexts[labelIndex].rectTransform,
                    labelCenters[i],
                    y,
                    Mathf.Clamp(labelWidths[i] + 8f, 32f, 88f),
                    labelHeight);
            }
        }

        /// <summary>
        /// Makes the next layout snap this label straight to its target lane.
        /// </summary>
        private void ResetLaneTransition(int index)
        {
            currentLaneOffsets[index] = 0f;
            laneOffsetVelocities[index] = 0f;
            laneOffsetInitialized[index] = false;
        }

        /// <summary>
        /// Skips writes that would move or resize by 0.01 or less, so unchanged rects are not
        /// reassigned every frame.
        /// </summary>
        private static void SetRect(RectTransform rect, float x, float y, float width, float height)
        {
            Vector2 position = rect.anchoredPosition;
            if (Mathf.Abs(position.x - x) > 0.01f || Mathf.Abs(position.y - y) > 0.01f)
                rect.anchoredPosition = new Vector2(x, y);

            Vector2 size = rect.sizeDelta;
            if (Mathf.Abs(size.x - width) > 0.01f || Mathf.Abs(size.y - height) > 0.01f)
                rect.sizeDelta = new Vector2(width, height);
        }

        private void SetOverlayVisible(bool visible)
        {
            if (overlayRoot != null && overlayRoot.gameObject.activeSelf != visible)
                overlayRoot.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Last text written to one label. The default has initialized false, so the first Matches
        /// fails and the first visible presentation is always written.
        /// </summary>
        private struct PresentationState
        {
            private HudValueKind kind;
            private int value;
            private bool percentage;
            private int decimalPlaces;
            private bool initialized;

            internal bool Matches(HudValuePresentation presentation, bool showPercentage, int displayedDecimalPlaces)
            {
                return initialized &&
                       kind == presentation.Kind &&
                       value == presentation.Value &&
                       percentage == showPercentage &&
                       decimalPlaces == displayedDecimalPlaces;
            }

            internal void Set(HudValuePresentation presentation, bool showPercentage, int displayedDecimalPlaces)
            {
                kind = presentation.Kind;
                value = presentation.Value;
                percentage = showPercentage;
                decimalPlaces = displayedDecimalPlaces;
                initialized = true;
            }
        }
    }
}
