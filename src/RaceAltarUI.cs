/*
 * Builds and runs the altar's in-game menus on one persistent overlay canvas: a race selector, a
 * panel for players who already have a race (paid switch or champion devotion), a two-card god
 * picker and a shared confirm popup. Only one main panel lives in _panel at a time, so each screen
 * change closes the current panel before opening the next. Close() tears down the panel, any
 * confirm popup and the input block together. While a panel is open, two Harmony patches read
 * _inputBlocked to stop player input and keep the cursor free. Costs are counted and taken by item
 * prefab name, and the race or devotion change is handed to ValheimRacesPlugin only after the
 * player confirms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

/// <summary>
/// Static, so all menu state lives in the fields below for the whole game session.
/// </summary>
public static class RaceAltarUI
{
    /// <summary>
    /// Root of the overlay canvas, created once by EnsureCanvas and kept across scene loads; every
    /// panel and popup is parented here.
    /// </summary>
    private static GameObject _canvasRoot;
    /// <summary>
    /// The single open main panel. Non-null means an altar screen is showing, which is what IsOpen
    /// and the early returns in the Open methods test.
    /// </summary>
    private static GameObject _panel;

    /// <summary>
    /// Text colors applied by StyleVanillaText: TitleColor for titles, BodyColor for everything
    /// else.
    /// </summary>
    private static readonly Color TitleColor = new Color(0.9f, 0.74f, 0.38f);
    private static readonly Color BodyColor = new Color(0.93f, 0.88f, 0.76f);
    /// <summary>
    /// Flat fallbacks, used only when the matching embedded sprite can't be loaded.
    /// </summary>
    private static readonly Color PanelBg = new Color(0.06f, 0.045f, 0.03f, 0.92f);
    private static readonly Color ButtonBg = new Color(0.35f, 0.28f, 0.18f, 1f);
    /// <summary>
    /// Each asset name pairs with a lazily filled sprite field; the getters below build the sprite
    /// on first use and return the cached one afterwards.
    /// </summary>
    private const string SelectorPanelBgAssetName = "ui_painel_selecao_racas.png";
    private static Sprite _selectorPanelBgSprite;
    private const string PergaminhoAssetName = "ui_painel_pergaminho.png";
    private static Sprite _pergaminhoSprite;
    private const string ButtonBgAssetName = "ui_botao_raca.png";
    private static Sprite _buttonBgSprite;
    /// <summary>
    /// Kept apart from _panel so the popup can be shown over a panel and dismissed without closing
    /// it.
    /// </summary>
    private static GameObject _confirmPanel;
    /// <summary>
    /// Per-god banner cache; the tried set records gods already attempted so a missing asset isn't
    /// reloaded on every card build.
    /// </summary>
    private static readonly Dictionary<string, Sprite> _championBannerSprites = new Dictionary<string, Sprite>();
    private static readonly HashSet<string> _championBannerTried = new HashSet<string>();

    /// <summary>
    /// Only the main panel counts; a confirm popup on its own does not make this true.
    /// </summary>
    public static bool IsOpen => _panel != null;

    /// <summary>
    /// Input gate that is set while an altar panel is open and cleared by Close().
    /// </summary>
    private static bool _inputBlocked;

    /// <summary>
    /// Postfix on PlayerController.TakeInput: while blocked it reports that the player may not take
    /// input, whatever the original returned, so movement and actions stop behind the menu.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    private static class BlockPlayerInputWhileAltarOpenPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (_inputBlocked) __result = false;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    private static class BlockMouseCaptureWhileAltarOpenPatch
    {
        /// <summary>
        /// Returning false skips the game's own mouse capture for this frame, and the cursor is
        /// forced unlocked and visible so it stays usable on the panel. When not blocked the
        /// original runs unchanged.
        /// </summary>
        private static bool Prefix()
        {
            if (!_inputBlocked) return true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;
        }
    }

    /// <summary>
    /// Builds the 9-sliced selector background on first use. The border is left, bottom, right, top
    /// in pixels, so those edges stay unscaled while the middle stretches to the 560x620 panel. A
    /// failed load returns null without caching, so the next call tries again.
    /// </summary>
    private static Sprite GetSelectorPanelBgSprite()
    {
        if (_selectorPanelBgSprite != null) return _selectorPanelBgSprite;
        var tex = ValheimRacesPlugin.LoadTextureFromEmbeddedPublic(SelectorPanelBgAssetName);
        if (tex == null) return null;
        _selectorPanelBgSprite = Sprite.Create(
            tex,
            new Rect(0f, 0f, tex.width, tex.height),
            new Vector2(0.5f, 0.5f),
            100f,
            0,
            SpriteMeshType.FullRect,
            new Vector4(50f, 55f, 65f, 55f));
        return _selectorPanelBgSprite;
    }

    /// <summary>
    /// Same lazy 9-slice pattern, shared by the switch panel, the confirm popup and every race
    /// entry in the scroll list.
    /// </summary>
    private static Sprite GetPergaminhoSprite()
    {
        if (_pergaminhoSprite != null) return _pergaminhoSprite;
        var tex = ValheimRacesPlugin.LoadTextureFromEmbeddedPublic(PergaminhoAssetName);
        if (tex == null) return null;
        _pergaminhoSprite = Sprite.Create(
            tex,
            new Rect(0f, 0f, tex.width, tex.height),
            new Vector2(0.5f, 0.5f),
            100f,
            0,
            SpriteMeshType.FullRect,
            new Vector4(55f, 40f, 75f, 30f)); // keep the rolled-scroll edges intact
        return _pergaminhoSprite;
    }

    /// <summary>
    /// Lazily builds the sprite shared by CreateButton and CreateBanner; as with the other getters,
    /// a failed load is retried on the next call.
    /// </summary>
    private static Sprite GetButtonBgSprite()
    {
        if (_buttonBgSprite != null) return _buttonBgSprite;
        var tex = ValheimRacesPlugin.LoadTextureFromEmbeddedPublic(ButtonBgAssetName);
        if (tex == null) return null;
        _buttonBgSprite = Sprite.Create(
            tex,
            new Rect(0f, 0f, tex.width, tex.height),
            new Vector2(0.5f, 0.5f),
            100f,
            0,
            SpriteMeshType.FullRect,
            new Vector4(85f, 80f, 85f, 80f));
        return _buttonBgSprite;
    }

    /// <summary>
    /// Loads a champion god "banner" — a finished card image embedded as
    /// champion_banner_&lt;god&gt;.png. Returned as a single untrimmed sprite, not
    /// 9-sliced, so it is simply scaled to fit the card. Each god is looked up
    /// only once; a missing asset is remembered and yields null afterwards.
    /// </summary>
    private static Sprite GetChampionBannerSprite(string god)
    {
        // The extra null test also skips a Unity sprite that has since been destroyed.
        if (_championBannerSprites.TryGetValue(god, out var cached) && cached != null) return cached;
        if (_championBannerTried.Contains(god)) return null;
        // The god is marked before loading, so when the texture is missing this call returns null
        // and every later call stops at the check above.
        _championBannerTried.Add(god);

        var tex = ValheimRacesPlugin.LoadTextureFromEmbeddedPublic("champion_banner_" + god + ".png");
        if (tex == null) return null;

        // No 9-slice border: these renders already carry their own finished border,
        // so the whole canvas is used and simply scaled to fit the card.
        var sprite = Sprite.Create(
            tex,
            new Rect(0f, 0f, tex.width, tex.height),
            new Vector2(0.5f, 0.5f),
            100f);

        _championBannerSprites[god] = sprite;
        return sprite;
    }

    /// <summary>
    /// Applies the 9-sliced background sprite when it is available, otherwise
    /// falls back to the flat dark panel color.
    /// </summary>
    private static void ApplyPanelBg(Image img, Sprite sprite)
    {
        // With a sprite the tint is reset to white so the artwork keeps its own colors; without
        // one the Image renders as a solid PanelBg rectangle.
        if (sprite != null)
        {
            img.sprite = sprite;
            img.type = Image.Type.Sliced;
            img.color = Color.white;
        }
        else
        {
            img.color = PanelBg;
        }
    }

    /// <summary>
    /// Gives plain Text components an outline and shadow so they read like the
    /// rest of the game's in-menu text instead of looking flat.
    /// </summary>
    private static void StyleVanillaText(Text t, bool isTitle)
    {
        if (t == null) return;
        t.color = isTitle ? TitleColor : BodyColor;
        // Reuses an existing Outline so styling the same Text twice doesn't stack effects.
        var outline = t.gameObject.GetComponent<Outline>() ?? t.gameObject.AddComponent<Outline>();
        outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
        outline.effectDistance = new Vector2(1.1f, -1.1f);
        // Outline derives from Shadow, so GetComponents<Shadow> also returns the Outline; the
        // exact-type filter finds a plain Shadow, otherwise a separate one is added.
        var shadow = t.gameObject.GetComponents<Shadow>().FirstOrDefault(c => c.GetType() == typeof(Shadow)) ?? t.gameObject.AddComponent<Shadow>();
        shadow.effectColor = new Color(0f, 0f, 0f, 0.5f);
        shadow.effectDistance = new Vector2(1.3f, -1.3f);
    }

    /// <summary>
    /// Turns the comma-separated AltarRaces setting into (id, label) pairs in setting order. For
    /// example " human, ,elf" yields human and elf, each kept only if it exists in Races and its
    /// Enabled setting is true; a race listed twice is kept twice.
    /// </summary>
    private static (string Id, string Label)[] BuildOptions()
    {
        var results = new List<(string Id, string Label)>();
        // A missing setting is treated as empty, which produces no options.
        string raw = ValheimRacesPlugin.AltarRaces?.Value ?? "";
        foreach (string part in raw.Split(','))
        {
            string race = part.Trim();
            if (string.IsNullOrWhiteSpace(race)) continue;
            if (!ValheimRacesPlugin.Races.TryGetValue(race, out var cfg) || !cfg.Enabled.Value) continue;
            // Prefers the plugin instance's name lookup and falls back to the config's DisplayName
            // when there is no instance.
            string label = ValheimRacesPlugin.Instance != null
                ? ValheimRacesPlugin.Instance.GetRaceName(race)
                : cfg.DisplayName;
            results.Add((race, label));
        }
        return results.ToArray();
    }

    /// <summary>
    /// Shows the race selector. In switch mode the chosen race is charged for at confirm time and
    /// the bottom button goes back to the switch panel; otherwise it is a free pick with a plain
    /// close button.
    /// </summary>
    public static void Open(Player player, bool switchMode = false)
    {
        // A second call while any altar panel is open does nothing.
        if (_panel != null) return;

        // Read once here and captured by the confirm callback below, falling back to 50 Coins when
        // unset.
        var switchCostItem = ValheimRacesPlugin.AltarSwitchCostItem?.Value ?? "Coins";
        var switchCostAmount = ValheimRacesPlugin.AltarSwitchCostAmount?.Value ?? 50;

        // Buttons need an event system to receive clicks, and the canvas must exist before the
        // panel can be parented to it.
        EnsureEventSystem();
        EnsureCanvas();

        _panel = new GameObject("ValheimRaceAltarPanel", typeof(RectTransform));
        _panel.transform.SetParent(_canvasRoot.transform, false);
        var rt = _panel.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        // Size is in reference pixels; the canvas scaler maps it from 1920x1080 to the actual
        // screen.
        rt.sizeDelta = new Vector2(560, 620);
        rt.anchoredPosition = Vector2.zero;

        var bg = _panel.AddComponent<Image>();
        ApplyPanelBg(bg, GetSelectorPanelBgSprite());

        CreateText(_panel.transform, ValheimRacesPlugin.Text_UiEscolhaTitulo.Value, new Vector2(0, 244), 24, true);

        var options = BuildOptions();
        // With no enabled races the panel shows only a message and the bottom button, and input
        // stays blocked until it is closed.
        if (options.Length == 0)
        {
            CreateText(_panel.transform, ValheimRacesPlugin.Text_UiNenhumaRacaDisponivel.Value, new Vector2(0, 0), 16);
        }
        else
        {
            // Picking an entry only opens a confirm popup; nothing changes until Confirm is
            // pressed.
            CreateScrollList(_panel.transform, new Vector2(0, 20), new Vector2(500, 440), options, player,
                race =>
                {
                    string label = ValheimRacesPlugin.Instance != null
                        ? ValheimRacesPlugin.Instance.GetRaceName(race)
                        : race;
                    ShowConfirm(ValheimRacesPlugin.Fmt(ValheimRacesPlugin.Text_UiConfirmarRaca.Value, label), () =>
                    {
                        // The cost is checked again here, at confirm time, because TrySwitchRace
                        // only checked it when the selector opened. On a shortfall only the popup
                        // is gone and the selector stays open.
                        if (switchMode)
                        {
                            var inv = player.GetInventory();
                            if (inv == null || CountItemByPrefabName(inv, switchCostItem) < switchCostAmount)
                            {
                                player.Message(MessageHud.MessageType.Center,
                                    ValheimRacesPlugin.Fmt(ValheimRacesPlugin.Text_UiMoedaInsuficiente.Value, switchCostAmount, switchCostItem));
                                return;
                            }
                            // Order: the items are taken, SwitchRaceFromAltar runs for the player,
                            // and only then is the new race chosen through the same call a
                            // first-time pick uses.
                            RemoveItemByPrefabName(inv, switchCostItem, switchCostAmount);
                            ValheimRacesPlugin.SwitchRaceFromAltar(player);
                        }
                        ValheimRacesPlugin.ChooseRaceFromAltar(race);
                        // Runs last and also releases the input block and relocks the cursor.
                        Close();
                    });
                });
        }

        // Back closes this panel first, since OpenSwitchPanel returns early while _panel is set.
        if (switchMode)
            CreateButton(_panel.transform, ValheimRacesPlugin.Text_UiVoltar.Value, new Vector2(0, -278), 140, 36, () => { Close(); OpenSwitchPanel(player); });
        else
            CreateButton(_panel.transform, ValheimRacesPlugin.Text_UiFechar.Value, new Vector2(0, -278), 140, 36, Close);
        // Set once the panel exists, so the Harmony patches start blocking only when there is a
        // menu to use.
        BlockInput(true);
    }

    /// <summary>
    /// Panel for a player who already has a race: a paid switch button, a champion button when
    /// devotion is available, and close.
    /// </summary>
    public static void OpenSwitchPanel(Player player)
    {
        if (_panel != null) return;

        EnsureEventSystem();
        EnsureCanvas();

        // Shown when devotion is enabled (or its setting is missing) and the player has no
        // devotion yet. It changes the layout: the panel grows from 220 to 280 high, the title
        // moves from 60 to 90 and the switch button from 8 to 38.
        bool showChampionButton =
            (ValheimRacesPlugin.DevotionEnabled == null || ValheimRacesPlugin.DevotionEnabled.Value)
            && !ValheimRacesPlugin.HasDevotionPublic(player);

        _panel = new GameObject("ValheimRaceAltarSwitchPanel", typeof(RectTransform));
        _panel.transform.SetParent(_canvasRoot.transform, false);
        var rt = _panel.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(400, showChampionButton ? 280 : 220);
        rt.anchoredPosition = Vector2.zero;

        var bg = _panel.AddComponent<Image>();
        ApplyPanelBg(bg, GetPergaminhoSprite());

        CreateText(_panel.transform, ValheimRacesPlugin.Text_UiJaEscolheuTitulo.Value, new Vector2(0, showChampionButton ? 90 : 60), 20, true);

        // Same 50 Coins fallback as Open, so the price on the button matches what the selector
        // charges.
        string switchCostItem = ValheimRacesPlugin.AltarSwitchCostItem?.Value ?? "Coins";
        int switchCostAmount = ValheimRacesPlugin.AltarSwitchCostAmount?.Value ?? 50;

        // This button only checks that the player can pay; nothing is taken until a race is
        // confirmed in the selector opened by TrySwitchRace.
        CreateButton(_panel.transform, ValheimRacesPlugin.Fmt(ValheimRacesPlugin.Text_UiTrocarBotao.Value, switchCostAmount, switchCostItem),
            new Vector2(0, showChampionButton ? 38 : 8), 250, 46,
            () => TrySwitchRace(player, switchCostItem, switchCostAmount));

        if (showChampionButton)
            CreateButton(_panel.transform, ValheimRacesPlugin.Text_ChampionBotao.Value, new Vector2(0, -18), 250, 46,
                () => { Close(); OpenChampionPanel(player); });

        // With the champion row present the close button drops from -54 to -84, staying below the
        // champion button at -18.
        CreateButton(_panel.transform, ValheimRacesPlugin.Text_UiFechar.Value, new Vector2(0, showChampionButton ? -84 : -54), 140, 36, Close);
        BlockInput(true);
    }

    /// <summary>
    /// One card per god, outlined in the god's theme color. When the champion
    /// banner image is available it fills the card and a transparent click area
    /// near the bottom opens the confirm popup; otherwise the card falls back to
    /// a text header, the race tooltip and a regular button, so no card is blank.
    /// </summary>
    private static void CreateGodCard(Transform parent, string god, string buttonLabel,
        Vector2 centerPos, Color themeColor, Player player, string costItem, int costAmount)
    {
        // The card is 460x660, centered on centerPos inside the champion panel, and has no
        // background of its own.
        var card = new GameObject("Card_" + god, typeof(RectTransform));
        card.transform.SetParent(parent, false);
        var rt = card.GetComponent<RectTransform>();
        rt.anchoredPosition = centerPos;
        rt.sizeDelta = new Vector2(460, 660);

        // Border child stretched over the whole card (anchors 0 to 1, zero sizeDelta), carrying
        // the theme color as an Outline on a transparent Image.
        var border = new GameObject("Border", typeof(RectTransform));
        border.transform.SetParent(card.transform, false);
        var borderRt = border.GetComponent<RectTransform>();
        borderRt.anchorMin = Vector2.zero;
        borderRt.anchorMax = Vector2.one;
        borderRt.sizeDelta = Vector2.zero;
        var outline = border.AddComponent<Outline>();
        outline.effectColor = themeColor;
        outline.effectDistance = new Vector2(2, -2);
        var borderImg = border.AddComponent<Image>();
        borderImg.color = new Color(0, 0, 0, 0);

        // Null when the banner asset is missing; each layout choice below branches on this.
        var banner = GetChampionBannerSprite(god);

        var bannerGo = new GameObject("Banner", typeof(RectTransform));
        bannerGo.transform.SetParent(card.transform, false);
        var bannerRt = bannerGo.GetComponent<RectTransform>();
        // With the image the banner nearly fills the card (440x560 centered at 20, spanning -260
        // to 300); without it this object becomes a 380x44 header strip near the top at 250.
        bannerRt.anchoredPosition = new Vector2(0, banner != null ? 20 : 250);
        bannerRt.sizeDelta = banner != null ? new Vector2(440, 560) : new Vector2(380, 44);
        var bannerImg = bannerGo.AddComponent<Image>();
        if (banner != null)
        {
            bannerImg.sprite = banner;
            bannerImg.type = Image.Type.Simple;
            bannerImg.preserveAspect = true;
            bannerImg.color = Color.white;
        }
        else
        {
            // The fallback banner stays transparent and only hosts the god name text.
            bannerImg.color = new Color(0, 0, 0, 0);
            string godName = ValheimRacesPlugin.Instance != null
                ? ValheimRacesPlugin.Instance.GetRaceName(god)
                : god;
            // Text num filho: um GameObject só aceita um Graphic, e o Banner já tem o Image.
            var headerGo = new GameObject("Header", typeof(RectTransform));
            headerGo.transform.SetParent(bannerGo.transform, false);
            // Default center anchors, so the header takes the strip's size explicitly.
            headerGo.GetComponent<RectTransform>().sizeDelta = bannerRt.sizeDelta;
            var headerText = headerGo.AddComponent<Text>();
            headerText.text = godName.ToUpperInvariant();
            headerText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            headerText.fontSize = 26;
            headerText.alignment = TextAnchor.MiddleCenter;
            headerText.color = themeColor * 1.3f;
            StyleVanillaText(headerText, false);
        }

        if (banner == null)
        {
            // Fallback-only: the banner image already carries the god's details,
            // so this text is only shown when that asset is missing.
            CreateText(card.transform, ValheimRacesPlugin.GetRaceTooltipText(god), new Vector2(0, -30), 15);
        }

        if (banner != null)
        {
            // Invisible click target over the lower part of the banner.
            var clickArea = new GameObject("ChooseClickArea", typeof(RectTransform));
            clickArea.transform.SetParent(card.transform, false);
            var caRt = clickArea.GetComponent<RectTransform>();
            // Centered at -218 with height 60 it covers -248 to -188, just above the banner's
            // lower edge at -260.
            caRt.anchoredPosition = new Vector2(0, -218);
            caRt.sizeDelta = new Vector2(380, 60);
            var caImg = clickArea.AddComponent<Image>();
            // A fully transparent Image is still a raycast target, which is what lets this Button
            // receive clicks.
            caImg.color = new Color(0, 0, 0, 0);
            var caBtn = clickArea.AddComponent<Button>();
            caBtn.targetGraphic = caImg;
            // The click sound is played here because this Button is built directly; CreateButton
            // adds the sound only for its own buttons.
            caBtn.onClick.AddListener(() =>
            {
                ValheimRacesPlugin.PlayUiClickSound();
                ConfirmChampionChoice(player, god, costItem, costAmount);
            });
        }
        else
        {
            // Fallback button near the card's bottom edge, at -260 within a 660-high card.
            CreateButton(card.transform, buttonLabel.ToUpperInvariant(), new Vector2(0, -260), 340, 48,
                () => ConfirmChampionChoice(player, god, costItem, costAmount));
        }
    }

    /// <summary>
    /// Only asks; the cost check and devotion change run in TryBecomeChampion after Confirm.
    /// </summary>
    private static void ConfirmChampionChoice(Player player, string god, string costItem, int costAmount)
    {
        string godName = ValheimRacesPlugin.Instance != null
            ? ValheimRacesPlugin.Instance.GetRaceName(god)
            : god;
        ShowConfirm(ValheimRacesPlugin.Fmt(ValheimRacesPlugin.Text_UiConfirmarDeus.Value, godName),
            () => TryBecomeChampion(player, god, costItem, costAmount));
    }

    /// <summary>
    /// Champion picker: two god cards side by side with a cost line and a back button, all under
    /// one root so a single Close removes them.
    /// </summary>
    public static void OpenChampionPanel(Player player)
    {
        if (_panel != null) return;

        EnsureEventSystem();
        EnsureCanvas();

        _panel = new GameObject("ValheimRaceAltarChampionPanel", typeof(RectTransform));
        _panel.transform.SetParent(_canvasRoot.transform, false);
        var rt = _panel.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        // 980 wide holds both 460-wide cards at x = ±236: they span -466 to -6 and 6 to 466,
        // leaving a 12-unit gap.
        rt.sizeDelta = new Vector2(980, 800);
        rt.anchoredPosition = Vector2.zero;

        // No background Image here: _panel only serves as the root transform of
        // the cards so Close() can destroy everything at once.

        // Title banner at the top of the panel.
        CreateBanner(_panel.transform, ValheimRacesPlugin.Text_ChampionTitulo.Value, new Vector2(0, 350), 340, 50, 22, true);

        // Falls back to 3 TrophySeekerQueen when the devotion cost settings are missing.
        string costItem = ValheimRacesPlugin.DevotionCostItem?.Value ?? "TrophySeekerQueen";
        int costAmount = ValheimRacesPlugin.DevotionCostAmount?.Value ?? 3;

        var aesirColor = new Color(0.72f, 0.16f, 0.14f);
        var vanirColor = new Color(0.16f, 0.55f, 0.30f);

        CreateGodCard(_panel.transform, "aesir", ValheimRacesPlugin.Text_ChampionEscolherAesir.Value,
            new Vector2(-236, -10), aesirColor, player, costItem, costAmount);
        CreateGodCard(_panel.transform, "vanir", ValheimRacesPlugin.Text_ChampionEscolherVanir.Value,
            new Vector2(236, -10), vanirColor, player, costItem, costAmount);

        // Shows the same cost values the confirm step will check.
        CreateText(_panel.transform, ValheimRacesPlugin.Fmt("Custo: {0}x {1}", costAmount, costItem), new Vector2(0, -338), 14);

        // Back returns to the switch panel; Close must run first because OpenSwitchPanel returns
        // early while a panel exists.
        CreateButton(_panel.transform, ValheimRacesPlugin.Text_UiFechar.Value, new Vector2(0, -370), 140, 36,
            () => { Close(); OpenSwitchPanel(player); });
        BlockInput(true);
    }

    /// <summary>
    /// Runs after Confirm: checks the cost, asks the plugin to apply devotion, and charges only
    /// once that succeeds, so a refused request costs nothing and leaves the champion panel open.
    /// </summary>
    private static void TryBecomeChampion(Player player, string god, string costItem, int costAmount)
    {
        if (player == null) return;
        var inv = player.GetInventory();
        if (inv == null) return;

        // With the default cost, holding 2 trophies gives 2 < 3, so the shortage message is shown
        // and nothing else happens.
        if (CountItemByPrefabName(inv, costItem) < costAmount)
        {
            player.Message(MessageHud.MessageType.Center,
                ValheimRacesPlugin.Fmt(ValheimRacesPlugin.Text_ChampionCustoInsuficiente.Value, costAmount, costItem));
            return;
        }

        if (!ValheimRacesPlugin.TryBecomeChampionPublic(player, god)) return;

        // Items are removed only after the devotion has been granted.
        RemoveItemByPrefabName(inv, costItem, costAmount);
        player.Message(MessageHud.MessageType.Center,
            ValheimRacesPlugin.Fmt(ValheimRacesPlugin.Text_ChampionSucesso.Value,
                ValheimRacesPlugin.Instance != null ? ValheimRacesPlugin.Instance.GetRaceName(god) : god));
        Close();
    }

    /// <summary>
    /// Check before the selector: verifies the player can afford the switch but takes nothing;
    /// payment happens at confirm in Open's switch mode.
    /// </summary>
    private static void TrySwitchRace(Player player, string costItem, int costAmount)
    {
        if (player == null) return;
        var inv = player.GetInventory();
        if (inv == null) return;

        if (CountItemByPrefabName(inv, costItem) < costAmount)
        {
            player.Message(MessageHud.MessageType.Center,
                ValheimRacesPlugin.Fmt(ValheimRacesPlugin.Text_UiMoedaInsuficiente.Value, costAmount, costItem));
            return;
        }

        // Close first, otherwise Open would see _panel set and return without showing the
        // selector.
        Close();
        Open(player, switchMode: true);
    }

    /// <summary>
    /// Sums stack sizes over every item whose drop prefab name matches exactly, so split stacks
    /// count together and items without a drop prefab are ignored. Example: stacks of 30 and 40
    /// Coins give 70.
    /// </summary>
    private static int CountItemByPrefabName(Inventory inv, string prefabName)
    {
        int total = 0;
        foreach (var item in inv.GetAllItems())
        {
            if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName)
                total += item.m_stack;
        }
        return total;
    }

    /// <summary>
    /// Takes up to amount from matching stacks in inventory order. Example: removing 50 from stacks
    /// of 30 and 40 takes all 30, then 20 from the second. With fewer items than asked it removes
    /// what it finds; callers count first.
    /// </summary>
    private static void RemoveItemByPrefabName(Inventory inv, string prefabName, int amount)
    {
        int remaining = amount;
        // Iterates a copy so the loop isn't enumerating the inventory's own list while RemoveItem
        // changes it.
        foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
        {
            if (remaining <= 0) break;
            if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != prefabName) continue;
            int take = Mathf.Min(remaining, item.m_stack);
            inv.RemoveItem(item, take);
            remaining -= take;
        }
    }

    /// <summary>
    /// Called by Escape through RaceAltarUIDriver, by close and back buttons and after completed
    /// actions. Each step checks for null, so it also works with nothing open, and the cursor is
    /// still relocked and hidden.
    /// </summary>
    public static void Close()
    {
        CloseConfirm();
        if (_panel != null)
        {
            // Destroying the root removes every child built for the panel, including cards,
            // buttons and the scroll list.
            UnityEngine.Object.Destroy(_panel);
            _panel = null;
        }
        BlockInput(false);
    }

    /// <summary>
    /// Any earlier popup is replaced first, so at most one confirm popup exists.
    /// </summary>
    private static void ShowConfirm(string message, UnityAction onConfirm)
    {
        CloseConfirm();
        EnsureEventSystem();
        EnsureCanvas();

        _confirmPanel = new GameObject("ValheimRaceAltarConfirm", typeof(RectTransform));
        _confirmPanel.transform.SetParent(_canvasRoot.transform, false);
        // Last sibling on the canvas, so it draws above the open panel and receives clicks first.
        _confirmPanel.transform.SetAsLastSibling();
        var rt = _confirmPanel.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(440, 200);
        rt.anchoredPosition = Vector2.zero;

        var bg = _confirmPanel.AddComponent<Image>();
        ApplyPanelBg(bg, GetPergaminhoSprite());

        CreateText(_confirmPanel.transform, message, new Vector2(0, 48), 17, true);
        // The popup is removed before onConfirm runs, so a callback that closes or reopens panels
        // starts with no popup left over, and a callback that just returns, such as a shortage
        // message, leaves the underlying panel open.
        CreateButton(_confirmPanel.transform, ValheimRacesPlugin.Text_UiConfirmar.Value, new Vector2(-88, -50), 150, 44, () => { CloseConfirm(); onConfirm(); });
        CreateButton(_confirmPanel.transform, ValheimRacesPlugin.Text_UiCancelar.Value, new Vector2(88, -50), 150, 44, () => CloseConfirm());
    }

    private static void CloseConfirm()
    {
        if (_confirmPanel != null)
        {
            UnityEngine.Object.Destroy(_confirmPanel);
            _confirmPanel = null;
        }
    }

    /// <summary>
    /// The one place that sets the Harmony-patch flag and the cursor together; unblocking locks and
    /// hides the cursor.
    /// </summary>
    private static void BlockInput(bool block)
    {
        _inputBlocked = block;
        Cursor.lockState = block ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = block;
    }

    private static void EnsureCanvas()
    {
        // Created once; later calls reuse it, so every panel shares this canvas and its driver.
        if (_canvasRoot != null) return;

        _canvasRoot = new GameObject("ValheimRaceAltarCanvas");
        UnityEngine.Object.DontDestroyOnLoad(_canvasRoot);

        var canvas = _canvasRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay above overlay canvases with a lower order.
        canvas.sortingOrder = 5000;

        var scaler = _canvasRoot.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        _canvasRoot.AddComponent<GraphicRaycaster>();
        // The driver polls Escape every frame to close the open panel.
        _canvasRoot.AddComponent<RaceAltarUIDriver>();
    }

    private static void EnsureEventSystem()
    {
        // Reuses any existing EventSystem instead of adding a second one, and creates its own
        // persistent one only when none exists.
        if (UnityEngine.Object.FindFirstObjectByType<EventSystem>() != null) return;
        var es = new GameObject("ValheimRaceAltarEventSystem");
        UnityEngine.Object.DontDestroyOnLoad(es);
        es.AddComponent<EventSystem>();
        es.AddComponent<StandaloneInputModule>();
    }

    /// <summary>
    /// Centered label in a fixed 400x56 box centered on pos; the text is laid out within that box
    /// whatever its length.
    /// </summary>
    private static void CreateText(Transform parent, string text, Vector2 pos, int fontSize, bool isTitle = false)
    {
        var go = new GameObject("Label", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchoredPosition = pos;
        rt.sizeDelta = new Vector2(400, 56);
        var t = go.AddComponent<Text>();
        t.text = text;
        t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        t.fontSize = fontSize;
        t.alignment = TextAnchor.MiddleCenter;
        StyleVanillaText(t, isTitle);
    }

    /// <summary>
    /// Title banner bar: a background Image using the embedded button sprite
    /// (ui_botao_raca.png) when available, falling back to the plain button
    /// color otherwise, with a centered Text child styled by StyleVanillaText.
    /// </summary>
    private static void CreateBanner(Transform parent, string text, Vector2 pos,
        float width, float height, int fontSize, bool isTitle = false)
    {
        var go = new GameObject("Banner", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchoredPosition = pos;
        rt.sizeDelta = new Vector2(width, height);

        // Unlike the panel background, the button sprite is drawn Simple, stretched whole to the
        // bar's size.
        var bg = go.AddComponent<Image>();
        var bgSprite = GetButtonBgSprite();
        if (bgSprite != null)
        {
            bg.sprite = bgSprite;
            bg.type = Image.Type.Simple;
            bg.color = Color.white;
        }
        else
        {
            bg.color = ButtonBg;
        }

        // Text child stretched across the bar (anchors 0 to 1, zero sizeDelta), so it centers over
        // whatever width and height were passed.
        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(go.transform, false);
        var textRt = textGo.GetComponent<RectTransform>();
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.sizeDelta = Vector2.zero;
        var t = textGo.AddComponent<Text>();
        t.text = text;
        t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        t.fontSize = fontSize;
        t.alignment = TextAnchor.MiddleCenter;
        StyleVanillaText(t, isTitle);
    }

    /// <summary>
    /// Clickable button drawn with the embedded button sprite (see
    /// GetButtonBgSprite), with the label as a child Text stretched over the
    /// button. The ColorBlock supplies hover/pressed tint, with the normal state
    /// left white so the artwork isn't washed out. Falls back to the plain
    /// button color when the sprite asset can't be loaded.
    /// </summary>
    private static void CreateButton(Transform parent, string label, Vector2 pos, float width, float height, UnityAction onClick)
    {
        var go = new GameObject("Button_" + label, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchoredPosition = pos;
        rt.sizeDelta = new Vector2(width, height);

        var img = go.AddComponent<Image>();
        var btnSprite = GetButtonBgSprite();

        var btn = go.AddComponent<Button>();
        btn.targetGraphic = img;
        // ColorBlock is a struct: it is edited on a copy and assigned back below, otherwise the
        // changes would not apply.
        var colors = btn.colors;
        if (btnSprite != null)
        {
            img.sprite = btnSprite;
            img.type = Image.Type.Simple;
            colors.normalColor = Color.white;
            // Tints multiply the sprite, so a white normal tint keeps the artwork as is; the
            // highlight raises red and green, and the pressed tint darkens it.
            colors.highlightedColor = new Color(1.25f, 1.12f, 0.8f, 1f);
            colors.pressedColor = new Color(0.85f, 0.76f, 0.55f, 1f);
            colors.selectedColor = colors.highlightedColor;
        }
        else
        {
            img.color = ButtonBg;
            colors.normalColor = ButtonBg;
            colors.highlightedColor = new Color(0.46f, 0.35f, 0.2f, 1f);
            colors.pressedColor = new Color(0.55f, 0.42f, 0.22f, 1f);
            colors.selectedColor = colors.highlightedColor;
        }
        btn.colors = colors;
        // Every button built here plays the click sound before its action.
        btn.onClick.AddListener(() =>
        {
            ValheimRacesPlugin.PlayUiClickSound();
            onClick();
        });

        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(go.transform, false);
        var textRt = textGo.GetComponent<RectTransform>();
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.sizeDelta = Vector2.zero;
        var t = textGo.AddComponent<Text>();
        t.text = label;
        t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        t.fontSize = 16;
        t.alignment = TextAnchor.MiddleCenter;
        StyleVanillaText(t, false);
    }

    /// <summary>
    /// Vertical-only scroll list: a masked viewport holds a content column whose height follows its
    /// entries, and each entry is a button that calls onPick with the race id.
    /// </summary>
    private static void CreateScrollList(Transform parent, Vector2 pos, Vector2 size, (string Id, string Label)[] options, Player player, Action<string> onPick)
    {
        var go = new GameObject("ScrollView", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;

        var scroll = go.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 25f;

        var viewport = new GameObject("Viewport", typeof(RectTransform));
        viewport.transform.SetParent(go.transform, false);
        var vpRt = viewport.GetComponent<RectTransform>();
        vpRt.anchorMin = Vector2.zero;
        vpRt.anchorMax = Vector2.one;
        vpRt.sizeDelta = Vector2.zero;
        // Top pivots on viewport and content keep the first entry at the top edge, where scrolling
        // starts.
        vpRt.pivot = new Vector2(0.5f, 1f);
        var vpImg = viewport.AddComponent<Image>();
        // The nearly invisible Image gives the Mask a graphic, and showMaskGraphic hides it; the
        // Mask clips entries to the viewport.
        vpImg.color = new Color(1, 1, 1, 0.02f);
        viewport.AddComponent<Mask>().showMaskGraphic = false;

        var content = new GameObject("Content", typeof(RectTransform));
        content.transform.SetParent(viewport.transform, false);
        var contentRt = content.GetComponent<RectTransform>();
        // Anchored across the top edge with zero size; the ContentSizeFitter below sets the height
        // from the layout.
        contentRt.anchorMin = new Vector2(0, 1);
        contentRt.anchorMax = new Vector2(1, 1);
        contentRt.pivot = new Vector2(0.5f, 1f);
        contentRt.anchoredPosition = Vector2.zero;
        contentRt.sizeDelta = new Vector2(0, 0);

        var layout = content.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 8;
        layout.padding = new RectOffset(4, 4, 4, 4);
        // The layout sets child sizes, taking heights from each entry's LayoutElement and
        // stretching widths to the column.
        layout.childControlHeight = true;
        layout.childControlWidth = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;

        var fitter = content.AddComponent<ContentSizeFitter>();
        // Preferred height is the sum of the entries plus 8-unit spacing and 4-unit padding, so
        // the list becomes scrollable once that exceeds the viewport height (440 from Open).
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll.viewport = vpRt;
        scroll.content = contentRt;

        foreach (var opt in options)
        {
            // Per-entry locals captured by the click listener below.
            string id = opt.Id;
            string label = opt.Label;

            // Details join the race tooltip and the GetEpicMmoPreviewInfoText result; when both
            // are blank the entry shows only the bold name.
            string details = ValheimRacesPlugin.GetRaceTooltipText(id)
                + ValheimRacesPlugin.GetEpicMmoPreviewInfoText(player, id);
            string itemText = string.IsNullOrWhiteSpace(details)
                ? "<size=17><b>" + label + "</b></size>"
                : "<size=17><b>" + label + "</b></size>\n<size=12>" + details + "</size>";

            // Size each card from its own content so the description is never
            // clipped in a fixed-height box.
            int lineCount = 1 + (string.IsNullOrWhiteSpace(details) ? 0 : details.Split('\n').Length);
            // Counts the name line plus each line of details: three detail lines give lineCount 4
            // and 50 + 4 × 21 = 134; no details give 50 + 21 = 71.
            float cardHeight = Mathf.Max(70f, 50f + (lineCount * 21f));

            var btnGo = new GameObject("Button_" + id, typeof(RectTransform));
            btnGo.transform.SetParent(content.transform, false);
            // Fixing both preferred and minimum height stops the layout group from shrinking or
            // growing the entry.
            var le = btnGo.AddComponent<LayoutElement>();
            le.preferredHeight = cardHeight;
            le.minHeight = cardHeight;

            var img = btnGo.AddComponent<Image>();
            // Entries reuse the scroll sprite, 9-sliced so its ends keep their shape at any
            // computed height.
            var pergaminhoSprite = GetPergaminhoSprite();

            var btn = btnGo.AddComponent<Button>();
            btn.targetGraphic = img;
            var colors = btn.colors;
            if (pergaminhoSprite != null)
            {
                img.sprite = pergaminhoSprite;
                img.type = Image.Type.Sliced;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(1.15f, 1.06f, 0.85f, 1f);
                colors.pressedColor = new Color(0.85f, 0.78f, 0.62f, 1f);
                colors.selectedColor = colors.highlightedColor;
            }
            else
            {
                img.color = ButtonBg;
                colors.normalColor = ButtonBg;
                colors.highlightedColor = new Color(0.46f, 0.35f, 0.2f, 1f);
                colors.pressedColor = new Color(0.55f, 0.42f, 0.22f, 1f);
                colors.selectedColor = colors.highlightedColor;
            }
            btn.colors = colors;
            btn.onClick.AddListener(() =>
            {
                ValheimRacesPlugin.PlayUiClickSound();
                onPick(id);
            });

            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(btnGo.transform, false);
            var textRt = textGo.GetComponent<RectTransform>();
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            // Insets the text 22 units from the sides and 16 from top and bottom so it stays
            // inside the scroll sprite's edges.
            textRt.offsetMin = new Vector2(22f, 16f);
            textRt.offsetMax = new Vector2(-22f, -16f);
            var t = textGo.AddComponent<Text>();
            t.text = itemText;
            t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = 16;
            t.alignment = TextAnchor.MiddleCenter;
            // Needed for the size and bold tags built into itemText.
            t.supportRichText = true;
            StyleVanillaText(t, false);
        }
    }
}

/// <summary>
/// Fica no canvas do Altar (criado por RaceAltarUI.EnsureCanvas): com um painel aberto, Esc fecha.
/// </summary>
public class RaceAltarUIDriver : MonoBehaviour
{
    private void Update()
    {
        // Escape closes the main panel together with any confirm popup and releases the input
        // block.
        if (RaceAltarUI.IsOpen && Input.GetKeyDown(KeyCode.Escape)) RaceAltarUI.Close();
    }
}
