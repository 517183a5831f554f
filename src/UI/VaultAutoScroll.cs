/*
 * Keeps a selected card visible inside its ScrollRect. OnSelect measures the card against the
 * viewport and, only if the card crosses the padded edge, sets a target vertical normalized
 * position. Update then eases toward that target each frame using unscaled time. Scrolling stops
 * on arrival, when this object loses selection, or when it is disabled. Initialize must supply the
 * ScrollRect; without a target rect, this object's own RectTransform is measured.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Torrenix.CeniReload.UI;

/// <summary>
/// 滚动列表随手柄/键盘焦点自动滚到选中项可见：
/// 得到焦点时比较卡牌边界与视口边缘，超出才滚；之后逐帧平滑补间到目标位置。
/// </summary>
internal class VaultAutoScroll : MonoBehaviour, ISelectHandler
{
    /// <summary>
    /// The margin, in viewport local units, that a card must keep from the top and bottom edges.
    /// </summary>
    public float viewportPadding = 8f;
    public float smoothSpeed = 14f;
    public ScrollRect? scrollRect;
    public RectTransform? targetRect;

    /// <summary>
    /// A reused buffer for GetWorldCorners, filled as bottom-left, top-left, top-right,
    /// bottom-right.
    /// </summary>
    private readonly Vector3[] _cardCorners = new Vector3[4];
    // 目标比例 + 动画进度标记：Update 里帧间补间；标记为 false 时空转跳出，避免动画结束后每帧继续算。
    private bool _isScrolling;
    private float _targetNormalizedPos;

    public void Initialize(ScrollRect scroll, RectTransform rect)
    {
        scrollRect = scroll;
        targetRect = rect;
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (scrollRect == null || scrollRect.content == null)
        {
            return;
        }

        // Falls back to the ScrollRect's own rect when no viewport is assigned.
        RectTransform viewport = scrollRect.viewport != null ? scrollRect.viewport : scrollRect.GetComponent<RectTransform>();
        RectTransform target = targetRect != null ? targetRect : GetComponent<RectTransform>();
        if (viewport == null || target == null)
        {
            return;
        }

        // Forces a layout pass so the content and card rects have their current sizes before
        // measuring.
        Canvas.ForceUpdateCanvases();

        // 内容与视口的高度差即可滚动的距离。
        float contentHeight = scrollRect.content.rect.height;
        float viewportHeight = viewport.rect.height;
        float scrollableHeight = contentHeight - viewportHeight;
        // If there is 1 unit or less to scroll, the list fits and no animation starts.
        if (scrollableHeight <= 1f)
        {
            _isScrolling = false;
            return;
        }

        target.GetWorldCorners(_cardCorners);

        // 卡牌边界换算到视口局部空间，只有超出视口边缘才滚。
        float cardBottom = viewport.InverseTransformPoint(_cardCorners[0]).y;
        float cardTop = viewport.InverseTransformPoint(_cardCorners[1]).y;
        float viewportBottom = viewport.rect.yMin;
        float viewportTop = viewport.rect.yMax;

        // A normalized position of 1 is the top and 0 the bottom, so revealing a card above adds
        // and revealing one below subtracts.
        float currentPos = scrollRect.verticalNormalizedPosition;

        if (cardTop > viewportTop - viewportPadding)
        {
            // For example, content 1000 and viewport 400 give 600 of scrollable height. A card top
            // 30 units past the padded edge then adds 30 / 600 = 0.05.
            float delta = cardTop + viewportPadding - viewportTop;
            _targetNormalizedPos = Mathf.Clamp01(currentPos + (delta / scrollableHeight));
            _isScrolling = true;
        }
        else if (cardBottom < viewportBottom + viewportPadding)
        {
            float delta = (viewportBottom + viewportPadding) - cardBottom;
            _targetNormalizedPos = Mathf.Clamp01(currentPos - (delta / scrollableHeight));
            _isScrolling = true;
        }
        else
        {
            _isScrolling = false;
        }
    }

    // 逐帧按比例补间靠向目标位置，足够接近时直接落定并停止。
    private void Update()
    {
        if (!_isScrolling || scrollRect == null)
        {
            return;
        }

        // 自己已不是焦点持有者则停更，别让挂起阶段的 Update 干扰别的列表。
        EventSystem? es = RoR2.MPEventSystemManager.primaryEventSystem ?? EventSystem.current;
        if (es != null && es.currentSelectedGameObject != gameObject)
        {
            _isScrolling = false;
            return;
        }

        // At 60 fps and speed 14, each frame covers about 23% of the remaining gap. A long frame
        // clamps the factor to 1 and jumps straight to the target.
        float next = Mathf.Lerp(
            scrollRect.verticalNormalizedPosition,
            _targetNormalizedPos,
            Mathf.Clamp01(Time.unscaledDeltaTime * smoothSpeed));

        if (Mathf.Abs(next - _targetNormalizedPos) < 0.001f)
        {
            scrollRect.verticalNormalizedPosition = _targetNormalizedPos;
            _isScrolling = false;
        }
        else
        {
            scrollRect.verticalNormalizedPosition = next;
        }
    }

    private void OnDisable()
    {
        // Stops the animation so that re-enabling does not resume an old target.
        _isScrolling = false;
    }
}
