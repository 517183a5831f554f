/*
 * Builds the mod's UI elements from plain GameObjects. Every element starts from CreateRect;
 * panels add an Image and, when asked, an Outline; text uses TextMeshPro with raycasts off.
 * Buttons stack an MPButton and a VaultFocusHighlight on a bordered panel. Portrait frames are
 * built once and then refreshed through UpdatePortraitFrame, which finds their RawImage and
 * placeholder by searching the frame's children. The padlock texture is drawn pixel by pixel on
 * the first request and reused by every badge after that.
 */
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Torrenix.CeniReload.UI;

/// <summary>
/// UI 的统一搭建入口。
/// 按钮底板 Image 同时是 targetGraphic；焦点/悬停色由 VaultFocusHighlight 直接改写底板与描边，
/// 按钮文字是独立的子对象。
/// </summary>
internal static class UiFactory
{
    // HUD 色板。
    public static readonly Color BackdropColor = new(0.02f, 0.04f, 0.08f, 0.82f);
    public static readonly Color PanelBgColor = new(0.06f, 0.09f, 0.15f, 0.98f);
    public static readonly Color SubPanelBgColor = new(0.09f, 0.13f, 0.21f, 0.96f);
    /// <summary>
    /// Multiplayer variants lean red and special-mode variants lean green. Each has a card base
    /// color and a brighter selected shade below.
    /// </summary>
    public static readonly Color SubPanelMultiplayerBgColor = new(0.22f, 0.08f, 0.10f, 0.96f);
    public static readonly Color SubPanelSpecialModeBgColor = new(0.07f, 0.20f, 0.13f, 0.96f);
    public static readonly Color CardBgColor = new(0.11f, 0.16f, 0.25f, 0.95f);
    public static readonly Color CardSelectedColor = new(0.14f, 0.27f, 0.38f, 1f);
    public static readonly Color CardMultiplayerBgColor = new(0.28f, 0.10f, 0.13f, 0.95f);
    public static readonly Color CardMultiplayerSelectedColor = new(0.42f, 0.14f, 0.18f, 1f);
    public static readonly Color CardSpecialModeBgColor = new(0.09f, 0.24f, 0.15f, 0.95f);
    public static readonly Color CardSpecialModeSelectedColor = new(0.13f, 0.36f, 0.22f, 1f);
    /// <summary>
    /// Empty slots use a lower alpha (0.72), so they read as fainter than filled cards.
    /// </summary>
    public static readonly Color CardEmptyColor = new(0.08f, 0.11f, 0.17f, 0.72f);
    public static readonly Color AccentCyan = new(0.22f, 0.78f, 0.98f, 1f);
    public static readonly Color AccentAmber = new(0.98f, 0.72f, 0.20f, 1f);
    public static readonly Color AccentGreen = new(0.28f, 0.86f, 0.56f, 1f);
    public static readonly Color AccentRed = new(0.88f, 0.28f, 0.32f, 1f);
    public static readonly Color TextPrimary = new(0.94f, 0.97f, 1f, 1f);
    public static readonly Color TextMuted = new(0.62f, 0.7f, 0.82f, 1f);

    /// <summary>
    /// Stays null until GetLockedPadlockTexture first runs; after that, every badge uses this one
    /// texture.
    /// </summary>
    private static Texture2D? _lockedPadlockTexture;

    public static RectTransform CreateRect(string name, Transform parent)
    {
        GameObject obj = new(name, typeof(RectTransform));
        // With worldPositionStays false, the new rect keeps its local layout values under the
        // parent instead of being shifted to keep its world position.
        obj.transform.SetParent(parent, false);
        return obj.GetComponent<RectTransform>();
    }

    public static UnityEngine.UI.Image CreatePanel(string name, Transform parent, Color color, Color? borderColor = null)
    {
        RectTransform rect = CreateRect(name, parent);
        UnityEngine.UI.Image image = rect.gameObject.AddComponent<UnityEngine.UI.Image>();
        image.color = color;
        // The Outline is added only when a border color is given. CreateButton depends on this,
        // because it fetches the Outline right after calling here.
        if (borderColor != null)
        {
            UnityEngine.UI.Outline outline = rect.gameObject.AddComponent<UnityEngine.UI.Outline>();
            outline.effectColor = borderColor.Value;
            // This offset is 1.5 px right and down, the same resting distance that
            // VaultFocusHighlight restores when focus and hover end.
            outline.effectDistance = new Vector2(1.5f, -1.5f);
        }

        return image;
    }

    public static TextMeshProUGUI CreateText(
        string name,
        Transform parent,
        string text,
        float fontSize,
        Color color,
        TextAlignmentOptions alignment = TextAlignmentOptions.Left,
        FontStyles style = FontStyles.Normal)
    {
        RectTransform rect = CreateRect(name, parent);
        TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = fontSize;
        label.color = color;
        label.alignment = alignment;
        label.fontStyle = style;
        label.enableWordWrapping = true;
        // Raycasts are off so labels never catch clicks meant for the button underneath.
        label.raycastTarget = false;
        return label;
    }

    /// <summary>
    /// 可点击按钮：MPButton + 显式 Navigation + 焦点描边高亮；
    /// 底板在独立 Image 上，文字是按钮子对象。
    /// </summary>
    public static MPButton CreateButton(
        string name,
        Transform parent,
        string label,
        Color normalColor,
        Color textColor,
        float fontSize,
        UnityEngine.Events.UnityAction? onClick,
        out TextMeshProUGUI labelComponent,
        UILayerKey? requiredTopLayer = null)
    {
        // A faint white border at 16% alpha; VaultFocusHighlight returns the outline to this color
        // when the button is neither focused nor hovered.
        Color normalBorderColor = new(1f, 1f, 1f, 0.16f);
        UnityEngine.UI.Image bg = CreatePanel(name, parent, normalColor, normalBorderColor);
        UnityEngine.UI.Outline outline = bg.GetComponent<UnityEngine.UI.Outline>();

        MPButton mpButton = bg.gameObject.AddComponent<MPButton>();
        mpButton.targetGraphic = bg;
        mpButton.allowAllEventSystems = true;
        // 由调用方指定需要处于顶层的 UILayerKey；null 表示不限制。
        mpButton.requiredTopLayer = requiredTopLayer;
        mpButton.defaultFallbackButton = false;
        // Tint 全白：焦点/悬停的底色与描边由 VaultFocusHighlight 负责。
        ColorBlock colors = mpButton.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = Color.white;
        colors.selectedColor = Color.white;
        // The tint multiplies the color that VaultFocusHighlight writes to the Image. Only the
        // pressed and disabled states darken it; disabled also lowers alpha.
        colors.pressedColor = new Color(0.82f, 0.84f, 0.88f, 1f);
        colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.55f);
        colors.colorMultiplier = 1f;
        mpButton.colors = colors;

        // 导航改为显式模式。
        Navigation nav = mpButton.navigation;
        // In explicit mode nothing is linked until the caller assigns selectOnUp/Down/Left/Right.
        // Until then, gamepad navigation cannot move off this button.
        nav.mode = Navigation.Mode.Explicit;
        mpButton.navigation = nav;

        // 用自定义描边高亮表示焦点/悬停
        VaultFocusHighlight highlight = bg.gameObject.AddComponent<VaultFocusHighlight>();
        // Configure applies the resting colors at once; no onSelected callback is passed here.
        highlight.Configure(bg, outline, normalColor, normalBorderColor);

        if (onClick != null)
        {
            // A null onClick leaves the button with no listener; it still takes focus and shows
            // the highlight.
            mpButton.onClick.AddListener(onClick);
        }

        // The label is a child of the background, so it moves with the button. It is inset 10 px
        // horizontally and 4 px vertically.
        labelComponent = CreateText("Label", bg.transform, label, fontSize, textColor, TextAlignmentOptions.Center, FontStyles.Bold);
        StretchFull(labelComponent.rectTransform, 10f, 4f);

        return mpButton;
    }

    /// <summary>头像框：深色底板 + 描边，内含 RawImage 与「?」占位文字。</summary>
    public static UnityEngine.UI.Image CreatePortraitFrame(string name, Transform parent, Texture? portrait, Color borderColor)
    {
        UnityEngine.UI.Image frame = CreatePanel(name, parent, new Color(0.05f, 0.08f, 0.13f, 1f), borderColor);
        // Every graphic in the frame has raycasts off, so pointer events reach whatever lies
        // beneath it.
        frame.raycastTarget = false;

        RectTransform imageRect = CreateRect("PortraitImage", frame.transform);
        StretchFull(imageRect, 2f, 2f);
        RawImage image = imageRect.gameObject.AddComponent<RawImage>();
        image.raycastTarget = false;

        TextMeshProUGUI placeholder = CreateText("PortraitPlaceholder", frame.transform, "?", 22f, TextMuted, TextAlignmentOptions.Center, FontStyles.Bold);
        // Auto-sizing keeps the "?" between 12 and 28 pt to fit the frame.
        placeholder.enableAutoSizing = true;
        placeholder.fontSizeMin = 12f;
        placeholder.fontSizeMax = 28f;
        StretchFull(placeholder.rectTransform, 2f, 2f);

        // Building the frame uses the same path as later refreshes, so a new frame and an updated
        // one look the same.
        UpdatePortraitFrame(frame, portrait, borderColor);
        return frame;
    }

    public static void UpdatePortraitFrame(UnityEngine.UI.Image frame, Texture? portrait, Color borderColor)
    {
        // Unity's overloaded == also treats a destroyed frame as null, so a refresh after teardown
        // does nothing.
        if (frame == null)
        {
            return;
        }

        UnityEngine.UI.Outline? outline = frame.GetComponent<UnityEngine.UI.Outline>();
        if (outline != null)
        {
            outline.effectColor = borderColor;
        }

        // includeInactive is true because an earlier call may have deactivated the placeholder.
        RawImage? image = frame.GetComponentInChildren<RawImage>(true);
        TextMeshProUGUI? placeholder = frame.GetComponentInChildren<TextMeshProUGUI>(true);
        bool hasPortrait = portrait != null;
        if (image != null)
        {
            image.texture = portrait;
            // 无头像时只关掉 RawImage 组件，对象本身保持激活。
            image.color = Color.white;
            image.enabled = hasPortrait;
        }

        if (placeholder != null)
        {
            placeholder.gameObject.SetActive(!hasPortrait);
            // The "?" turns red only when the border is exactly AccentRed; any other border keeps
            // the muted text color.
            placeholder.color = borderColor == AccentRed ? AccentRed : TextMuted;
        }
    }

    /// <summary>
    /// 锁标纹理（金色边框 + 银色锁环 + 金色锁体）：程序化逐像素绘制，无需资源文件。
    /// </summary>
    public static Texture2D GetLockedPadlockTexture()
    {
        // Later calls return the texture drawn by the first one.
        if (_lockedPadlockTexture != null)
        {
            return _lockedPadlockTexture;
        }

        // A 64×64 texture with no mipmaps. Clamp wrap stops bilinear sampling at the border from
        // pulling in pixels from the opposite side.
        Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };

        Color sunflowerHi = new(1f, 0.87f, 0.28f, 1f);
        Color sunflower = new(0.96f, 0.72f, 0.14f, 1f);
        Color orangeDeep = new(0.70f, 0.45f, 0.06f, 1f);
        Color plateDark = new(0.11f, 0.14f, 0.22f, 0.98f);
        Color jetBlack = new(0.05f, 0.08f, 0.13f, 0.98f);
        Color lockFill = new(0.08f, 0.09f, 0.14f, 1f);

        const int SIZE = 64;
        // C is the midpoint between pixel centers: (64 − 1) / 2 = 31.5, so x − C runs
        // symmetrically from −31.5 to 31.5.
        const float C = 31.5f;
        for (int y = 0; y < SIZE; y++)
        {
            for (int x = 0; x < SIZE; x++)
            {
                // Pixels to the nearest edge. For example, x = 2, y = 40 gives min(2, 61, 40, 23)
                // = 2.
                int edgeDistance = Mathf.Min(Mathf.Min(x, (SIZE - 1) - x), Mathf.Min(y, (SIZE - 1) - y));
                float fromCenterX = x - C;
                float fromCenterY = y - C;
                // The radius is normalized by C × 1.15 ≈ 36.2. The corners, about 44.5 px from the
                // center, clamp to 1 and take the full jetBlack.
                float fromCenter = Mathf.Clamp01(Mathf.Sqrt(fromCenterX * fromCenterX + fromCenterY * fromCenterY) / (C * 1.15f));
                Color plate = Color.Lerp(plateDark, jetBlack, fromCenter);
                // The warm glow fades to zero once fromCenter reaches 1 / 1.15 ≈ 0.87.
                float centerGlow = Mathf.Clamp01(1f - fromCenter * 1.15f);
                // 中心偏暖的底光，越靠外越暗。
                plate = Color.Lerp(plate, new Color(0.36f, 0.26f, 0.07f, 1f), centerGlow * 0.42f);

                // 金色边框：外侧硬边 + 内侧泛光。
                if (edgeDistance <= 1)
                {
                    plate = new Color(1f, 0.88f, 0.32f, 0.96f);
                }
                else if (edgeDistance == 2)
                {
                    plate = sunflowerHi;
                }
                else if (edgeDistance == 3)
                {
                    plate = Color.Lerp(sunflower, plate, 0.35f);
                }
                else if (edgeDistance <= 8)
                {
                    // The glow weakens with depth. At edgeDistance 4, glow is 0.8 and the blend
                    // weight is 0.8² × 0.36 ≈ 0.23; at 8 the weight is 0.
                    float glow = (8f - edgeDistance) / 5f;
                    plate = Color.Lerp(plate, sunflower, glow * glow * 0.36f);
                }

                float dx = x - C;
                // The shackle is centered at y = 36.5, five pixels above the plate center, so its
                // arc rises above the lock body.
                float dy = y - 36.5f;

                // 银色锁环：上半圆弧 + 两侧竖直段。
                bool ring = false;
                // Above y = 36 the ring is an annulus 5 px thick (radius 7.2 to 12.2). Below that,
                // two straight legs use only the horizontal distance.
                if (y >= 36)
                {
                    float rr = Mathf.Sqrt(dx * dx + dy * dy);
                    if (rr >= 7.2f && rr <= 12.2f)
                    {
                        ring = true;
                    }
                }
                else if (y >= 28 && y < 36)
                {
                    float ax = Mathf.Abs(dx);
                    if (ax >= 7.2f && ax <= 12.2f)
                    {
                        ring = true;
                    }
                }

                if (ring)
                {
                    // t rises with height (0 at y = 28, 1 at y = 50), so the shackle brightens
                    // toward white by up to 55% near its top.
                    float t = Mathf.Clamp01((y - 28f) / 22f);
                    plate = Color.Lerp(new Color(0.84f, 0.86f, 0.92f, 1f), Color.white, t * 0.55f);
                }

                // 金色锁体 + 明暗倒角 + 镂空锁孔。
                if (x >= 16 && x <= 47 && y >= 12 && y <= 32)
                {
                    // The four corner pixels keep whatever was drawn beneath them, which softens
                    // the body's corners.
                    bool corner = (x == 16 || x == 47) && (y == 12 || y == 32);
                    if (!corner)
                    {
                        // fillT runs from 0 on row 12 to 1 on row 32, taking the body from deep
                        // orange at the bottom to bright sunflower at the top.
                        float fillT = (y - 12f) / 20f;
                        Color fill = Color.Lerp(orangeDeep, sunflowerHi, fillT);
                        // The top and left edges lighten and the bottom and right edges darken,
                        // giving a bevel lit from the upper left.
                        if (y == 32 || x == 16)
                        {
                            fill = Color.Lerp(fill, Color.white, 0.35f);
                        }
                        else if (y == 12 || x == 47)
                        {
                            fill = Color.Lerp(fill, Color.black, 0.25f);
                        }

                        plate = fill;

                        float sx = x - C;
                        float sy = y - 24f;
                        // The keyhole is a circle of radius 3.1 around (31.5, 24), plus a slot
                        // reaching 1.7 px either side of center from y = 16 to 23.
                        bool hole = (sx * sx + sy * sy <= 3.1f * 3.1f) || (Mathf.Abs(sx) <= 1.7f && y >= 16 && y <= 23);
                        if (hole)
                        {
                            plate = lockFill;
                        }
                    }
                }

                texture.SetPixel(x, y, plate);
            }
        }

        // Uploads the pixels once. With makeNoLongerReadable set, the CPU copy is released, so
        // script can no longer read or write this texture's pixels.
        texture.Apply(false, true);
        _lockedPadlockTexture = texture;
        return _lockedPadlockTexture;
    }

    /// <summary>锁标角标。</summary>
    public static RawImage CreatePadlockBadge(string name, Transform parent, float size)
    {
        RectTransform rect = CreateRect(name, parent);
        // Width and height are both set to size, giving a square badge.
        rect.sizeDelta = new Vector2(size, size);
        RawImage image = rect.gameObject.AddComponent<RawImage>();
        // Every badge shares the single cached texture.
        image.texture = GetLockedPadlockTexture();
        image.color = Color.white;
        image.raycastTarget = false;
        return image;
    }

    public static void StretchFull(RectTransform rect, float padX = 0f, float padY = 0f)
    {
        // The anchors span the whole parent, and the offsets inset each side. For example, padX 10
        // on a 200 px parent leaves 180 px of width.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(padX, padY);
        rect.offsetMax = new Vector2(-padX, -padY);
    }
}
