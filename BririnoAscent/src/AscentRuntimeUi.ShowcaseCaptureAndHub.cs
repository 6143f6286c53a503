using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
#if ENABLE_INPUT_SYSTEM
using UnityEngine.InputSystem.UI;
#endif

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        System.Collections.IEnumerator RunCharacterShowcaseCapture()
        {
            yield return null;
            OpenShowcase();
            yield return new WaitForSecondsRealtime(0.75f);
            string captureDirectory = System.IO.Path.Combine(
                Application.persistentDataPath, "CharacterShowcaseCaptures");
            System.IO.Directory.CreateDirectory(captureDirectory);
            foreach (HeroRoleDefinition role in HeroRoleCatalog.All) {
                SelectShowcaseRole(role.Id);
                heroPreviewStage.ResetShowcaseView();
                heroPreviewStage.RotateShowcase(role.Id == HeroRoleId.Lumi ? -12f
                    : role.Id == HeroRoleId.Bram ? 10f : -8f);
                heroPreviewStage.ZoomShowcase(0.08f);
                heroPreviewStage.PlayShowcaseIdle();
                yield return new WaitForSecondsRealtime(0.75f);
                string path = System.IO.Path.Combine(captureDirectory, role.DisplayName + ".png");
                bool saved = heroPreviewStage.CaptureShowcase(path);
                yield return new WaitForSecondsRealtime(0.1f);
                Debug.Log(string.Format(
                    "[CharacterShowcaseCapture] role={0} zoom={1:0.00} distance={2:0.00}m framing={3} bramArms={4}/{5}/{6} saved={7} path={8}",
                    role.DisplayName, heroPreviewStage.ShowcaseZoom01,
                    heroPreviewStage.ShowcaseCameraDistance,
                    heroPreviewStage.ShowcaseFramingReady,
                    heroPreviewStage.ShowcaseBramUpperArmCoverReady,
                    heroPreviewStage.ShowcaseBramUpperArmCoverCount,
                    heroPreviewStage.ShowcaseBramUpperArmCoverLodRegistrations,
                    saved, path));
            }
            SelectShowcaseCosmetic(IxdetraCosmeticId.Origin);
            SetShowcaseLineup(true);
            heroPreviewStage.ResetShowcaseView();
            yield return new WaitForSecondsRealtime(0.55f);
            heroPreviewStage.SetLineupSelection(showcaseRole);
            yield return new WaitForSecondsRealtime(0.18f);
            string lineupRelativePath = System.IO.Path.Combine(
                "CharacterShowcaseCaptures",
                "PartyLineup.png");
            string lineupPath = System.IO.Path.Combine(
                Application.persistentDataPath, lineupRelativePath);
            bool lineupSaved = heroPreviewStage.CaptureShowcase(lineupPath);
            yield return new WaitForSecondsRealtime(0.1f);
            Debug.Log(string.Format(
                "[CharacterShowcaseCapture] lineup={0}/{1} framing={2}/{3} saved={4} path={5}",
                heroPreviewStage.LineupRoleMask, heroPreviewStage.LineupModelCount,
                heroPreviewStage.LineupFramingReady,
                heroPreviewStage.LineupFramingDiagnostic, lineupSaved, lineupPath));
            SetShowcaseLineup(false);

            int launchRoleMask = 0;
            int introRoleMask = 0;
            foreach (HeroRoleDefinition role in HeroRoleCatalog.All) {
                if (!game.ChoosingHero) {
                    game.RestartRun();
                    yield return null;
                    OpenShowcase();
                    yield return new WaitForSecondsRealtime(0.2f);
                }
                SelectShowcaseRole(role.Id);
                BeginShowcaseExpeditionConfirmation(false);
                yield return new WaitForSecondsRealtime(0.38f);
                string launchRelativePath = System.IO.Path.Combine(
                    "CharacterShowcaseCaptures",
                    "Launch" + role.DisplayName + ".png");
                string launchPath = System.IO.Path.Combine(
                    Application.persistentDataPath, launchRelativePath);
                bool launchAspectReady = heroPreviewStage.ProbeShowcaseLaunchAspects();
                bool launchSaved = heroPreviewStage.CaptureShowcase(launchPath);
                if (launchSaved && launchAspectReady) {
                    launchRoleMask |= 1 << (int)role.Id;
                }
                Debug.Log(string.Format(
                    "[CharacterShowcaseCapture] launch={0}/{1}/{2} prewarm={3} framing={4}/{5}/{6} saved={7} path={8}",
                    heroPreviewStage.ShowcaseLaunchRole,
                    heroPreviewStage.ShowcaseLaunchEffectActive,
                    heroPreviewStage.ShowcaseLaunchPeakParts,
                    ShowcaseLaunchResourcesPrepared,
                    heroPreviewStage.ShowcaseLaunchFramingReady,
                    launchAspectReady,
                    heroPreviewStage.ShowcaseLaunchFramingDiagnostic,
                    launchSaved, launchPath));
                RequestShowcaseConfirmationSkip();
                yield return
                    new WaitForSecondsRealtime(0.3f);
                BeginShowcaseExpeditionConfirmation(true);
                RequestShowcaseConfirmationSkip();
                yield return
                    new WaitForSecondsRealtime(0.29f);

                yield return new WaitForEndOfFrame();
                string introPath = System.IO.Path.Combine(captureDirectory, "IntroBridge" + role.DisplayName
                    + ".png");
                Texture2D introScreenshot = new Texture2D(
                    Screen.width, Screen.height, TextureFormat.RGB24, false);
                introScreenshot.ReadPixels(
                    new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                introScreenshot.Apply(false, false);
                bool introSaved = introScreenshot.width > 0 && introScreenshot.height > 0;
                if (introSaved) {
                    System.IO.File.WriteAllBytes(introPath, introScreenshot.EncodeToPNG());
                }
                UnityEngine.Object.Destroy(introScreenshot);
                FollowCamera actionCamera = FindFirstObjectByType<FollowCamera>();
                ExpeditionRoomEnvironment introEnvironment =
                    FindFirstObjectByType<ExpeditionRoomEnvironment>();
                bool poseReady = game.Player.Role.Id == role.Id && game.Player.HeroIntroPoseReady;
                bool signatureReady = game.Player.HeroIntroSignatureVfxReady;
                bool stageReady = introEnvironment != null
                    && introEnvironment.HeroIntroStageReady
                    && introEnvironment.HeroIntroLightingReady
                    && introEnvironment.HeroIntroStageRole == role.Id;
                bool contactsReady = ValidateHeroIntroContactShadows(game);
                bool enemiesHidden = EnemyVisual.HeroIntroEnemiesHidden
                    && EnemyVisual.HeroIntroHiddenVisualCount == game.Enemies.Count
                    && game.Enemies.Count > 0;
                bool identityReady = HeroIntroIdentityContrastReady
                    && HeroIntroIdentityLayoutReady
                    && ProbeHeroIntroIdentityAspects();
                bool introReady = introSaved && poseReady && signatureReady && stageReady
                    && contactsReady && enemiesHidden
                    && actionCamera?.HeroIntroBridgeReady == true
                    && actionCamera.HeroIntroPartyStagingReady
                    && actionCamera.HeroIntroPartyIdlePresentations == 2
                    && identityReady;
                if (introReady) {
                    introRoleMask |= 1 << (int)role.Id;
                }
                Debug.Log(string.Format(
                    "[CharacterShowcaseCapture] introRole={0} pose={1}/{2}/{3} signature={4}/{5}/{6}/{7} bridge={8}/{9} party={10}/{11} stage={12}/{13}/lighting:{14}/contacts:{15} enemiesHidden={16}/{17} identity={18}/{19}/{20} saved={21} path={22}",
                    role.Id, poseReady, game.Player.HeroIntroPosePresentations,
                    CharacterVisual.HeroIntroPoseRoleMask,
                    signatureReady, game.Player.HeroIntroSignatureVfxPresentations,
                    game.Player.LastHeroIntroSignatureVfxParts,
                    CharacterVisual.HeroIntroSignatureVfxRoleMask,
                    actionCamera?.HeroIntroBridgeReady,
                    actionCamera?.HeroIntroBridgeDiagnostic,
                    actionCamera?.HeroIntroPartyStagingReady,
                    actionCamera?.HeroIntroPartyStagingDiagnostic,
                    stageReady, introEnvironment?.HeroIntroStageVisualParts,
                    introEnvironment?.HeroIntroLightingReady, contactsReady,
                    enemiesHidden, EnemyVisual.HeroIntroHiddenVisualCount,
                    identityReady, HeroIntroIdentityAspectMask,
                    HeroIntroIdentityLayoutDiagnostic,
                    introSaved, introPath));
            }
            Debug.Log(string.Format(
                "[CharacterShowcaseCapture] allRoles launch={0}/7 intro={1}/7 pose={2}/7 signature={3}/7 companionIdle={4}/7",
                launchRoleMask, introRoleMask,
                CharacterVisual.HeroIntroPoseRoleMask,
                CharacterVisual.HeroIntroSignatureVfxRoleMask,
                CharacterVisual.HeroIntroCompanionIdleRoleMask));
            Application.Quit(
                lineupSaved && launchRoleMask == 7
                    && introRoleMask == 7
                    && CharacterVisual.HeroIntroPoseRoleMask == 7
                    && CharacterVisual.HeroIntroSignatureVfxRoleMask == 7
                    && CharacterVisual.HeroIntroCompanionIdleRoleMask == 7
                    ? 0 : 12);
        }
        void BuildHubPanel()
        {
            hubPanel = CreatePanel("Ixdetra Hub", safeRoot, new Color(0.025f, 0.035f, 0.09f, 0.985f));
            SetAnchored(hubPanel, new Vector2(.5f, .5f), Vector2.zero, new Vector2(900f, 600f), new Vector2(.5f, .5f));
            var title = CreateText("Title", hubPanel, 28, TextAnchor.MiddleLeft, new Color(.84f,.89f,1f), true);
            title.text = "마스크링 보관소 · 외형 팔레트";
            SetAnchored(title.rectTransform, new Vector2(0,1), new Vector2(28,-22), new Vector2(560,42), new Vector2(0,1));
            hubVaultText = CreateText("Vault", hubPanel, 18, TextAnchor.MiddleRight, new Color(1f,.78f,.3f), true);
            SetAnchored(hubVaultText.rectTransform, new Vector2(1,1), new Vector2(-28,-22), new Vector2(250,42), new Vector2(1,1));
            var description = CreateText("Description", hubPanel, 16, TextAnchor.MiddleLeft, new Color(.66f,.74f,.9f), true);
            description.text = "전투 능력치는 바뀌지 않습니다. 숙련도와 파편으로 외형 색상을 해금하세요.";
            SetAnchored(description.rectTransform, new Vector2(0,1), new Vector2(28,-67), new Vector2(820,30), new Vector2(0,1));

            for (int i = 0; i < HeroRoleCatalog.All.Count; i++) {
                HeroRoleDefinition definition = HeroRoleCatalog.All[i];
                Button button = CreateButton(definition.DisplayName + " Hub", hubPanel,
                    Color.Lerp(new Color(.07f,.08f,.14f), definition.AccentColor, .24f), out Text text);
                hubRoleButtons[i] = button;
                SetAnchored(button.GetComponent<RectTransform>(), new Vector2(.5f,1), new Vector2(-270f + i * 270f,-108f), new Vector2(220,220), new Vector2(.5f,1));
                text.text = definition.DisplayName.ToUpper();
                text.fontSize = 20;
                text.alignment = TextAnchor.LowerCenter;
                text.rectTransform.offsetMin = new Vector2(6,8);
                text.rectTransform.offsetMax = new Vector2(-6,-168);
                RectTransform preview = CreateRect(definition.DisplayName + " Hub Preview", button.transform);
                SetAnchored(preview, new Vector2(.5f,1), new Vector2(0,-5), new Vector2(208,164), new Vector2(.5f,1));
                RawImage image = preview.gameObject.AddComponent<RawImage>();
                image.raycastTarget = false;
                heroPreviewStage.Bind(definition, image);
                text.transform.SetAsLastSibling();
                HeroRoleId selectedRole = definition.Id;
                button.onClick.AddListener(() => SelectHubRole(selectedRole));
            }

            hubRoleText = CreateText("Selected Role", hubPanel, 19, TextAnchor.UpperLeft, Color.white, true);
            SetAnchored(hubRoleText.rectTransform, new Vector2(0,0), new Vector2(30,108), new Vector2(200,110), Vector2.zero);
            for (int i = 0; i < IxdetraCosmeticCatalog.All.Count; i++) {
                IxdetraCosmeticDefinition cosmetic = IxdetraCosmeticCatalog.All[i];
                Button button = CreateButton(cosmetic.DisplayName, hubPanel, new Color(.16f,.2f,.34f,.96f), out Text text);
                cosmeticButtons[i] = button;
                cosmeticTexts[i] = text;
                SetAnchored(button.GetComponent<RectTransform>(), Vector2.zero, new Vector2(250 + i * 194,88), new Vector2(178,82), Vector2.zero);
                text.fontSize = 16;
                text.lineSpacing = 1.05f;
                IxdetraCosmeticId selectedCosmetic = cosmetic.Id;
                button.onClick.AddListener(() => AcquireOrEquipCosmetic(selectedCosmetic));
            }
            hubMessageText = CreateText("Hub Message", hubPanel, 16, TextAnchor.MiddleLeft, new Color(.55f,.9f,.82f), true);
            SetAnchored(hubMessageText.rectTransform, Vector2.zero, new Vector2(250,34), new Vector2(490,34), Vector2.zero);
            hubCloseButton = CreateButton("Close Hub", hubPanel, new Color(.22f,.25f,.4f,.96f), out Text closeText);
            closeText.text = "원정 선택으로";
            SetAnchored(hubCloseButton.GetComponent<RectTransform>(), Vector2.zero, new Vector2(748,24), new Vector2(126,44), Vector2.zero);
            hubCloseButton.onClick.AddListener(CloseHub);
        }

        void OpenHub()
        {
            showcaseVisible = false;
            hubVisible = true;
            hubMessageText.text = string.Empty;
            SelectHubRole(hubRole);
        }

        void CloseHub() => hubVisible = false;

        void SelectHubRole(HeroRoleId role)
        {
            hubRole = role;
            hubMessageText.text = string.Empty;
            UpdateHub();
        }

        void AcquireOrEquipCosmetic(IxdetraCosmeticId cosmetic)
        {
            MetaProgression.TryAcquireOrEquipCosmetic(hubRole, cosmetic, out string message);
            hubMessageText.text = message;
            heroPreviewStage.Refresh(hubRole);
            UpdateHub();
        }

        void UpdateHub()
        {
            if (hubPanel == null) return;
            HeroRoleDefinition definition = HeroRoleCatalog.Get(hubRole);
            IxdetraCosmeticId equipped = MetaProgression.GetEquippedCosmetic(hubRole);
            hubVaultText.text = $"보관 파편 {MetaProgression.BankedShards}";
            hubRoleText.text = definition.DisplayName.ToUpper() + "\n" + MetaProgression.RoleSummary(hubRole);
            for (int i = 0; i < hubRoleButtons.Length; i++) {
                SetButtonColor(hubRoleButtons[i], i == (int)hubRole
                    ? Color.Lerp(HeroRoleCatalog.All[i].AccentColor, Color.white, .22f)
                    : Color.Lerp(HeroRoleCatalog.All[i].AccentColor, Color.black, .55f));
            }
            for (int i = 0; i < cosmeticButtons.Length; i++) {
                IxdetraCosmeticDefinition cosmetic = IxdetraCosmeticCatalog.All[i];
                bool owned = MetaProgression.OwnsCosmetic(hubRole, cosmetic.Id);
                bool unlocked = MetaProgression.GetRoleLevel(hubRole) >= cosmetic.RequiredMastery;
                string state = equipped == cosmetic.Id ? "장착 중"
                    : owned ? "보유 · 장착하기"
                    : !unlocked ? $"숙련 {cosmetic.RequiredMastery} 필요"
                    : $"해금 · {cosmetic.Cost} 파편";
                cosmeticTexts[i].text = IxdetraCosmeticCatalog.KoreanName(cosmetic.Id)
                    + "\n" + cosmetic.Description + "\n" + state;
                cosmeticButtons[i].interactable = owned || (unlocked
                    && MetaProgression.BankedShards >= cosmetic.Cost);
                SetButtonColor(cosmeticButtons[i],
                    equipped == cosmetic.Id
                        ? IxdetraCosmeticCatalog.Accent(definition, cosmetic.Id)
                        : new Color(.18f,.22f,.36f));
            }
        }

        System.Collections.IEnumerator RunHubKoreanVisualCapture()
        {
            float deadline = Time.realtimeSinceStartup + 8f;
            while ((game?.ChoosingHero != true || !wasChoosingHero) && Time.realtimeSinceStartup < deadline) yield return null;
            if (game?.ChoosingHero != true || !wasChoosingHero) {
                Debug.LogError("[HubKoreanVisualCapture] hero selection did not open");
                Application.Quit(84);
                yield break;
            }
            OpenHub();
            SelectHubRole(HeroRoleId.Bram);
            yield return null;
            yield return null;
            bool visible = hubPanel.gameObject.activeInHierarchy;
            Text title = hubPanel.Find("Title")?.GetComponent<Text>();
            bool titleReady = title?.text == "마스크링 보관소 · 외형 팔레트";
            bool labelsReady = hubVaultText.text.StartsWith("보관 파편 ", StringComparison.Ordinal)
                && MenuSelectionLabel("Close Hub") == "원정 선택으로";
            for (int i = 0; i < cosmeticTexts.Length; i++) {
                labelsReady &= cosmeticTexts[i].text.StartsWith(
                    IxdetraCosmeticCatalog.KoreanName(IxdetraCosmeticCatalog.All[i].Id) + "\n",
                    StringComparison.Ordinal)
                    && !cosmeticTexts[i].text.Contains("EQUIPPED")
                    && !cosmeticTexts[i].text.Contains("UNLOCK");
            }
            string captures = System.IO.Path.Combine(
                DevelopmentStorageScope.PersistentPath, "HubKoreanCaptures");
            System.IO.Directory.CreateDirectory(captures);
            int originalWidth = Screen.width, originalHeight = Screen.height;
            Vector2Int[] sizes = { new Vector2Int(1920,1080), new Vector2Int(960,540) };
            bool captured = true;
            foreach (Vector2Int size in sizes) {
                Screen.SetResolution(size.x, size.y, false);
                yield return new WaitForSecondsRealtime(0.35f);
                string path = System.IO.Path.Combine(captures, $"{size.x}x{size.y}-Bram.png");
                ScreenCapture.CaptureScreenshot(path);
                yield return new WaitForSecondsRealtime(0.5f);
                captured &= System.IO.File.Exists(path) && Screen.width == size.x && Screen.height == size.y;
            }
            Screen.SetResolution(originalWidth, originalHeight, false);
            bool isolation = heroPreviewStage?.LineupPreviewIsolationReady ?? false;
            bool passed = visible && titleReady && labelsReady && isolation && captured;
            Debug.Log($"[HubKoreanVisualCapture] visible={visible} title={titleReady} labels={labelsReady} isolation={isolation} captured={captured} passed={passed} directory={captures}");
            Application.Quit(passed ? 0 : 84);
        }

        Button CreateRoleButton(Transform parent, HeroRoleId id,
            Vector2 position, string roleType)
        {
            HeroRoleDefinition definition = HeroRoleCatalog.Get(id);
            Button button = CreateButton(definition.DisplayName, parent,
                Color.Lerp(new Color(0.08f, 0.10f, 0.16f, 0.98f),
                    definition.AccentColor, 0.28f), out Text text);
            heroCardButtons[(int)id] = button;
            Outline focusPulse = button.gameObject.AddComponent<Outline>();
            focusPulse.effectColor = new Color(0.55f, 0.95f, 1f, 1f);
            focusPulse.effectDistance = new Vector2(5f, -5f);
            focusPulse.enabled = false;
            pauseFocusOutlines.Add(focusPulse);
            SetAnchored(button.GetComponent<RectTransform>(), new Vector2(.5f,1f), position, new Vector2(220,278), new Vector2(.5f,1f));
            text.fontSize = 17;
            text.lineSpacing = 0.92f;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 14;
            text.resizeTextMaxSize = 17;
            text.alignment = TextAnchor.UpperCenter;
            text.text = $"{definition.DisplayName.ToUpper()}\n{roleType}\n{definition.KoreanSkillName}\n체력 {definition.MaxHealth:0}  ·  공격 {definition.BaseDamage:0}\n{MetaProgression.RoleSummary(id)}";
            roleCardTexts[(int)id] = text;
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = new Vector2(8f, 6f);
            text.rectTransform.offsetMax = new Vector2(-8f, -128f);

            RectTransform preview = CreateRect("3D Preview", button.transform);
            SetAnchored(preview, new Vector2(.5f, 1f), new Vector2(0f, -8f),
                new Vector2(204f, 116f), new Vector2(.5f, 1f));
            RawImage image = preview.gameObject.AddComponent<RawImage>();
            image.raycastTarget = false;
            heroPreviewStage.Bind(definition, image);
            text.transform.SetAsLastSibling();

            button.onClick.AddListener(() => {
                if (runSeedInput != null) {
                    game?.SetRunSeed(runSeedInput.text);
                }
                game?.SelectHero(id, 0f, 0.5f);
            });
            return button;
        }

        void BuildUpgradePanel()
        {
            upgradePanel = CreatePanel("Upgrade Selection", safeRoot, new Color(.035f,.045f,.11f,.97f));
            SetAnchored(upgradePanel, new Vector2(.5f,.5f), Vector2.zero,
                new Vector2(760f, Application.isMobilePlatform ? 410f : 450f), new Vector2(.5f,.5f));
            var title = CreateText("Title", upgradePanel, 27, TextAnchor.MiddleCenter, new Color(.82f,.88f,1f), true);
            title.text = "균열의 축복 — 강화를 하나 선택하세요";
            SetAnchored(title.rectTransform, new Vector2(.5f,1f), new Vector2(0,-20), new Vector2(700,40), new Vector2(.5f,1f));

            firstUpgradeButton = CreateBlessingButton(0, new Vector2(-240,-82));
            CreateBlessingButton(1, new Vector2(0,-82));
            CreateBlessingButton(2, new Vector2(240,-82));

            var switchLabel = CreateText("Switch Label", upgradePanel, 16, TextAnchor.MiddleLeft, new Color(.7f,.75f,.9f), true);
            switchLabel.text = "웨이브 사이 역할 변경";
            SetAnchored(switchLabel.rectTransform, new Vector2(0,0), new Vector2(25,22), new Vector2(190,34), new Vector2(0,0));
            CreateRoleSwitchButton(HeroRoleId.Lumi, 225);
            CreateRoleSwitchButton(HeroRoleId.Bram, 350);
            CreateRoleSwitchButton(HeroRoleId.Nox, 475);
        }

        void BuildRoutePanel()
        {
            routePanel = CreatePanel("Expedition Route", safeRoot, new Color(.025f,.035f,.09f,.985f));
            SetAnchored(routePanel, new Vector2(.5f,.5f), Vector2.zero, new Vector2(820,500), new Vector2(.5f,.5f));
            var title = CreateText("Title", routePanel, 28, TextAnchor.MiddleCenter, new Color(.84f,.9f,1f), true);
            title.text = "다음 경로를 선택하세요";
            SetAnchored(title.rectTransform, new Vector2(.5f,1f), new Vector2(0,-24), new Vector2(720,42), new Vector2(.5f,1f));
            routeHistoryText = CreateText("Route History", routePanel, 16, TextAnchor.MiddleCenter, new Color(.64f,.72f,.9f), true);
            SetAnchored(routeHistoryText.rectTransform, new Vector2(.5f,1f), new Vector2(0,-72), new Vector2(750,50), new Vector2(.5f,1f));

            for (int i = 0; i < routeButtons.Length; i++) {
                Button button = CreateButton("Route " + (i + 1), routePanel,
                    new Color(.14f,.24f,.38f,.97f), out Text text);
                routeButtons[i] = button; routeTexts[i] = text;
                SetAnchored(button.GetComponent<RectTransform>(), new Vector2(.5f,1), new Vector2(i==0?-195:195,-140), new Vector2(350,260), new Vector2(.5f,1));
                text.fontSize = 20; text.lineSpacing = 1.2f;
                int selectedIndex = i;
                button.onClick.AddListener(() => {
                    game?.ChooseRoute(selectedIndex);
                });
                if (i == 0) firstRouteButton = button;
            }
            var hint = CreateText("Hint", routePanel, 16, TextAnchor.MiddleCenter, new Color(.7f,.78f,.92f), true);
            hint.text = "선택한 경로는 되돌릴 수 없습니다. 같은 시드는 같은 경로 후보를 생성합니다.";
            SetAnchored(hint.rectTransform, new Vector2(.5f,0), new Vector2(0,30), new Vector2(720,36), new Vector2(.5f,0));
        }
    }
}
