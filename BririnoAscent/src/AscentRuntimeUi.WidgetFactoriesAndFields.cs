/*
 * Builds uGUI widgets in code (buttons, sliders, toggles and input fields) from shared panel, rect
 * and text helpers, and holds the fixed-size slot arrays that keep one reference per card, role,
 * boon or setting row. Static flags read once from command-line arguments switch development
 * review behaviours on. Unity lifecycle handlers undo display changes and detach static event
 * handlers. A set of layout, focus and readability checks adds to a case counter and a running
 * pass flag passed by ref, so a single failed case keeps the whole sweep failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace Bririno.Ascent {
  public sealed partial class AscentRuntimeUi : MonoBehaviour {
    private readonly Button[] heroCardButtons = new Button[3];
    private string controllerDiagnosticBuild = "local";
    string diagnosticLastClick = "NONE";
    private string resultSeedSelectionLabel = "다음 탐험 시드 변경";
    private string resultRestartSelectionLabel = "새 탐험 시작";
    /// <summary>
    /// Casting -1 yields a value that compares unequal to any language whose underlying value is
    /// not -1, so the first comparison against a real language always sees a change.
    /// </summary>
    private GameLanguage captionLanguage = (GameLanguage)(-1);
    /// <summary>
    /// Creates a tinted panel, adds a Button whose highlight is 20% toward white and whose press is
    /// 25% toward black, and returns the stretched label through the out parameter so callers can
    /// set its text.
    /// </summary>
    static Button CreateButton(string name, Transform parent, Color color, out Text label) {
      var panel = CreatePanel(name, parent, color);
      var button = panel.gameObject.AddComponent<Button>(); var same = button;
      // The click handler finds the owning runtime UI by walking up the hierarchy at click time,
      // so this static factory needs no instance; when the lookup returns null, nothing is
      // recorded.
      button.onClick.AddListener(() => {
        same.GetComponentInParent<AscentRuntimeUi>()?.RecordDiagnosticClick(name);
      });
      // ColorBlock is a struct, so it is copied, edited and assigned back; editing button.colors
      // in place would not change the button.
      var colors = button.colors;
      colors.highlightedColor = Color.Lerp(color, Color.white, .2f);
      colors.pressedColor = Color.Lerp(color, Color.black, .25f);
      colors.disabledColor = new(.12f, .14f, .2f, .72f); button.colors = colors;
      label = CreateText("Label", panel, 18, TextAnchor.MiddleCenter, Color.white, true);
      label.font = AscentUiFonts.Emphasis;
      Stretch(label.rectTransform, 4); return button;
    }
    /// <summary>
    /// Moves the tint onto the background image at alpha .96 and keeps normalColor white, so the
    /// colour-block multiply leaves the resting colour as set. Highlight is white lerped 18% toward
    /// the tint: for pure red (1,0,0) that gives (1,.82,.82). Press is a flat grey of about .78.
    /// </summary>
    static void SetButtonColor(Button button, Color color) {
      // The pattern match removes C# null, and the second test also rejects a destroyed Image,
      // which Unity's overloaded equality reports as null.
      if (button.GetComponent<Image>() is Image background && background != null)
        background.color = new Color(color.r, color.g, color.b, .96f);
      var colors = button.colors;
      colors.normalColor = Color.white;
      colors.highlightedColor = Color.Lerp(Color.white, color, .18f);
      colors.pressedColor = Color.Lerp(Color.white, Color.black, .22f);
      button.colors = colors;
    }
    /// <summary>
    /// Fixed-length slot arrays: each index is one widget of a row, and entries stay null (or zero)
    /// until assigned, so readers must allow for empty slots.
    /// </summary>
    private readonly Text[] upgradeTexts = new Text[3];
    private readonly Button[] blessingButtons = new Button[3];
    private readonly Button[] routeButtons = new Button[2];
    private readonly Text[] routeTexts = new Text[2];
    private readonly Button[] roleSwitchButtons = new Button[3];
    /// <summary>
    /// Each entry pairs a rect with its anchored position, size, pivot and corner values;
    /// touchFonts pairs a label with a base font size.
    /// </summary>
    readonly System.Collections.Generic.List<(RectTransform rect, Vector2 position, Vector2 size, Vector2 pivot, Vector2 corner)> touchLayout=new();
    readonly System.Collections.Generic.List<(Text text, int baseSize)> touchFonts=new();
    readonly System.Collections.Generic.List<Outline> pauseFocusOutlines=new();
    private readonly Image[] settingsFocusBorders = new Image[4];
    private readonly Text[] recoveryTransitionStepTexts = new Text[4];
    /// <summary>
    /// -1 means no frame has been recorded; the setters are private, so only this class updates
    /// these values.
    /// </summary>
    public int DevelopmentLateCombatEventFrame { get; private set; } = -1;
    public int DevelopmentRegularCombatEventFrame { get; private set; } = -1;
    private readonly Button[] specialistRelicVoteButtons = new Button[3];
    private readonly RectTransform[] partyBoonChips = new RectTransform[3];
    private readonly Image[] partyBoonAccents = new Image[3];
    private readonly Text[] partyBoonTexts = new Text[3];
    private readonly int[] partyBoonDisplayedStacks = new int[3];
    public string LastSurvivalCombatEventLabel { get; private set; } = string.Empty;
    private readonly Text[] resultMemberButtonTexts = new Text[3];
    private readonly Vector3[] partyHudScreenCorners = new Vector3[4];
    string partyHudPlacementReason = "not-evaluated";
    /// <summary>
    /// Starts at positive infinity, so any finite value compared against it is smaller, which fits
    /// tracking a minimum.
    /// </summary>
    float partyHudMinimumSwitchInterval = float.PositiveInfinity;
    private readonly Button[] rebindButtons = new Button[4]; private readonly Text[] rebindTexts = new Text[4];
    private readonly Image[] colorVisionPreviewImages = new Image[3];
    private readonly Text[] graphicsSettingTexts = new Text[6];
    private readonly Button[] graphicsSettingButtons = new Button[6];
    private readonly Text[] roleCardTexts = new Text[3];
    /// <summary>
    /// Three fixed role-type captions, one per index of roleCardTexts.
    /// </summary>
    private readonly string[] roleCardTypes = { "기동 근접 · 콤보", "수호 · 방어", "장거리 · 제어" };
    private readonly Button[] difficultyButtons = new Button[3];
    private readonly Button[] hubRoleButtons = new Button[3];
    private readonly Button[] showcaseRoleButtons = new Button[3];
    private readonly Button[] showcaseLineupRoleButtons = new Button[3];
    private readonly Text[] showcaseLineupRoleTexts = new Text[3];
    private readonly Button[] showcaseCosmeticButtons = new Button[3];
    private readonly Text[] showcaseCosmeticTexts = new Text[3];
    private readonly Button[] cosmeticButtons = new Button[3];
    private readonly Text[] cosmeticTexts = new Text[3];
    private readonly Button[] testerConsentChoices = new Button[2];
    private readonly Button[] lobbyResultButtons = new Button[3]; private readonly Text[] lobbyResultTexts = new Text[3];
    private readonly Button[] partyKickButtons = new Button[2];
    /// <summary>
    /// Sized to match partyKickButtons; index i of the targets and of the row indices belongs to
    /// button i.
    /// </summary>
    private readonly ulong[] partyKickTargets = new ulong[2];
    private readonly int[] partyKickRowIndices = new int[2];
    private readonly PartyHudRow[] partyHudRows = new PartyHudRow[3];
    /// <summary>
    /// -1 stands for no device recorded.
    /// </summary>
    int showcaseTriggerDeviceId = -1;
    /// <summary>
    /// Capacity 256 is reserved up front, so adding samples does not reallocate until that count is
    /// passed.
    /// </summary>
    readonly List<float> showcaseLaunchFrameSamples = new(256);

    /// <summary>
    /// Static markers shared by every instance; their names label the Update and LateUpdate samples
    /// in the Unity profiler.
    /// </summary>
    static readonly Unity.Profiling.ProfilerMarker UiUpdateMarker = new("AscentRuntimeUi.Update");
    static readonly Unity.Profiling.ProfilerMarker UiLateUpdateMarker = new("AscentRuntimeUi.LateUpdate");
    /// <summary>
    /// Evaluated once when the type initialises. Each flag needs the review scope plus exact
    /// matches of both arguments, because Array.IndexOf compares whole strings. A missing argument
    /// or a different scope leaves the flag false for the whole session.
    /// </summary>
    static readonly bool DevelopmentAbilityCooldownLateControl = DevelopmentStorageScope.ManualPlayReview &&
      Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentBossSweepFollowDash") >= 0 &&
      Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentAbilityCooldownLateControl") >= 0;
    static readonly bool DevelopmentDodgeBonusLayoutLateControl = DevelopmentStorageScope.ManualPlayReview &&
      Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDodgeBonusLayoutSmoke") >= 0 &&
      Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDodgeBonusLayoutLateControl") >= 0;
    static readonly bool DevelopmentDodgeEventLateControl = DevelopmentStorageScope.ManualPlayReview &&
      Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDodgeBonusLayoutSmoke") >= 0 &&
      Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDodgeEventLateControl") >= 0;
    /// <summary>
    /// This flag also needs both the main-combat and in-memory validation scopes to be on.
    /// </summary>
    static readonly bool DevelopmentLivingVitalLateControl = DevelopmentStorageScope.MainCombatValidation &&
      DevelopmentStorageScope.InMemoryValidation &&
      Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMainVitalFrameSmoke") >= 0 &&
      Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentLivingVitalLateControl") >= 0;
    /// <summary>
    /// These four tables are index-aligned with each other and with the three party boon slot
    /// arrays: entry i gives the id, full label, compact label and accent colour of one boon.
    /// </summary>
    static readonly BlessingId[] PartyBoonIds = { BlessingId.VitalWeave, BlessingId.RiftEdge, BlessingId.Windstep };
    static readonly string[] PartyBoonLabels = { "체력 +25", "공격 피해 +20%", "대시 재사용 -8%" };
    static readonly string[] CompactPartyBoonLabels = { "체력 +25", "피해 +20%", "대시 쿨 -8%" };
    static readonly Color[] PartyBoonColors = { new Color(.28f, 1, .58f), new Color(.92f, .3f, 1), new Color(.25f, .88f, 1) };
    /// <summary>
    /// Either of the two smoke arguments is enough, but the late-control argument is always
    /// required.
    /// </summary>
    static readonly bool DevelopmentCombatEventLateControl = DevelopmentStorageScope.ManualPlayReview &&
      (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentBossHandoffEventSmoke") >= 0 ||
       Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentRuneDownedSurvivalSmoke") >= 0) &&
      Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentCombatEventLateControl") >= 0;
    static readonly bool DevelopmentSameFramePriorityLegacyControl = DevelopmentStorageScope.ManualPlayReview &&
      Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentEventPrioritySmoke") >= 0 &&
      Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentSameFramePriorityLegacyControl") >= 0;
    static readonly bool DevelopmentMeleeSurvivalLabelControl = DevelopmentStorageScope.ManualPlayReview &&
      Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMeleeSurvivalSmoke") >= 0 &&
      Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMeleeSurvivalLabelControl") >= 0;

    /// <summary>
    /// Setting anchorMin and anchorMax to the same point stops the rect from stretching, so
    /// sizeDelta is its real size and the pivot sets which part sits at position; anchor and pivot
    /// (.5,.5) centre it on its parent.
    /// </summary>
    static void SetAnchored(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size, Vector2 pivot) {
      rect.anchorMin = anchor; rect.anchorMax = anchor; rect.pivot = pivot;
      rect.anchoredPosition = position; rect.sizeDelta = size;
    }
    /// <summary>
    /// Fills the parent with an equal margin on all sides; an inset of 4 leaves 4 units on the
    /// left, right, top and bottom.
    /// </summary>
    static void Stretch(RectTransform rect, float inset) {
      rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
      rect.offsetMin = Vector2.one * inset; rect.offsetMax = Vector2.one * -inset;
    }
    /// <summary>
    /// Static events hold a reference to this handler, so both are removed here; otherwise they
    /// would keep calling into a destroyed component.
    /// </summary>
    void OnDestroy() {
      RestoreReconnectNavigation();
      DesktopGraphicsSettings.RevertDisplayChange();
      PcGamepadSupport.SetUiCombatBlocked(false);
      PcGamepadSupport.GamepadConnectionChanged -= HandleGamepadConnectionChanged;
      UiScaleSettings.Changed -= ApplyUiScale;
    }
    /// <summary>
    /// Clears the pending reconnect-resume state and restores display settings, but keeps the event
    /// subscriptions, which are removed only in OnDestroy.
    /// </summary>
    void OnDisable() {
      RestoreReconnectNavigation();
      reconnectResumeNeedsNeutral = false;
      reconnectResumeDevice = null;
      DesktopGraphicsSettings.RevertDisplayChange();
    }
    /// <summary>
    /// Losing focus reverts any display change. Regaining focus refreshes the graphics labels only
    /// when the availability refresh returns true.
    /// </summary>
    void OnApplicationFocus(bool focused) {
      if (!focused) DesktopGraphicsSettings.RevertDisplayChange();
      else if (DesktopGraphicsSettings.RefreshDisplayAvailability(true)) RefreshGraphicsLabels();
    }
    void OnApplicationPause(bool paused) {
      if (paused) DesktopGraphicsSettings.RevertDisplayChange();
    }
    /// <summary>
    /// The root panel is the track. The fill sits in an area inset by 4, and the handle is an 18×30
    /// centred panel in a full-size slide area, so the Slider can move the fill and handle anchors
    /// along the value from left to right.
    /// </summary>
    static Slider CreateSlider(string name, Transform parent) {
      var root = CreatePanel(name, parent, new Color(.09f, .11f, .18f, 1));
      var area = CreateRect("Fill Area", root); Stretch(area, 4);
      var fill = CreatePanel("Fill", area, new Color(.25f, .72f, 1, 1)); Stretch(fill, 0);
      var slideArea = CreateRect("Handle Slide Area", root); Stretch(slideArea, 0);
      var handle = CreatePanel("Handle", slideArea, Color.white);
      SetAnchored(handle, new Vector2(.5f, .5f), Vector2.zero, new Vector2(18, 30), new Vector2(.5f, .5f));
      var slider = root.gameObject.AddComponent<Slider>();
      slider.fillRect = fill; slider.handleRect = handle;
      slider.targetGraphic = handle.GetComponent<Image>();
      slider.direction = Slider.Direction.LeftToRight;
      return slider;
    }
    /// <summary>
    /// The 30×30 box sits at the left middle and the label starts 42 units in, leaving a 12-unit
    /// gap after the box. The checkmark, inset 6, is the graphic the Toggle shows or hides with
    /// isOn.
    /// </summary>
    static Toggle CreateToggle(string name, Transform parent, string labelText) {
      var root = CreateRect(name, parent);
      var box = CreatePanel("Background", root, new Color(.09f, .11f, .18f, 1));
      SetAnchored(box, new Vector2(0, .5f), Vector2.zero, new Vector2(30, 30), new Vector2(0, .5f));
      var check = CreatePanel("Checkmark", box, new Color(.25f, .72f, 1, 1)); Stretch(check, 6);
      var label = CreateText("Label", root, 18, TextAnchor.MiddleLeft, Color.white, true);
      label.text = labelText; label.rectTransform.anchorMin = Vector2.zero;
      label.rectTransform.anchorMax = Vector2.one;
      label.rectTransform.offsetMin = new Vector2(42, 0); label.rectTransform.offsetMax = Vector2.zero;
      var toggle = root.gameObject.AddComponent<Toggle>();
      toggle.targetGraphic = box.GetComponent<Image>(); toggle.graphic = check.GetComponent<Image>();
      return toggle;
    }
    /// <summary>
    /// Text and placeholder share the same insets, so the hint sits exactly where typed text
    /// appears. With shouldActivateOnSelect off, selecting the field (for example by navigation)
    /// does not start editing on its own.
    /// </summary>
    static InputField CreateInputField(string name, Transform parent, string initialValue, string placeholderText) {
      var root = CreatePanel(name, parent, new Color(.06f, .075f, .13f, 1));
      var text = CreateText("Text", root, 16, TextAnchor.MiddleLeft, Color.white, false);
      text.rectTransform.anchorMin = Vector2.zero; text.rectTransform.anchorMax = Vector2.one;
      text.rectTransform.offsetMin = new Vector2(10, 2); text.rectTransform.offsetMax = new Vector2(-8, -2);
      var placeholder = CreateText("Placeholder", root, 16, TextAnchor.MiddleLeft, new Color(.5f, .55f, .68f), true);
      placeholder.text = placeholderText; placeholder.rectTransform.anchorMin = Vector2.zero;
      placeholder.rectTransform.anchorMax = Vector2.one;
      placeholder.rectTransform.offsetMin = new Vector2(10, 2); placeholder.rectTransform.offsetMax = new Vector2(-8, -2);
      var input = root.gameObject.AddComponent<InputField>();
      input.shouldActivateOnSelect = false;
      input.textComponent = text; input.placeholder = placeholder;
      input.targetGraphic = root.GetComponent<Image>(); input.text = initialValue;
      input.lineType = InputField.LineType.SingleLine;
      input.contentType = InputField.ContentType.Standard;
      return input;
    }
    private readonly Text[] specialistRelicVoteTexts = new Text[3];
    /// <summary>
    /// Counts active, non-empty labels whose preferred size exceeds their rect by more than one
    /// unit (clipped), or whose bounds leave the showcase panel (outside). It also requires the
    /// control hint's top to be at least 8 units below the frame, plus the framing flag chosen by
    /// lineup. It saves a PNG screenshot and destroys the texture. The sample passes only when the
    /// screen matches the requested size and every condition holds.
    /// </summary>
    void CheckShowcaseLayoutSample(string name, Vector2Int size, bool lineup, string directory, ref int cases, ref bool passed) { int clipped = 0, outside = 0; foreach (var label in showcasePanel.GetComponentsInChildren<Text>()) { if (!label.gameObject.activeInHierarchy || string.IsNullOrEmpty(label.text)) continue; var rect = label.rectTransform.rect; if (label.preferredHeight > rect.height + 1 || label.preferredWidth > rect.width + 1) { clipped++; Debug.Log($"[ShowcaseLayoutClipped] sample={name} text={label.name} preferred={label.preferredWidth}/{label.preferredHeight} rect={rect}"); } var r = RectTransformUtility.CalculateRelativeRectTransformBounds(showcasePanel, label.rectTransform); if (!showcasePanel.rect.Contains(r.min) || !showcasePanel.rect.Contains(r.max)) outside++; } var hint = RectTransformUtility.CalculateRelativeRectTransformBounds(showcasePanel, showcaseControlHintText.rectTransform); var frame = RectTransformUtility.CalculateRelativeRectTransformBounds(showcasePanel, showcaseFrame); var separate = hint.max.y <= frame.min.y - 8; var modelFramed = lineup ? heroPreviewStage.LineupFramingReady : heroPreviewStage.DevelopmentShowcaseDefaultFitReady; var shot = ScreenCapture.CaptureScreenshotAsTexture(); var captured = shot != null; if (captured) { File.WriteAllBytes(Path.Combine(directory, name + ".png"), shot.EncodeToPNG()); UnityEngine.Object.Destroy(shot); } var ok = Screen.width == size.x && Screen.height == size.y && clipped == 0 && outside == 0 && separate && modelFramed && captured; cases++; passed &= ok; Debug.Log($"[ShowcaseLayout] sample={name} passed={ok} actual={Screen.width}x{Screen.height} clipped={clipped} outside={outside} hintSeparate={separate} modelFramed={modelFramed} captured={captured}"); }
        /// <summary>
        /// Counts one framing case, ANDs its result into the sweep flag and logs the preview
        /// stage's framing anchors.
        /// </summary>
        void RecordShowcaseFramingCase(string name, bool valid, ref int cases, ref bool passed) {
          cases++;
          passed &= valid;
          Debug.Log($"[ShowcaseFramingSweep] case={name} passed={valid} anchors={heroPreviewStage.ShowcaseFramingDiagnostic}");
        }
        /// <summary>
        /// Readable means a set size of at least 14, a best-fit size of at least floor(11 ×
        /// pixelsPerUnit) (22 at a pixelsPerUnit of 2), and every rendered character visible. The
        /// cast throws if the label is not a LocalizedUiText.
        /// </summary>
        internal static bool IsFittedTextReadable(Text label) => label.fontSize >= 14 && label.cachedTextGenerator.fontSizeUsedForBestFit >= Mathf.FloorToInt(11f * label.pixelsPerUnit) && label.cachedTextGenerator.characterCountVisible == ((LocalizedUiText)label).RenderedText.Length;
        /// <summary>
        /// The logged case number is the count after incrementing, so the first check is case 1.
        /// </summary>
        void RecordResultFocusCheck(bool value, ref int checks, ref bool passed) { checks++; passed &= value; if (!value) Debug.LogError($"[ResultFocusRecovery] failed case={checks}"); }
        /// <summary>
        /// Focus recovery runs first, so the check sees the selection after it; a null or destroyed
        /// target expects nothing to be selected.
        /// </summary>
        void ExpectResultFocus(Button target, EventSystem events, ref int checks, ref bool passed) { MaintainGamepadFocus(); RecordResultFocusCheck(events.currentSelectedGameObject == (target ? target.gameObject : null), ref checks, ref passed); }
        /// <summary>
        /// sRGB relative luminance: channels are linearised, then weighted .2126/.7152/.0722, so
        /// white gives 1 and black 0.
        /// </summary>
        static float RelativeLuminance(Color color) { return 0.2126f * LinearizeChannel(color.r) + 0.7152f * LinearizeChannel(color.g) + 0.0722f * LinearizeChannel(color.b); }
        /// <summary>
        /// Below the 0.04045 knee the curve is linear; above it, 0.5 becomes
        /// ((0.5+0.055)/1.055)^2.4 ≈ 0.214.
        /// </summary>
        internal static float LinearizeChannel(float value) => value <= 0.04045f ? value / 12.92f : Mathf.Pow((value + 0.055f) / 1.055f, 2.4f);
        /// <summary>
        /// Logs gamepad state events only, reading the south button from the event itself rather
        /// than from the device's current state.
        /// </summary>
        internal static void LogControllerStateEvent(InputEventPtr evt, InputDevice device) { if(device is Gamepad gamepad&&evt.IsA<StateEvent>()) Debug.Log($"[ControllerStateEvent] id={device.deviceId} time={evt.time:F6} last={device.lastUpdateTime:F6} south={gamepad.buttonSouth.ReadValueFromEvent(evt)} handled={evt.handled}"); }
        /// <summary>
        /// Queues exactly one attack, one dash and one skill, so a caller can expect each counter
        /// to rise by one.
        /// </summary>
        void QueueVirtualActions() {
          game.Player.QueueVirtualAttack();
          game.Player.QueueVirtualDash();
          game.Player.QueueVirtualSkill();
        }
        bool VirtualActionCountsMatch(int attacks, int dashes, int skills) =>
          game.Player.AttacksUsed == attacks && game.Player.DashesUsed == dashes &&
          game.Player.SkillsUsed == skills;
        public string HeroIntroIdentityLayoutDiagnostic { get; private set; } = "unavailable";
        string lastRenderedSurvivalEvent = string.Empty;
        int bossRuneResultEventFrame = -1;
        int bossRuneResultPopupFrame = -1;
        int recoveryDisplayedFrame = -1;
        int bossTargetHandoffEventFrame = -1;
        public string BossTargetHandoffHudLabel { get; private set; } = string.Empty;
        public float SettingsResponsiveScale { get; private set; } = 1f;
        public string SettingsFocusedControlName { get; private set; } = string.Empty;
        /// <summary>
        /// A missing hint counts as not fitting; a 2-unit tolerance absorbs rounding in the
        /// measured width.
        /// </summary>
        bool RebindHintFits() => rebindHintText != null && rebindHintText.preferredWidth <= rebindHintText.rectTransform.rect.width + 2f;
        /// <summary>
        /// An actor that cannot be projected to a screen body adds no weight; otherwise its
        /// coverage of the panel is scaled by weight.
        /// </summary>
        static float PartyBodyCoverageWeight(Camera camera, Rect panel, Transform actor, float height, float weight) { if (!TryPartyScreenBody(camera, actor, height, out var body)) return 0; return weight * PartyBodyCoverage(panel, body); }
        /// <summary>
        /// Throws at the first false value with its label as the message, so checks counts only the
        /// checks that passed before it.
        /// </summary>
        void RequireCheck(bool value, string label, ref int checks) { if (!value) throw new InvalidOperationException(label); checks++; }
        /// <summary>
        /// Both rects are measured in the safe root's space so they can be compared. The strict
        /// inequalities mean rects that only share an edge do not count as overlapping.
        /// </summary>
        bool RectsOverlap(RectTransform first, RectTransform second) { var left = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, first); var right = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, second); return left.min.x < right.max.x && left.max.x > right.min.x && left.min.y < right.max.y && left.max.y > right.min.y; }
        /// <summary>
        /// Uses a fixed body height of 1.8; when projection fails, the &amp;&amp; skips the overlap
        /// test.
        /// </summary>
        static bool PartyOverlapsBody(Camera camera, Rect party, Transform actor, out Rect body) => TryPartyScreenBody(camera, actor, 1.8f, out body) && party.Overlaps(body);
        /// <summary>
        /// Sets the aspect's bit when the identity block starts at least 760 in, ends at least 48
        /// short of the right edge, has its top at 94 or more, and ends within 36% of the height.
        /// At 1920×1080 the bottom must be at most 388.8. The |= keeps bits from earlier aspects.
        /// </summary>
        void MarkHeroIntroAspect(float width, float height, int bit) { EvaluateHeroIntroIdentityLayout(width, height, out var left, out var rectHeight, out var top); if (left >= 760 && left <= width - 48 && top >= 94 && top + rectHeight <= height * .36f) HeroIntroIdentityAspectMask |= bit; }
        /// <summary>
        /// Adds the " · " separator only between medals, never before the first.
        /// </summary>
        static void AppendMedal(string medal, StringBuilder medals) { if (medals.Length > 0) medals.Append(" · "); medals.Append(medal); }
        /// <summary>
        /// [Serializable] lets Unity's serializer write these public fields; the boolean flags
        /// default to true unless a capture sets them otherwise.
        /// </summary>
        [Serializable]
        sealed class CombatTextMeshSnapshot { public int frame; public int width; public int height; public double unityTime; public string image; public CombatTextLabelSnapshot[] labels; public bool independentPixelReplay; public bool presentMatched; public bool naturalCombatCertified; public bool endOfFrame=true; public bool readOnly=true; public bool noGlyphRequests=true; public bool noLayoutMeasurements=true; public bool capturesAffectTiming=true; }
        [Serializable]
        sealed partial class CombatTextLabelSnapshot { public string name,canonical,rendered,meshCanonical,meshRendered,font; public int meshFrame,fontId,fontSize,fontStyle,glyphQuerySize,textureId,textureWidth,textureHeight,generatedVertexCount,generatedCharacterCount,generatedVisibleCharacterCount,submittedVertexCount; public bool active,culled,richText,fontTextureCallbackDisabled; public float pixelsPerUnit; public Rect rect; public Vector2 anchoredPosition; public CombatGeneratedVertex[] generatedVertices; public CombatGeneratedCharacter[] generatedCharacters; public Vector3[] submittedVertices; public Vector2[] submittedUv; public int[] submittedTriangles; public CombatGlyphSnapshot[] glyphs; }
  }
}
