/*
 * A list row widget that keeps its own content-space rectangle and forwards input to the owning
 * UIList's scroll view so rows can be dragged. UIList links it with SetList, fills it, calls
 * RecalculateItemSize, then places it with AlignAfter, AlignBefore or SetCenter. The edge tests
 * add the list's ScrollPosition to Rect and compare the result with the list's view edges.
 */
using UnityEngine;

namespace Melvezo
{
    [RequireComponent(typeof(BoxCollider2D))]
    public class UIListItem : UIWidget
    {
        private UIList list;

        private UIScrollView ScrollView
        {
            get
            {
                return list.ScrollView;
            }
        }

        private bool Horizontal
        {
            get
            {
                return list.Horizontal;
            }
        }

        /// <summary>
        /// Size comes from RecalculateItemSize and center from SetCenter, so it is valid only after
        /// both have run.
        /// </summary>
        public Rect Rect
        {
            get
            {
                return rect;
            }
        }

        /// <summary>
        /// Leading edge shifted by ScrollPosition into the same space as UIList.HeadPosition.
        /// </summary>
        public float HeadPosition
        {
            get
            {
                if (Horizontal)
                {
                    return Rect.xMin + list.ScrollPosition;
                }
                else
                {
                    return Rect.yMax + list.ScrollPosition;
                }
            }
        }

        /// <summary>
        /// Trailing edge shifted by ScrollPosition into the same space as UIList.TailPosition.
        /// </summary>
        public float TailPosition
        {
            get
            {
                if (Horizontal)
                {
                    return Rect.xMax + list.ScrollPosition;
                }
                else
                {
                    return Rect.yMin + list.ScrollPosition;
                }
            }
        }

        /// <summary>
        /// Scroll-adjusted center, which GetCenterIndex compares against zero.
        /// </summary>
        public float Center
        {
            get
            {
                if (Horizontal)
                {
                    return Rect.center.x + list.ScrollPosition;
                }
                else
                {
                    return Rect.center.y + list.ScrollPosition;
                }
            }
        }

        /// <summary>
        /// Center in content space, without the scroll offset.
        /// </summary>
        public float Pos
        {
            get
            {
                if (Horizontal)
                {
                    return Rect.center.x;
                }
                else
                {
                    return Rect.center.y;
                }
            }
        }


        /// <summary>
        /// Remembers an unreleased press so OnDisable can release the scroll view.
        /// </summary>
        [System.NonSerialized]
        private bool mPressed = false;

        Rect rect = new Rect();

        public void OnClick()
        {
            if(list)
            {
                list.OnSelectedItem(this);
            }
        }

        /// <summary>
        /// Only the size is taken from the bounds; position is left to SetCenter.
        /// </summary>
        public void RecalculateItemSize()
        {
            var bounds = this.CalculateBounds();
            rect.size = bounds.size;
        }

        public void SetList(UIList list_)
        {
            list = list_;
        }

        /// <summary>
        /// True when the leading edge reaches past the view's head edge, above it on a vertical
        /// list and left of it on a horizontal one; Update adds earlier items until this holds.
        /// </summary>
        public bool IsUnderBegin()
        {
            return !Horizontal ? HeadPosition > list.HeadPosition : HeadPosition < list.HeadPosition;
        }

        /// <summary>
        /// True when the trailing edge reaches past the view's tail edge.
        /// </summary>
        public bool IsOverEnd()
        {
            return !Horizontal ? TailPosition < list.TailPosition : TailPosition > list.TailPosition;
        }

        /// <summary>
        /// True when the whole item lies before the head edge, because even its trailing edge is
        /// past it.
        /// </summary>
        public bool IsOutHead()
        {
            return !Horizontal ? TailPosition > list.HeadPosition : TailPosition < list.HeadPosition;
        }

        /// <summary>
        /// True when the whole item lies beyond the tail edge.
        /// </summary>
        public bool IsOutTail()
        {
            return !Horizontal ? HeadPosition < list.TailPosition : HeadPosition > list.TailPosition;
        }

        /// <summary>
        /// Keeps Rect and the transform in step; neighbours align against Rect.
        /// </summary>
        public void SetCenter(Vector3 center)
        {
            rect.center = center;
            transform.localPosition = center;
        }

        /// <summary>
        /// Places this item right after beforeItem on the scroll axis, centered across it; without
        /// a neighbour its leading edge starts at 0.
        /// </summary>
        public void AlignAfter(UIListItem beforeItem)
        {
            Vector3 pos;
            if (beforeItem == null)
            {
                if (Horizontal)
                {
                    pos = new Vector3(Rect.width / 2, list.ViewRect.center.y);
                }
                else
                {
                    pos = new Vector3(list.ViewRect.center.x, -Rect.height / 2);
                }
            }
            else
            {
                if (Horizontal)
                {
                    pos = new Vector3(beforeItem.Rect.xMax + Rect.width / 2, list.ViewRect.center.y);
                }
                else
                {
                    pos = new Vector3(list.ViewRect.center.x, beforeItem.Rect.yMin - Rect.height / 2);
                }
            }

            SetCenter(pos);
        }

        /// <summary>
        /// afterItem must be non-null; its leading edge becomes this item's trailing edge.
        /// </summary>
        public void AlignBefore(UIListItem afterItem)
        {
            Vector3 pos;
            if (Horizontal)
            {
                pos = new Vector3(afterItem.Rect.xMin - Rect.width / 2, list.ViewRect.center.y);
            }
            else
            {
                pos = new Vector3(list.ViewRect.center.x, afterItem.Rect.yMax + Rect.height / 2);
            }

            SetCenter(pos);
        }

        /// <summary>
        /// Releasing the press when disabled mid-press keeps the scroll view from staying pressed.
        /// </summary>
        protected override void OnDisable()
        {
            if (mPressed)
            {
                ScrollView.Press(false);
            }
            base.OnDisable();
        }

        /// <summary>
        /// Input messages hitting the row's collider are forwarded so pressing, dragging and
        /// scrolling on a row move the list.
        /// </summary>
        void OnPress(bool pressed)
        {
            mPressed = pressed;
            if (base.enabled && NGUITools.GetActive(gameObject))
            {
                ScrollView.Press(pressed);
            }
        }

        void OnDrag(Vector2 delta)
        {
            if (ScrollView && NGUITools.GetActive(this))
            {
                ScrollView.Drag();
            }
        }

        void OnScroll(float delta)
        {
            if (ScrollView && NGUITools.GetActive(this))
            {
                ScrollView.Scroll(delta);
            }
        }

        public void OnPan(Vector2 delta)
        {
            if (ScrollView && NGUITools.GetActive(this))
            {
                ScrollView.OnPan(delta);
            }
        }
    }
}
