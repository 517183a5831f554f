/*
 * Calls one stored callback when this object gets a right-button pointer click. Other buttons are
 * ignored.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Torrenix.CeniReload.UI;

/// <summary>右键点击回调：用鼠标的玩家可以右键锁定/解锁存档。</summary>
internal class VaultRightClickHandler : MonoBehaviour, IPointerClickHandler
{
    private System.Action? _onRightClick;

    /// <summary>
    /// Replaces any callback stored earlier.
    /// </summary>
    public void Initialize(System.Action onRightClick) => _onRightClick = onRightClick;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData?.button == PointerEventData.InputButton.Right)
        {
            _onRightClick?.Invoke();
        }
    }
}
