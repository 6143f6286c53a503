/*
 * Drives the revive direction indicator and checks the revive and mobile combat HUD labels for the
 * runtime UI, and builds the hero selection panel. UpdateReviveDirectionIndicator projects a
 * downed ally into the viewport. When the ally is off screen it formats the label, calls
 * FitReviveDirectionText to size the box, and then pins the box and a rotated arrow to the edge of
 * the safe area. The Development* methods rebuild the text that RescueHudText and CombatHudText
 * should produce and compare it with what the labels hold. They also test font glyph coverage and
 * mesh bounds against the label rects, and log the results. The probes overwrite labels with
 * synthetic text and restore the previous text afterwards. BuildHeroPanel creates the panel's
 * controls and wires their clicks to null-guarded game calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Places the off-screen pointer for the ally reported by TryGetDownedAllyDirection and
        /// hides it whenever combat chrome is off, the local player is missing or downed, there is
        /// no main camera, or no ally direction exists.
        /// </summary>
        void UpdateReviveDirectionIndicator(PlayerHero player, bool combatChrome)
        {
            // Returns without hiding because HideReviveDirectionIndicator dereferences this root,
            // so calling it before the root is built would throw.
            if (reviveDirectionRoot == null)
            {
                return;
            }

            Camera camera = Camera.main;
            ReviveSelectionSnapshot direction;
            if (!combatChrome || player == null || player.IsDowned || camera == null
                || !player.TryGetDownedAllyDirection(out direction))
            {
                HideReviveDirectionIndicator();
                return;
            }

            // Projects a point 1.15 units above the ally's position; the resulting z is depth
            // along the camera's view, so a value of zero or less means the point is behind the
            // camera.
            Vector3 viewport = camera.WorldToViewportPoint(direction.Position + Vector3.up * 1.15f);
            bool behind = viewport.z <= 0f;
            // Behind the camera the projected x and y come out mirrored, so they are flipped about
            // the centre to point toward the ally's real side; for example, x 0.8 behind becomes
            // 0.2, which points left.
            if (behind)
            {
                viewport.x = 1f - viewport.x;
                viewport.y = 1f - viewport.y;
            }

            // The arrow is hidden only when the ally is in front of the camera and inside the
            // viewport.
            bool target = !behind && RescueHudText.IsWithinViewport(viewport);
            if (target)
            {
                HideReviveDirectionIndicator();
                return;
            }

            Vector2 screen = new Vector2(viewport.x - 0.5f, viewport.y - 0.5f);
            // A target projected almost exactly at the centre (within about 0.032 of it) would
            // give a near-zero vector, so the code falls back to straight up before normalizing.
            if (screen.sqrMagnitude < 0.001f)
            {
                screen = Vector2.up;
            }

            screen.Normalize();
            reviveScreenDirection = screen;
            // The stored distance is what DevelopmentReviveDirectionCopyReady later compares
            // against a fresh measurement, within 0.01.
            ReviveDirectionIndicatorDistance = Vector3.Distance(player.transform.position, direction.Position);
            // Mobile gets no input prompt; other platforms get the prompt label for the active
            // control scheme.
            string rescuePrompt = Application.isMobilePlatform ? null
                : AscentInputRouter.RescueDirectionPromptLabel(PcGamepadSupport.ActiveScheme);
            if (DevelopmentStorageScope.ManualPlayReview
                && Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentDisableRescueDirectionPrompt") >= 0)
            {
                rescuePrompt = null;
            }
            reviveDirectionText.text = RescueHudText.Direction(direction.Label,
                ReviveDirectionIndicatorDistance, direction.ClaimedByOther, rescuePrompt);
            // Must run before the rect sizes below are read, because it sets the root's sizeDelta
            // that halfX and halfY subtract.
            FitReviveDirectionText();
            Rect safe = safeRoot.rect;
            // halfX and halfY are the largest offsets from the centre that keep the box inside the
            // safe rect, with a 10-unit side margin and a 48-unit top and bottom margin, floored
            // at 1.
            float halfX = Mathf.Max(1f, safe.width * 0.5f - reviveDirectionRoot.rect.width * 0.5f - 10f);
            float halfY = Mathf.Max(1f, safe.height * 0.5f - reviveDirectionRoot.rect.height * 0.5f - 48f);
            // Taking the smaller axis ratio puts the box on the edge of that inner rectangle. With
            // a 1000x600 safe rect and a 300x80 box, halfX is 340 and halfY is 212. A direction of
            // (0.6, 0.8) gives min(566.7, 265) = 265, so the box lands at (159, 212) on the top
            // edge.
            float scale = Mathf.Min(halfX / Mathf.Max(0.001f, Mathf.Abs(screen.x)),
                halfY / Mathf.Max(0.001f, Mathf.Abs(screen.y)));
            reviveDirectionRoot.anchoredPosition = screen * scale;
            // Atan2(-x, y) measures the angle from straight up: up gives 0 degrees and right (1,
            // 0) gives -90 degrees about Z.
            reviveDirectionArrow.rectTransform.localRotation =
                Quaternion.Euler(0f, 0f, Mathf.Atan2(-screen.x, screen.y) * Mathf.Rad2Deg);
            // An ally another companion is already reviving gets a bluer accent, and the label
            // uses that accent blended 38% toward white.
            Color accent = direction.ClaimedByOther
                ? new Color(0.58f, 0.82f, 0.94f) : new Color(0.42f, 1f, 0.82f);
            reviveDirectionArrow.color = accent;
            reviveDirectionText.color = Color.Lerp(accent, Color.white, 0.38f);
            reviveDirectionRoot.gameObject.SetActive(true);
        }

        /// <summary>
        /// Sizes both the label and its root box to the current text. The width is set before
        /// preferredHeight is read, so the height reflects wrapping at the new width.
        /// </summary>
        void FitReviveDirectionText()
        {
            // The canvas scale factor is floored at 0.1, and 1 is used when there is no canvas, so
            // the division below cannot blow up.
            float scale = Mathf.Max(0.1f, reviveDirectionText.canvas != null
                ? reviveDirectionText.canvas.scaleFactor : 1f);
            // Off mobile, the size is ceil(14 / scale) clamped to 18–28: scale 1 gives 14, raised
            // to 18; scale 0.5 gives 28.
            reviveDirectionText.fontSize = Application.isMobilePlatform
                ? 18 : Mathf.Clamp(Mathf.CeilToInt(14f / scale), 18, 28);
            // The box is the preferred width plus 70, kept between 290 and 620 and no wider than
            // the safe area minus 20. The text rect is 58 narrower and 12 shorter than the box,
            // leaving room around the label.
            float width = Mathf.Clamp(Mathf.Ceil(reviveDirectionText.preferredWidth) + 70f,
                290f, Mathf.Min(620f, safeRoot.rect.width - 20f));
            reviveDirectionText.rectTransform.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Horizontal, width - 58f);
            float height = Mathf.Max(64f, Mathf.Ceil(reviveDirectionText.preferredHeight) + 16f);
            reviveDirectionText.rectTransform.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Vertical, height - 12f);
            reviveDirectionRoot.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Clears the stored distance and the text so later reads and checks never see values from
        /// the last shown frame.
        /// </summary>
        void HideReviveDirectionIndicator()
        {
            reviveDirectionRoot.gameObject.SetActive(false);
            ReviveDirectionIndicatorDistance = 0f;
            reviveDirectionText.text = string.Empty;
        }

        /// <summary>
        /// Development check of the indicator copy. It fails with detail "direction=missing" when
        /// the indicator is not visible, there is no player or ally direction, or the label is not
        /// a LocalizedUiText.
        /// </summary>
        public bool DevelopmentReviveDirectionCopyReady(out string detail)
        {
            ReviveSelectionSnapshot selection;
            detail = "direction=missing";
            LocalizedUiText copy;
            if (!ReviveDirectionIndicatorVisible || game?.Player == null
                || !game.Player.TryGetDownedAllyDirection(out selection)
                || (copy = reviveDirectionText as LocalizedUiText) == null)
            {
                return false;
            }

            string prompt = Application.isMobilePlatform ? null
                : AscentInputRouter.RescueDirectionPromptLabel(PcGamepadSupport.ActiveScheme);
            // Distance is measured again from the current positions rather than reusing the stored
            // value, so a stale update fails the 0.01 comparison below.
            float requiredDistance = Vector3.Distance(game.Player.transform.position,
                selection.Position);
            string expected = RescueHudText.Direction(selection.Label, requiredDistance,
                selection.ClaimedByOther, prompt);
            string rendered = copy.RenderedText;
            Mesh mesh = copy.canvasRenderer.GetMesh();
            // meshPresent starts true only for a mesh with vertices, and each vertex must then lie
            // inside the text rect with 0.5 tolerance; the minimum and maximum are gathered only
            // for the detail string.
            bool meshPresent = mesh != null && mesh.vertexCount > 0;
            Vector2 meshMinimum = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 meshMaximum = new Vector2(float.MinValue, float.MinValue);
            Rect textRect = copy.rectTransform.rect;
            if (mesh != null)
            {
                foreach (Vector3 vertex in mesh.vertices)
                {
                    meshMinimum = Vector2.Min(meshMinimum, vertex);
                    meshMaximum = Vector2.Max(meshMaximum, vertex);
                    meshPresent = meshPresent
                        && vertex.x >= textRect.xMin - 0.5f
                        && vertex.x <= textRect.xMax + 0.5f
                        && vertex.y >= textRect.yMin - 0.5f
                        && vertex.y <= textRect.yMax + 0.5f;
                }
            }
            // Outside Korean, the rendered text must contain no Hangul, and the visible character
            // count must equal the rendered string length.
            bool passed = copy.text == expected
                && Mathf.Abs(ReviveDirectionIndicatorDistance - requiredDistance) <= 0.01f
                && copy.DevelopmentMeshCanonical == expected
                && copy.DevelopmentMeshRendered == rendered
                && copy.cachedTextGenerator.characterCountVisible == rendered.Length
                && (GameLocalization.Current == GameLanguage.Korean
                    || !GameLocalization.HasHangul(rendered))
                && DevelopmentReviveDirectionFits
                && meshPresent;
            // Fields 11 and 12 report the mesh bounds, and newlines in the label text are written
            // as '|' so the detail stays on one line.
            detail = string.Format(
                "frame={0} language={1} display={2}x{3} target={4} claimed={5} scheme={6} "
                + "prompt={7} distance={8:F3} chars={9}/{10} submitted={11}/{12} meshFits={13} "
                + "canonical={14} rendered={15} passed={16} readOnly=True physicalInput=False",
                Time.frameCount, GameLocalization.Code(GameLocalization.Current),
                Screen.width, Screen.height, selection.CompanionId, selection.ClaimedByOther,
                PcGamepadSupport.ActiveScheme, prompt, requiredDistance,
                copy.cachedTextGenerator.characterCountVisible, rendered.Length,
                meshMinimum, meshMaximum, meshPresent,
                copy.text.Replace('\n', '|'), rendered.Replace('\n', '|'), passed);
            return passed;
        }

        /// <summary>
        /// Compares RescueHudText output with fixed expected strings, then stress-tests layout with
        /// a long Hangul name, markup with a line break, wide Latin, and an empty name.
        /// </summary>
        public bool DevelopmentProbeRescueHudText()
        {
            string previousDirection = reviveDirectionText.text;
            string previousMobile = reviveText.text;
            bool ready = RescueHudText.Direction("브람", 12.5f, true, null)
                == "브람 · 12.5m\n다른 동료가 소생 중"
                && RescueHudText.Mobile("녹스", true, false, 0f)
                == "접근 중 · 계속 누르기\n녹스"
                && RescueHudText.Mobile("루미", false, true, 1.5f)
                == "소생 중 · 계속 누르기\n루미 100%"
                && RescueHudText.Direction("Bram", 1f, false, null).StartsWith("Bram ·")
                && RescueHudText.Mobile(null, false, false, 0f) == "길게 눌러 소생\n동료";
            string[] names =
            {
                "가나다라마바사아자차카타파하긴이름", "<b>이름</b>\n둘째줄",
                "WWWWWWWWWWWWWWWW", ""
            };
            foreach (string name in names)
            {
                reviveDirectionText.text = RescueHudText.Direction(name, 99.9f, true, null);
                FitReviveDirectionText();
                reviveText.text = RescueHudText.Mobile(name, false, true, 1f);
                // Because && binds tighter than &=, each name must satisfy all three conditions:
                // the direction text fits its refitted rect within 1 unit, and the mobile revive
                // text fits.
                ready &= reviveDirectionText.preferredWidth
                        <= reviveDirectionText.rectTransform.rect.width + 1f
                    && reviveDirectionText.preferredHeight
                        <= reviveDirectionText.rectTransform.rect.height + 1f
                    && DevelopmentMobileReviveFits;
            }
            // Restores both labels and refits so the probe leaves the indicator sized for its real
            // text.
            reviveDirectionText.text = previousDirection;
            reviveText.text = previousMobile;
            FitReviveDirectionText();
            return ready;
        }

        /// <summary>
        /// Returns false for a null label or for a preferred size more than 1 unit larger than its
        /// rect. It then requires the font to hold every non-control, non-whitespace character of
        /// the rendered text (or of the plain text for an ordinary Text). Empty text passes.
        /// </summary>
        static bool MobileTextFits(Text label)
        {
            if (label == null || label.preferredWidth > label.rectTransform.rect.width + 1f
                || label.preferredHeight > label.rectTransform.rect.height + 1f)
            {
                return false;
            }
            LocalizedUiText localized = label as LocalizedUiText;
            string glyphSource = localized != null ? localized.RenderedText : label.text;
            if (DevelopmentStorageScope.ManualPlayReview
                && Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentLegacyMobileGlyphCheck") >= 0)
            {
                // Characters are requested into the font texture before HasCharacter is asked, so
                // glyphs not yet added to the dynamic font are not reported missing.
                label.font.RequestCharactersInTexture(label.text, label.fontSize,
                    label.fontStyle);
                string rawLabel = label.text;
                for (int i = 0; i < rawLabel.Length; i++)
                {
                    char raw = rawLabel[i];
                    // Under the legacy flag only precomposed Hangul syllables, U+AC00 to U+D7A3,
                    // in the raw text are checked.
                    if (raw >= '\uAC00' && raw <= '\uD7A3'
                        && !label.font.HasCharacter(raw))
                    {
                        return false;
                    }
                }
                return true;
            }
            label.font.RequestCharactersInTexture(glyphSource, label.fontSize, label.fontStyle);
            string required = glyphSource;
            for (int i = 0; i < required.Length; i++)
            {
                char value = required[i];
                if (char.IsControl(value) || char.IsWhiteSpace(value)) continue;
                if (!label.font.HasCharacter(value))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes synthetic combat labels only during manual play review with the smoke flag, while
        /// this component is disabled, and for a state from 0 to 3. State 3 sets the first flag
        /// (locked in DevelopmentMobileCombatMatchesPlayer), 2 sets the second (queued), 1 uses a
        /// 99.9 cooldown, and 0 is idle.
        /// </summary>
        public bool DevelopmentSetMobileCombatTextFixture(HeroRoleId role, int state)
        {
            if (!DevelopmentStorageScope.ManualPlayReview || enabled || state < 0 || state > 3
                || Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentMobileCombatTextSmoke") < 0)
            {
                return false;
            }

            attackText.text = CombatHudText.MobileAttack(state == 3,
                state == 2, role, 2);
            dashText.text = CombatHudText.MobileDash(state == 3,
                state == 2, false, state == 1 ? 99.9f : 0f);
            skillText.text = CombatHudText.MobileSkill(
                HeroRoleCatalog.Get(role).KoreanSkillName, state == 3,
                state == 1 ? 99.9f : 0f);
            return true;
        }

        /// <summary>
        /// Checks the layout first: each active named control, converted into mobileRoot's local
        /// space, must lie inside mobileRoot. There must be no pairwise overlaps and at least 7
        /// active controls.
        /// </summary>
        public bool DevelopmentMobileCombatTextFrameReady(out int samples)
        {
            samples = 0;
            bool ready = true;
            List<Rect> rects = new List<Rect>();
            Vector3[] corners = new Vector3[4];
            int overlaps = 0;
            foreach (string name in new[]
            {
                "Move Joystick", "Attack", "Dash", "Skill",
                "Revive", "Focus Command", "Rally Command", "Danger Command"
            })
            {
                RectTransform control = (RectTransform)mobileRoot.Find(name);
                if (!control.gameObject.activeInHierarchy) continue;
                control.GetWorldCorners(corners);
                Vector2 min = mobileRoot.InverseTransformPoint(corners[0]);
                Vector2 max = mobileRoot.InverseTransformPoint(corners[2]);
                Rect controlRect = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
                ready = ready && mobileRoot.rect.Contains(controlRect.min)
                    && mobileRoot.rect.Contains(controlRect.max);
                // Each new rect is tested against all earlier ones, so every overlapping pair
                // counts once.
                foreach (Rect existing in rects) if (existing.Overlaps(controlRect)) overlaps++;
                rects.Add(controlRect);
            }
            ready &= overlaps == 0 && rects.Count >= 7;
            Debug.Log("[MobileControlLayout] frame=" + Time.frameCount
                + " display=" + Screen.width + "x" + Screen.height
                + " controls=" + rects.Count + " overlaps=" + overlaps
                + " passed=" + ready);

            // Six labels are sampled: attack, dash, skill, and the first Text under each command
            // control.
            List<Text> labels = new List<Text>
            {
                attackText, dashText, skillText
            };
            foreach (string name in new[]
                {
                    "Focus Command", "Rally Command", "Danger Command"
                })
            {
                labels.Add(mobileRoot.Find(name).GetComponentInChildren<Text>());
            }
            foreach (Text candidate in labels)
            {
                LocalizedUiText label = candidate as LocalizedUiText;
                // A label that is not a LocalizedUiText fails the check and is not counted, so
                // samples then ends below 6.
                if (label == null) { ready = false; continue; }
                float width = label.preferredWidth;
                float height = label.preferredHeight;
                string rendered = label.RenderedText;
                Rect labelRect = label.rectTransform.rect;
                Mesh labelMesh = label.canvasRenderer.GetMesh();
                bool meshFits = labelMesh != null && labelMesh.vertexCount > 0;
                Vector3 meshMinimum = new Vector3(float.PositiveInfinity,
                    float.PositiveInfinity, float.PositiveInfinity);
                Vector3 meshMaximum = new Vector3(float.NegativeInfinity,
                    float.NegativeInfinity, float.NegativeInfinity);
                if (labelMesh != null)
                {
                    foreach (Vector3 vertex in labelMesh.vertices)
                    {
                        meshMinimum = Vector3.Min(meshMinimum, vertex);
                        meshMaximum = Vector3.Max(meshMaximum, vertex);
                        meshFits = meshFits
                            && vertex.x >= labelRect.xMin - 0.5f
                            && vertex.x <= labelRect.xMax + 0.5f
                            && vertex.y >= labelRect.yMin - 0.5f
                            && vertex.y <= labelRect.yMax + 0.5f;
                    }
                }
                // rawMissing repeats the legacy Hangul-only glyph test on the raw text; it feeds
                // only legacyFits and the log, not labelReady.
                string rawMissing = string.Empty;
                string renderedMissing = string.Empty;
                label.font.RequestCharactersInTexture(label.text,
                    label.fontSize, label.fontStyle);
                string raw = label.text;
                for (int i = 0; i < raw.Length; i++)
                {
                    char glyph = raw[i];
                    if (glyph >= '\uAC00' && glyph <= '\uD7A3'
                        && !label.font.HasCharacter(glyph))
                    {
                        rawMissing += glyph;
                    }
                }
                label.font.RequestCharactersInTexture(rendered,
                    label.fontSize, label.fontStyle);
                string renderedGlyphs = rendered;
                for (int i = 0; i < renderedGlyphs.Length; i++)
                {
                    char glyph = renderedGlyphs[i];
                    if (!char.IsControl(glyph) && !char.IsWhiteSpace(glyph)
                        && !label.font.HasCharacter(glyph))
                    {
                        renderedMissing += glyph;
                    }
                }
                // legacyFits is logged for comparison only; the result depends on labelReady.
                bool legacyFits = width <= labelRect.width + 1f
                    && height <= labelRect.height + 1f && rawMissing.Length == 0;
                // A label passes only if it is active, MobileTextFits passes, no rendered glyph is
                // missing, its mesh was built from the current text and rendered string, all
                // characters are visible, and every vertex lies inside its rect.
                bool labelReady = label.gameObject.activeInHierarchy && MobileTextFits(label)
                    && renderedMissing.Length == 0
                    && label.DevelopmentMeshCanonical == label.text
                    && label.DevelopmentMeshRendered == rendered
                    && label.cachedTextGenerator.characterCountVisible == rendered.Length
                    && meshFits;
                Debug.Log("[MobileCombatTextFrame] frame=" + Time.frameCount
                    + " language=" + GameLocalization.Code(GameLocalization.Current)
                    + " display=" + Screen.width + "x" + Screen.height + " label="
                    + label.transform.parent.name + " size=" + width.ToString("F1")
                    + "x" + height.ToString("F1") + "/" + labelRect.width.ToString("F1")
                    + "x" + labelRect.height.ToString("F1") + " font="
                    + label.font.name + " fontSize=" + label.fontSize
                    + " chars=" + label.cachedTextGenerator.characterCountVisible + "/"
                    + rendered.Length + " missingRaw=" + rawMissing
                    + " missingRendered=" + renderedMissing
                    + " legacy=" + legacyFits + " meshFits=" + meshFits
                    + " canonical=" + label.text.Replace('\n', '|')
                    + " rendered=" + rendered.Replace('\n', '|')
                    + " passed=" + labelReady + " meshMinimum="
                    + meshMinimum.ToString("R") + " meshMaximum=" + meshMaximum.ToString("R")
                    + " rect=" + labelRect.ToString("R") + " pixelsPerUnit="
                    + label.pixelsPerUnit.ToString("R")
                    + " meshFrame=" + label.DevelopmentMeshFrame
                    + " helperVerticesAfterPopulate="
                    + label.DevelopmentMeshHelperVerticesAfterPopulate
                    + " legacyClearBeforePopulate="
                    + label.DevelopmentMeshLegacyClearBeforePopulate
                    + " callbackDisabled=" + label.DevelopmentFontTextureCallbackDisabled
                    + " readOnly=True syntheticState=True");
                ready = ready && labelReady;
                samples++;
            }
            // Requires exactly six passing samples, so a skipped label cannot pass the check.
            return ready && samples == 6;
        }

        /// <summary>
        /// Checks that the three live labels equal what CombatHudText builds from the player's
        /// current state and that each still fits.
        /// </summary>
        public bool DevelopmentMobileCombatMatchesPlayer()
        {
            PlayerHero player = game.Player;
                // Input counts as locked when the player is downed or the network session reports
                // a recovery lock; with no session, only being downed locks it.
                bool locked = player.IsDowned
                    || networkSession?.IsRecoveryInputLocked == true;
            return attackText.text == CombatHudText.MobileAttack(locked,
                player.IsAttackQueued, player.Role.Id,
                player.LumiComboStacks)
                    && dashText.text == CombatHudText.MobileDash(locked,
                        player.IsDashQueued, player.CanDashCancelAttack,
                        player.DashCooldownRemaining)
                    && skillText.text == CombatHudText.MobileSkill(
                        player.Role.KoreanSkillName, locked,
                        player.SkillCooldownRemaining)
                    && MobileTextFits(attackText)
                    && MobileTextFits(dashText) && MobileTextFits(skillText);
        }

        // Read-only localized contract: previous labels are restored and no
        // input/gameplay simulation is driven.
        public bool DevelopmentProbeMobileCombatText()
        {
            string attack = attackText.text;
            string dash = dashText.text;
            string skill = skillText.text;
            // The expectations fix priority: locked beats queued, and a queued dash beats both a
            // 0.1 cooldown and dash-cancel. Combo stacks of 2 are expected to read 3.
            bool locales = CombatHudText.MobileAttack(true, true, HeroRoleId.Lumi, 2)
                            == "공격\n사용 불가"
                        && CombatHudText.MobileAttack(false, true, HeroRoleId.Lumi, 2)
                            == "공격\n입력 예약"
                        && CombatHudText.MobileAttack(false, false, HeroRoleId.Lumi, 2)
                            == "공격\n연속 공격 3"
                        && CombatHudText.MobileDash(false, true, false, 0.1f)
                            == "대시\n입력 예약"
                        && CombatHudText.MobileDash(false, true, true, 0f)
                            == "대시\n입력 예약"
                        && CombatHudText.MobileDash(false, false, false, 1.2f)
                            == "대시\n재사용 1.2초"
                        && CombatHudText.MobileSkill("MOONFALL", true, 0f)
                            == "MOONFALL\n사용 불가";
            int cases = 0;
            // Each catalog role is tried in four modes, matching the fixture states, so cases ends
            // as the role count times 4.
            foreach (HeroRoleDefinition role in HeroRoleCatalog.All)
            {
                for (int mode = 0; mode < 4; mode++)
                {
                    attackText.text = CombatHudText.MobileAttack(mode == 3,
                        mode == 2, role.Id, 2);
                    dashText.text = CombatHudText.MobileDash(mode == 3,
                        mode == 2, false, mode == 1 ? 99.9f : 0f);
                    skillText.text = CombatHudText.MobileSkill(role.KoreanSkillName,
                        mode == 3, mode == 1 ? 99.9f : 0f);
                    // Because && binds before &=, all three labels must fit in every case for the
                    // result to stay true.
                    locales &= MobileTextFits(attackText) && MobileTextFits(dashText)
                        && MobileTextFits(skillText);
                    cases++;
                }
            }
            // Command labels are checked once here, since their text does not change with the
            // modes.
            foreach (string n in new[]{"Focus Command","Rally Command","Danger Command"})
                locales &= MobileTextFits(((RectTransform)mobileRoot.Find(n)).GetComponentInChildren<Text>());
            attackText.text = attack;
            dashText.text = dash;
            skillText.text = skill;
            Debug.Log("[MobileCombatTextProbe] cases=" + cases
                + " priorityAndGlyphs=" + locales + " synthetic=True passed=" + locales);
            return locales;
        }

        /// <summary>
        /// Adds and initializes the hero preview stage, then builds a centred 860x560 panel. Its
        /// compact scale is updated right after anchoring, before any children exist.
        /// </summary>
        private void BuildHeroPanel()
        {
            heroPreviewStage = gameObject.AddComponent<HeroPreviewStage>();
            heroPreviewStage.Initialize();
            heroPanel = CreatePanel("Hero Selection", safeRoot, new Color(0.035f, 0.045f, 0.11f, 0.97f));
            SetAnchored(heroPanel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(860f, 560f), new Vector2(0.5f, 0.5f));
            UpdateHeroPanelCompactScale();
            Text title = CreateText("Title", heroPanel, 27, TextAnchor.MiddleCenter, new Color(0.82f, 0.88f, 1f), true);
            title.text = "함께할 캐릭터를 선택하세요";
            SetAnchored(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(-30f, -22f), new Vector2(370f, 42f), new Vector2(0.5f, 1f));
            continueButton = CreateButton("Continue Expedition", heroPanel,
                new Color(0.16f, 0.50f, 0.48f, 0.98f), out continueText);
            continueText.fontSize = 14;
            continueText.lineSpacing = 0.92f;
            LocalizedUiText.ConfigureCompactButtonLabel(continueText, 11, 14, 4f);
            SetAnchored(continueButton.GetComponent<RectTransform>(), new Vector2(0f, 1f), new Vector2(16f, -14f),
                new Vector2(220f, 50f), new Vector2(0f, 1f));
            continueButton.onClick.AddListener(() => { game?.ContinueCheckpoint(); });
            Text description = CreateText("Description", heroPanel, 19, TextAnchor.MiddleCenter, new Color(0.72f, 0.76f, 0.9f), true);
            description.text = "역할을 선택하면 두 명의 AI 동료와 첫 균열 탐험을 시작합니다.";
            SetAnchored(description.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -70f), new Vector2(720f, 32f), new Vector2(0.5f, 1f));
            metaProgressionText = CreateText("Meta Progression", heroPanel, 14, TextAnchor.MiddleRight,
                new Color(0.96f, 0.78f, 0.30f), true);
            SetAnchored(metaProgressionText.rectTransform, new Vector2(1f, 1f), new Vector2(-22f, -20f),
                new Vector2(250f, 44f), new Vector2(1f, 1f));

            // Only the first role button is kept, in firstHeroButton; the other two are reachable
            // only through their click handlers.
            firstHeroButton = CreateRoleButton(heroPanel, HeroRoleId.Lumi, new Vector2(-270f, -122f), "기동 근접 · 콤보");
            CreateRoleButton(heroPanel, HeroRoleId.Bram, new Vector2(0f, -122f), "수호 · 방어");
            CreateRoleButton(heroPanel, HeroRoleId.Nox, new Vector2(270f, -122f), "장거리 · 제어");

            Text difficultyTitle = CreateText("Difficulty Label", heroPanel, 17, TextAnchor.MiddleLeft,
                new Color(0.72f, 0.80f, 0.95f), true);
            difficultyTitle.text = "원정 난이도";
            SetAnchored(difficultyTitle.rectTransform, Vector2.zero, new Vector2(24f, 116f), new Vector2(220f, 30f), Vector2.zero);
            // The loop count comes from difficultyButtons and indexes
            // ExpeditionDifficultyCatalog.All, so the catalog needs at least that many entries.
            // Buttons sit at x = 250 + 190i: 250, 440, 630 and so on.
            for (int i = 0; i < difficultyButtons.Length; i++)
            {
                ExpeditionDifficultyDefinition definition = ExpeditionDifficultyCatalog.All[i];
                string label = ExpeditionDifficultyCatalog.KoreanName(definition.Id);
                Text text;
                Button button = CreateButton(label, heroPanel, definition.Color, out text);
                difficultyButtons[i] = button;
                text.text = label;
                SetAnchored(button.GetComponent<RectTransform>(), Vector2.zero,
                    new Vector2(250f + i * 190f, 108f), new Vector2(176f, 42f), Vector2.zero);
                // Copying the id into a per-iteration local gives each click handler its own
                // difficulty; capturing i would leave every handler with the final loop value.
                ExpeditionDifficultyId selectedDifficulty = definition.Id;
                button.onClick.AddListener(() => { game?.SetDifficulty(selectedDifficulty); });
            }
            difficultyDescriptionText = CreateText("Difficulty Description", heroPanel, 15,
                TextAnchor.MiddleLeft, new Color(0.70f, 0.76f, 0.88f), true);
            SetAnchored(difficultyDescriptionText.rectTransform, Vector2.zero, new Vector2(24f, 72f),
                new Vector2(810f, 28f), Vector2.zero);

            Text seedTitle = CreateText("Seed Label", heroPanel, 17, TextAnchor.MiddleLeft,
                new Color(0.72f, 0.80f, 0.95f), true);
            seedTitle.text = "원정 시드";
            SetAnchored(seedTitle.rectTransform, Vector2.zero, new Vector2(24f, 24f), new Vector2(100f, 34f),
                Vector2.zero);
            // Reads game.RunSeed directly, so game must already be set when the panel is built,
            // unlike the click handlers that guard with ?.
            runSeedInput = CreateInputField("Run Seed", heroPanel, game.RunSeed.ToString(), "원정 시드 입력");
            SetAnchored(runSeedInput.GetComponent<RectTransform>(), Vector2.zero, new Vector2(128f, 24f),
                new Vector2(180f, 34f), Vector2.zero);
            runSeedInput.contentType = InputField.ContentType.Alphanumeric;
            // The field accepts alphanumeric input only, and the finished string goes unparsed to
            // SetRunSeed when editing ends.
            runSeedInput.onEndEdit.AddListener(value => { game?.SetRunSeed(value); });
            Text seedHint = CreateText("Seed Hint", heroPanel, 14, TextAnchor.MiddleLeft,
                new Color(0.60f, 0.68f, 0.82f), true);
            seedHint.text = "같은 시드는 동일한 조우를 재현합니다.";
            SetAnchored(seedHint.rectTransform, Vector2.zero, new Vector2(326f, 24f), new Vector2(235f, 34f),
                Vector2.zero);

            Text showcaseText;
            showcaseOpenButton = CreateButton("Character Showcase", heroPanel,
                new Color(0.12f, 0.42f, 0.62f, 0.98f), out showcaseText);
            showcaseText.text = "캐릭터 보기";
            showcaseText.fontSize = 16;
            SetAnchored(showcaseOpenButton.GetComponent<RectTransform>(), Vector2.zero,
                new Vector2(570f, 20f), new Vector2(116f, 42f), Vector2.zero);
            showcaseOpenButton.onClick.AddListener(OpenShowcase);

            Text hubText;
            hubOpenButton = CreateButton("Expedition Hub", heroPanel,
                new Color(0.42f, 0.26f, 0.62f, 0.96f), out hubText);
            hubText.text = "거점 보기 [H]";
            hubText.fontSize = 16;
            SetAnchored(hubOpenButton.GetComponent<RectTransform>(), Vector2.zero,
                new Vector2(698f, 20f), new Vector2(138f, 42f), Vector2.zero);
            hubOpenButton.onClick.AddListener(OpenHub);
        }
    }
}
