/*
 * Drives the background tint and outline of one button from two flags, selected and hovered;
 * selection takes priority over hover. Every pointer or selection event, and OnDisable, sets a
 * flag and calls ApplyVisualState. That method rewrites both graphics from the stored base colors,
 * so a color set directly on the Image is overwritten at the next event; SetBaseColors changes the
 * base instead. Until Configure runs, the references are null and the visuals are left untouched.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Torrenix.CeniReload.UI;

/// <summary>
/// 任意选项获取手柄/键盘焦点时，把底板描边改成亮黄（经 OnSelect/OnDeselect 回调），悬停时稍微提亮，
/// 玩家一眼能看出焦点在哪。
/// </summary>
internal class VaultFocusHighlight : MonoBehaviour, ISelectHandler, IDeselectHandler, IPointerEnterHandler, IPointerExitHandler
{
    private UnityEngine.UI.Image? _background;
    private UnityEngine.UI.Outline? _outline;
    private Color _baseBgColor;
    private Color _baseBorderColor;
    /// <summary>
    /// The same resting offset that UiFactory.CreatePanel gives a bordered panel.
    /// </summary>
    private Vector2 _baseBorderDistance = new(1.5f, -1.5f);
    private Vector2 _focusBorderDistance = new(3f, -3f);
    private System.Action? _onSelected;
    private bool _isSelected;
    private bool _isHovered;

    public static readonly Color FocusYellow = new Color(0.98f, 0.8f, 0.08f, 1f);

    public void Configure(UnityEngine.UI.Image bg, UnityEngine.UI.Outline outline, Color baseBg, Color baseBorder, System.Action? onSelected = null)
    {
        _background = bg;
        _outline = outline;
        _baseBgColor = baseBg;
        _baseBorderColor = baseBorder;
        // When set, this callback runs on each selection, after the visuals have updated.
        _onSelected = onSelected;
        ApplyVisualState();
    }

    public void SetBaseColors(Color baseBg, Color baseBorder)
    {
        _baseBgColor = baseBg;
        _baseBorderColor = baseBorder;
        ApplyVisualState();
    }

    public void OnSelect(BaseEventData eventData)
    {
        _isSelected = true;
        ApplyVisualState();
        _onSelected?.Invoke();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        _isSelected = false;
        ApplyVisualState();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _isHovered = true;
        ApplyVisualState();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _isHovered = false;
        ApplyVisualState();
    }

    // 所有者窗口被挂起/关闭时 EventSystem 不再广播 Deselect，这里直接撒手焦点，免得串台。
    private void OnDisable()
    {
        _isSelected = false;
        _isHovered = false;
        ApplyVisualState();
    }

    private void ApplyVisualState()
    {
        if (_background != null)
        {
            if (_isSelected)
            {
                // Selection lightens the background 14% toward white. For example, CardBgColor's
                // red 0.11 becomes 0.11 + 0.89 × 0.14 ≈ 0.235.
                _background.color = Color.Lerp(_baseBgColor, Color.white, 0.14f);
            }
            else if (_isHovered)
            {
                _background.color = Color.Lerp(_baseBgColor, Color.white, 0.08f);
            }
            else
            {
                _background.color = _baseBgColor;
            }
        }

        if (_outline != null)
        {
            if (_isSelected)
            {
                _outline.effectColor = FocusYellow;
                _outline.effectDistance = _focusBorderDistance;
            }
            else if (_isHovered)
            {
                // Hover uses a border 55% of the way to yellow at 2 px, between the 1.5 px resting
                // border and the 3 px focused one.
                _outline.effectColor = Color.Lerp(_baseBorderColor, FocusYellow, 0.55f);
                _outline.effectDistance = new Vector2(2f, -2f);
            }
            else
            {
                _outline.effectColor = _baseBorderColor;
                _outline.effectDistance = _baseBorderDistance;
            }
        }
    }
}
