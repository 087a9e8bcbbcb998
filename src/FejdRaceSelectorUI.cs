/*
 * Builds and drives a race picker overlay for the character-creation screen: one canvas holding a
 * left panel of race buttons and a right panel of rich text for the race shown in the preview.
 * Prewarm builds it once and hides it, and EnsureVisible builds if needed, rebuilds the buttons
 * from the plug-in's race table and shows the canvas. A button click applies its race to the
 * preview through the plug-in, and UpdateAbilityHud records that race, recolours the buttons and
 * fills the text. The driver component on the canvas calls Tick each frame while the canvas is
 * active. Static fields hold the single canvas and its parts, so every call works on the same UI.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Seletor de raça na tela de criação de personagem (FejdStartup): um botão por raça ativa
/// e não escondida do seletor, e um painel com os atributos/habilidades da raça do preview.
/// </summary>
public static class FejdRaceSelectorUI
{
    private const string FontName = "AveriaSerifLibre-Bold";
    /// <summary>
    /// Embedded textures read by PrewarmUiAssets; when one loads as null, panels fall back to the
    /// flat PanelBg colour and buttons to ButtonBg.
    /// </summary>
    private const string PanelBgAssetName = "ui_painel_selecao_racas.png";
    private const string ButtonBgAssetName = "ui_botao_raca.png";

    private static readonly Color TitleColor = new Color(0.9f, 0.74f, 0.38f);
    private static readonly Color BodyColor = new Color(0.93f, 0.88f, 0.76f);
    private static readonly Color PanelBg = new Color(0.06f, 0.045f, 0.03f, 0.92f);
    private static readonly Color ButtonBg = new Color(0.35f, 0.28f, 0.18f, 1f);
    /// <summary>
    /// Tint for the button whose race equals _hudRace; unselected buttons are white when a sprite
    /// exists, so the sprite shows untinted.
    /// </summary>
    private static readonly Color ButtonSelected = new Color(0.55f, 0.42f, 0.22f, 1f);

    /// <summary>
    /// Null until Build runs; the canvas is not kept across scenes, so when Unity destroys it with
    /// the menu scene this compares equal to null and the next Build makes a new one.
    /// </summary>
    private static GameObject _root;
    private static Transform _list;
    private static Text _hudText;
    private static FejdStartup _fejd;
    private static Font _font;
    private static Sprite _panelSprite, _buttonSprite;
    /// <summary>
    /// _pollErrorLogged is only ever set to true, so at most one poll failure is logged per run.
    /// </summary>
    private static bool _assetsWarm, _pollErrorLogged;
    /// <summary>
    /// Empty means no button is highlighted.
    /// </summary>
    private static string _hudRace = "";
    /// <summary>
    /// Race key to the Image of its button; cleared and refilled by RefreshButtons and read by
    /// PaintButtons.
    /// </summary>
    private static readonly Dictionary<string, Image> _buttons = new Dictionary<string, Image>();

    /// <summary>Carrega as texturas da UI antes de a tela de criação abrir.</summary>
    public static void PrewarmUiAssets()
    {
        if (_assetsWarm) return;
        // The flag is set before loading, so textures are tried once even when a load returns
        // null.
        _assetsWarm = true;
        _panelSprite = LoadSprite(PanelBgAssetName);
        _buttonSprite = LoadSprite(ButtonBgAssetName);
    }

    /// <summary>Chamado no Awake do FejdStartup: já monta a UI, escondida.</summary>
    public static void Prewarm(FejdStartup fejd)
    {
        _fejd = fejd;
        Build();
        RefreshButtons();
        // Built and filled first, then hidden, so later showing only needs EnsureVisible.
        _root.SetActive(false);
    }

    public static void EnsureVisible(FejdStartup fejd)
    {
        // A null argument keeps the FejdStartup from an earlier call.
        if (fejd != null) _fejd = fejd;
        Build();
        // The buttons are rebuilt on every show, so races enabled or disabled in the config since
        // the last show are picked up.
        RefreshButtons();
        _root.SetActive(true);
    }

    public static void Hide()
    {
        // Does nothing before Build has run.
        if (_root != null) _root.SetActive(false);
    }

    /// <summary>Mostra no painel os atributos/habilidades da raça aplicada no preview.</summary>
    public static void UpdateAbilityHud(string race, Player preview)
    {
        // A null race is stored as "", so no button matches it and all go back to the unselected
        // colour.
        _hudRace = race ?? "";
        PaintButtons();
        if (_hudText == null) return;
        // A blank race clears the panel.
        if (string.IsNullOrWhiteSpace(race)) { _hudText.text = ""; return; }

        // Without a plug-in instance the raw race key is shown as the title.
        string name = ValheimRacesPlugin.Instance != null ? ValheimRacesPlugin.Instance.GetRaceName(race) : race;
        // The result is a bold size-22 name, a blank line, then the tooltip text and the preview
        // info text appended as they come from the plug-in.
        _hudText.text = "<size=22><b>" + name + "</b></size>\n\n" + ValheimRacesPlugin.GetRaceTooltipText(race)
            + ValheimRacesPlugin.GetEpicMmoPreviewInfoText(preview, race);
    }

    // Chamado a cada frame pelo driver enquanto o seletor está visível.
    internal static void Tick()
    {
        // Hiding also deactivates the driver on the same object, so Tick stops being called until
        // the canvas is shown again.
        if (_fejd == null) { Hide(); return; }
        try { ValheimRacesPlugin.PollPreviewGenderChange(_fejd); }
        catch (Exception ex)
        {
            // Later failures return quietly; the exception is otherwise swallowed so the per-frame
            // driver keeps running.
            if (_pollErrorLogged) return;
            _pollErrorLogged = true;
            ValheimRacesPlugin.LogInfoPublic("[ValheimRaces] Falha ao acompanhar o preview do seletor: " + ex.Message);
        }
    }

    private static void OnRaceClicked(string race)
    {
        // Order: click sound, the plug-in's pending-click flag, then the race is applied to the
        // _fejd preview.
        ValheimRacesPlugin.PlayUiClickSound();
        ValheimRacesPlugin.UserJustClickedRacePending = true;
        ValheimRacesPlugin.ApplyPreviewRaceDirect(_fejd, race);
    }

    private static void Build()
    {
        if (_root != null) return;
        // Sprites must be loaded before CreatePanel and CreateButton read them.
        PrewarmUiAssets();
        // A fonte do jogo só está carregada com o menu já de pé (não no Awake do plug-in).
        _font = ValheimRacesPlugin.GetValheimFont(FontName);

        // Canvas próprio, sem DontDestroyOnLoad: some junto com a cena do menu.
        _root = new GameObject("ValheimRaceSelectorCanvas");
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Drawn above overlay canvases with a lower sorting order.
        canvas.sortingOrder = 100;
        var scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Positions and sizes below are in 1920x1080 reference pixels; at 3840x2160 the panel at x
        // -720 lands at -1440 and everything doubles in size.
        scaler.referenceResolution = new Vector2(1920, 1080);
        _root.AddComponent<GraphicRaycaster>();
        // The driver lives on the canvas, so its Update runs only while the canvas is active.
        _root.AddComponent<FejdRaceSelectorUIDriver>();

        // Lista de raças (esquerda).
        var panel = CreatePanel("ValheimRaceSelectorPanel", new Vector2(-720, 0), new Vector2(320, 620));
        // The panel is 620 tall (half-height 310), so y 270 puts the title near its top edge.
        CreateText(panel, ValheimRacesPlugin.Text_UiEscolhaTitulo.Value, new Vector2(0, 270), new Vector2(280, 50), 24, TitleColor);
        var list = new GameObject("RaceList", typeof(RectTransform));
        list.transform.SetParent(panel, false);
        var listRt = list.GetComponent<RectTransform>();
        listRt.anchoredPosition = new Vector2(0, -20);
        listRt.sizeDelta = new Vector2(260, 500);
        var layout = list.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 6;
        layout.childControlHeight = true;
        layout.childControlWidth = true;
        // Heights are not expanded, so each button keeps the 44 from its LayoutElement; ten
        // buttons take 10×44 + 9×6 = 494, just inside the 500-tall list.
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;
        _list = list.transform;

        // Painel de habilidades (direita).
        var hud = CreatePanel("ValheimRaceAbilityHud", new Vector2(700, 0), new Vector2(440, 620));
        // 390x570 inside the 440x620 panel leaves a 25-pixel margin on each side.
        _hudText = CreateText(hud, "", Vector2.zero, new Vector2(390, 570), 15, BodyColor);
        _hudText.alignment = TextAnchor.UpperLeft;
        // Needed for the size and b tags written by UpdateAbilityHud.
        _hudText.supportRichText = true;
    }

    // Recria os botões (raças podem ter sido ativadas/desativadas pelo config).
    private static void RefreshButtons()
    {
        // Before Build there is no list to fill.
        if (_list == null) return;
        // Unity defers Destroy to the end of the frame; _buttons is cleared at once so
        // PaintButtons only touches the new buttons.
        for (int i = _list.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_list.GetChild(i).gameObject);
        _buttons.Clear();

        foreach (var kv in ValheimRacesPlugin.Races)
        {
            ValheimRacesPlugin.RaceConfig cfg = kv.Value;
            // Null, hidden and disabled races get no button.
            if (cfg == null || cfg.HiddenFromSelector || !cfg.Enabled.Value) continue;
            // Each click lambda captures its own race key.
            string race = kv.Key;
            string label = ValheimRacesPlugin.Instance != null ? ValheimRacesPlugin.Instance.GetRaceName(race) : cfg.DisplayName;
            _buttons[race] = CreateButton(_list, "Button_" + race, label, () => OnRaceClicked(race));
        }
        // Reapplies the highlight of the current _hudRace to the new buttons.
        PaintButtons();
    }

    // Destaca o botão da raça mostrada no preview.
    private static void PaintButtons()
    {
        foreach (var kv in _buttons)
            if (kv.Value != null) kv.Value.color = kv.Key == _hudRace ? ButtonSelected : (_buttonSprite != null ? Color.white : ButtonBg);
    }

    private static Sprite LoadSprite(string assetName)
    {
        Texture2D tex = ValheimRacesPlugin.LoadTextureFromEmbeddedPublic(assetName);
        // Covers the whole texture with a centred pivot at 100 pixels per unit; a missing texture
        // gives a null sprite, which makes callers use the flat colours.
        return tex == null ? null : Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
    }

    private static Transform CreatePanel(string name, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(_root.transform, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        var img = go.AddComponent<Image>();
        if (_panelSprite != null) { img.sprite = _panelSprite; img.type = Image.Type.Sliced; img.color = Color.white; }
        else img.color = PanelBg;
        return go.transform;
    }

    /// <summary>
    /// Every label uses the shared game font and a dark outline offset 1.1 pixels right and down.
    /// </summary>
    private static Text CreateText(Transform parent, string text, Vector2 pos, Vector2 size, int fontSize, Color color)
    {
        var go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        var t = go.AddComponent<Text>();
        t.text = text;
        t.font = _font;
        t.fontSize = fontSize;
        t.alignment = TextAnchor.MiddleCenter;
        t.color = color;
        var outline = go.AddComponent<Outline>();
        outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
        outline.effectDistance = new Vector2(1.1f, -1.1f);
        return t;
    }

    private static Image CreateButton(Transform parent, string name, string label, UnityAction onClick)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var le = go.AddComponent<LayoutElement>();
        // Fixes each row at 44 pixels for the VerticalLayoutGroup.
        le.preferredHeight = 44;
        le.minHeight = 44;
        var img = go.AddComponent<Image>();
        if (_buttonSprite != null) img.sprite = _buttonSprite;
        img.color = _buttonSprite != null ? Color.white : ButtonBg;
        var btn = go.AddComponent<Button>();
        btn.targetGraphic = img;
        btn.onClick.AddListener(onClick);

        var t = CreateText(go.transform, label, Vector2.zero, Vector2.zero, 18, BodyColor);
        var trt = t.GetComponent<RectTransform>();
        // Anchors spanning 0 to 1 with a zero sizeDelta make the label fill the button, replacing
        // the zero size passed to CreateText.
        trt.anchorMin = Vector2.zero;
        trt.anchorMax = Vector2.one;
        trt.sizeDelta = Vector2.zero;
        return img;
    }
}

/// <summary>Enquanto o seletor está visível, acompanha o preview (nome digitado, troca de gênero).</summary>
public class FejdRaceSelectorUIDriver : MonoBehaviour
{
    private void Update() => FejdRaceSelectorUI.Tick();
}
