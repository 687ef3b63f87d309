/*
 * Moves the target RectTransform by each drag event's pointer delta, so dragging the attached area
 * drags the whole window; a null target is ignored.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace EnergyHub
{
    /// <summary>拖动挂载它的区域时，整窗口（target）跟着移动。</summary>
    public class WindowDrag : MonoBehaviour, IDragHandler
    {
        public RectTransform target;

        public void OnDrag(PointerEventData eventData)
        {
            if (target == null) return;
            target.anchoredPosition += eventData.delta;
        }
    }
}
