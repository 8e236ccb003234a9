/*
 * Shows a long data list in an NGUI scroll view while keeping live UIListItem objects only for a
 * contiguous window of indices, headIndex through tailIndex. listData holds every entry with its
 * prefab and IListItemUpdater, listItems maps window indices to live items, and pool keeps
 * deactivated items per prefab for reuse. Each Update grows the window at whichever edge of
 * ViewRect is still uncovered, recycles items that fell wholly outside it, and moves two invisible
 * holder widgets so the scroll view's content reaches beyond the window. Initialize must run
 * before anything else, and the mutators adjust data and the window while leaving the next Update
 * to create missing items.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;

namespace Melvezo
{
    [RequireComponent(typeof(UIScrollView))]
    public class UIList : MonoBehaviour
    {
        /// <summary>
        /// Raised by OnSelectedItem with the clicked index and its data, and only when the
        /// resulting Selected is not -1.
        /// </summary>
        public event Action<int, object> OnSelected;

        public UIScrollView ScrollView { get; protected set; }
        public int Count { get { return listData.Count; } }
        /// <summary>
        /// Index of the selected entry, or -1; SetSelect keeps it within listData, and Insert and
        /// RemoveAt shift it as entries move.
        /// </summary>
        public int Selected { get; protected set; }
        /// <summary>
        /// When true, a lone item is centered instead of index 0 being pinned to the view head, the
        /// holders leave room for the end items to reach the view center, and SetPosition requests
        /// no end snapping.
        /// </summary>
        public bool AllowAlignCenter { get; set; }
        public bool IsDragging { get { return ScrollView.isDragging; } }
        /// <summary>
        /// Visible area in the scroll view's parent space, computed by UpdateViewRect during
        /// Initialize; item edges plus ScrollPosition are compared against it.
        /// </summary>
        public Rect ViewRect { get; protected set; }
        public bool Horizontal { get { return (ScrollView.movement == UIScrollView.Movement.Horizontal); } }

        /// <summary>
        /// Offset of the scroll view along the scroll axis; adding it to an item's content-space
        /// coordinate gives a value comparable with ViewRect.
        /// </summary>
        public float ScrollPosition
        {
            get
            {
                if (Horizontal)
                {
                    return ScrollView.transform.localPosition.x;
                }
                else
                {
                    return ScrollView.transform.localPosition.y;
                }
            }
        }

        /// <summary>
        /// Edge where the list starts: the left edge when horizontal, the top edge (yMax, as y
        /// grows upward) when vertical.
        /// </summary>
        public float HeadPosition
        {
            get
            {
                if (Horizontal)
                {
                    return ViewRect.xMin;
                }
                else
                {
                    return ViewRect.yMax;
                }
            }
        }

        /// <summary>
        /// Edge where the list ends: the right edge when horizontal, the bottom edge (yMin) when
        /// vertical.
        /// </summary>
        public float TailPosition
        {
            get
            {
                if (Horizontal)
                {
                    return ViewRect.xMax;
                }
                else
                {
                    return ViewRect.yMin;
                }
            }
        }

        /// <summary>
        /// One view length pointing from head toward tail: +width on x, or -height on y for a
        /// vertical list.
        /// </summary>
        private Vector3 HolderDir
        {
            get
            {
                if (Horizontal)
                {
                    return new Vector3(ViewRect.width, 0);
                }
                else
                {
                    return new Vector3(0, -ViewRect.height);
                }
            }
        }

        /// <summary>
        /// Pushes holders outward by listMargin minus one unit; for example, listMargin 10 gives
        /// (0, 9) on a vertical list, the head holder adds it and the tail holder subtracts it, so
        /// both sit 9 units beyond the end items.
        /// </summary>
        private Vector3 HolderOffset
        {
            get
            {
                if (!Horizontal)
                {
                    return new Vector3(0, -1 + listMargin);
                }
                else
                {
                    return new Vector3(1 - listMargin, 0);
                }
            }
        }

        /// <summary>
        /// Scroll target derived from the head holder, half a view length and HolderOffset; Update
        /// passes its axis component to SetScrollPosition to snap back when the first item falls
        /// short of the head edge.
        /// </summary>
        private Vector3 ListHeadAlignPos { get { return (-HolderDir / 2 - listHeadHolder.transform.localPosition - HolderOffset) + ViewRect.center; } }
        /// <summary>
        /// Tail counterpart, used when the last item falls short of the tail edge.
        /// </summary>
        private Vector3 ListTailAlignPos { get { return (HolderDir / 2 - listTailHolder.transform.localPosition + HolderOffset) + ViewRect.center; } }
        public float HeadScrollPos { get { return Horizontal ? ListHeadAlignPos.x : ListHeadAlignPos.y; } }
        public float TailScrollPos { get { return Horizontal ? ListTailAlignPos.x : ListTailAlignPos.y; } }

        public int HeadIndex { get { return headIndex; } }
        public int TailIndex { get { return tailIndex; } }

        /// <summary>
        /// Initialize is guarded by initialized, so an earlier explicit call makes this a no-op.
        /// </summary>
        protected void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// Stops any spring motion so it does not keep moving the scroll view while the list is
        /// inactive.
        /// </summary>
        protected void OnDisable()
        {
            ScrollView.DisableSpring();
        }

        /// <summary>
        /// Per-entry record: the prefab chosen for Data and the updater that fills and releases
        /// items built from it.
        /// </summary>
        public class ListItemData
        {
            public Transform ListItemPrefab;
            public object Data;
            public IListItemUpdater ItemUpdater;
            public ListItemData() { }

            public void UpdateListItem(UIList list, int index, UIListItem listItem)
            {
                ItemUpdater.UpdateListItem(list, index, listItem);
            }

            /// <summary>
            /// Called before the item goes to the pool, while it is still mapped to index.
            /// </summary>
            public void RecycleListItem(UIList list, int index, UIListItem listItem)
            {
                ItemUpdater.RecycleListItem(list, index, listItem);
            }
        }

        /// <summary>
        /// Every entry in display order; its indices are the ones used by listItems, Selected and
        /// the window.
        /// </summary>
        private List<ListItemData> listData = new List<ListItemData>();
        /// <summary>
        /// Live items keyed by data index, normally exactly headIndex..tailIndex; IndexOf,
        /// GetCenterIndex and Update index it without checking.
        /// </summary>
        private Dictionary<int, UIListItem> listItems = new Dictionary<int, UIListItem>();

        /// <summary>
        /// Inactive items keyed by the prefab they were instantiated from, so a reused instance
        /// always matches the requested prefab.
        /// </summary>
        private Dictionary<Transform, List<UIListItem>> pool = new Dictionary<Transform, List<UIListItem>>();

        private UIPanel panel;

        /// <summary>
        /// Empty widgets under the panel that mark the scrollable extent at each end; only
        /// RefreshListHeadHolder and RefreshListTailHolder move them.
        /// </summary>
        private UIWidget listHeadHolder;
        private UIWidget listTailHolder;

        private bool initialized = false;

        private int headIndex;
        private int tailIndex;
        /// <summary>
        /// Requests to snap the last or first item onto the view edge during the next Update;
        /// alignHead starts true so the first fill pins the list head.
        /// </summary>
        private bool alignTail = false;
        private bool alignHead = true;

        /// <summary>
        /// Defers panel.ResetAndUpdateAnchors to the end of Update, so it runs once even when both
        /// holders moved or Update recursed.
        /// </summary>
        private bool needPanelRefresh = false;

        public void Update()
        {
            // Also keeps the listItems[headIndex] lookups below from running on an empty list.
            if (listData.Count == 0)
            {
                return;
            }

            var headChanged = false;
            var tailChanged = false;

            // Empty window (first frame, after SetPosition, Clear, or an Insert that recycled the
            // head): seed it with one item at headIndex.
            if (!listItems.ContainsKey(headIndex))
            {
                UpdateListItem(headIndex);

                tailIndex = headIndex;
                headChanged = true;
                tailChanged = true;
            }

            //take head and tail to under target head position
            while (headIndex > 0 && !listItems[headIndex].IsUnderBegin())
            {
                RecycleTail();

                headIndex--;
                UpdateListItem(headIndex);
                headChanged = true;
            }

            //take head and tail to over target tail position
            while (tailIndex < listData.Count - 1 && !listItems[tailIndex].IsOverEnd())
            {
                RecycleHead();

                tailIndex++;
                UpdateListItem(tailIndex);
                tailChanged = true;
            }

            // Holders move when a window edge changed or a snap is pending, since the snap targets
            // read their positions.
            if (headChanged || alignHead)
            {
                RefreshListHeadHolder();
                needPanelRefresh = true;
            }

            if (tailChanged || alignTail)
            {
                RefreshListTailHolder();
                needPanelRefresh = true;
            }

            if (alignTail)
            {
                alignTail = false;

                // Snap only when the last entry is live and its trailing edge is still inside the
                // view; the recursive Update refills for the new offset and does the panel refresh
                // itself.
                if (tailIndex == listData.Count - 1 && !listItems[listData.Count - 1].IsOverEnd())
                {
                    SetScrollPosition(TailScrollPos);
                    Update();
                    return;
                }
            }

            if (alignHead)
            {
                alignHead = false;

                // Same check for the first entry's leading edge at the head.
                if (headIndex == 0 && !listItems[0].IsUnderBegin())
                {
                    SetScrollPosition(HeadScrollPos);
                    Update();
                    return;
                }
            }

            if (needPanelRefresh)
            {
                needPanelRefresh = false;
                // Re-evaluates the panel's anchors after holders and items moved.
                panel.ResetAndUpdateAnchors();
            }
        }

        public void OnSelectedItem(UIListItem listItem)
        {
            // An item outside the window gives -1, which SetSelect turns into no selection, so no
            // event fires.
            var index = IndexOf(listItem);
            SetSelect(index);

            if (Selected != -1 && OnSelected != null)
            {
                OnSelected(index, listData[index].Data);
            }
        }

        /// <summary>
        /// Order matters: holders need panel for their layer and parent, anchors are refreshed
        /// before UpdateViewRect reads the clip region, and ResetList zeroes the scroll position
        /// after the view rect was measured.
        /// </summary>
        public void Initialize()
        {
            if (initialized)
            {
                return;
            }

            ScrollView = GetComponent<UIScrollView>();
            ScrollView.DisableSpring();
            panel = GetComponent<UIPanel>();

            listHeadHolder = listHeadHolder ?? CreateHolderWidget("ListHeadHolder");
            listTailHolder = listTailHolder ?? CreateHolderWidget("ListTailHolder");

            panel.ResetAndUpdateAnchors();
            UpdateViewRect(panel);
            ResetList();

            initialized = true;
        }

        /// <summary>
        /// A null prefab from the updater makes GetListItemData return null, which the overload
        /// below ignores.
        /// </summary>
        public void Add(object data, IListItemUpdater listItemUpdater)
        {
            Add(GetListItemData(data, listItemUpdater));
        }

        /// <summary>
        /// Appends data only; the next Update creates an item once the new entry becomes visible.
        /// </summary>
        public void Add(ListItemData itemData)
        {
            if (listData != null && itemData != null)
            {
                listData.Add(itemData);
            }
        }

        /// <summary>
        /// Like repeated Add; entries whose prefab is null are skipped, so later entries take lower
        /// indices.
        /// </summary>
        public void AddRange(List<object> data, IListItemUpdater listItemUpdater)
        {
            for (int i = 0; i < data.Count; i++)
            {
                var itemData = GetListItemData(data[i], listItemUpdater);
                if (itemData != null)
                {
                    listData.Add(itemData);
                }
            }
        }

        public void Insert(int index, object data, IListItemUpdater listItemUpdater)
        {
            Insert(index, GetListItemData(data, listItemUpdater));
        }

        /// <summary>
        /// Recycles live items from the insertion point onward and trims tailIndex to just before
        /// it, so Update rebuilds them under their new indices. Example: window 3..7, insert at 5:
        /// items 5..7 are pooled, tailIndex becomes 4, and Update adds 5, 6, 7 again; inserting
        /// before the window recycles all of it and Update reseeds at headIndex.
        /// </summary>
        public void Insert(int index, ListItemData itemData)
        {
            if (itemData == null)
            {
                return;
            }

            // Appending at the end touches no live item, so it is just Add.
            if (index == listData.Count)
            {
                Add(itemData);
                return;
            }

            var cachedHeadIndex = Mathf.Max(headIndex, index);
            for (int i = cachedHeadIndex; i <= tailIndex; i++)
            {
                RecycleListItem(i);
            }

            listData.Insert(index, itemData);

            // Keeps the selection on the same data entry, which moved up by one index.
            if (index <= Selected)
            {
                SetSelect(Selected + 1);
            }

            // Inserting after the window changes nothing visible.
            if (index > tailIndex)
            {
                return;
            }

            tailIndex = cachedHeadIndex - 1;

            // A new first entry needs the head snap again.
            if (index == 0)
            {
                alignHead = true;
            }
        }

        public object Get(int index)
        {
            return listData[index].Data;
        }

        public UIListItem GetItem(int index)
        {
            // Null when index is outside the live window.
            UIListItem listItem;
            if (listItems.TryGetValue(index, out listItem))
            {
                return listItem;
            }

            return null;
        }

        public void Remove(object data)
        {
            for (int i = 0; i < listData.Count; i++)
            {
                // Matches only by reference, because == on object compares references; only the
                // first match is removed.
                if (listData[i].Data == data)
                {
                    RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Removing an entry inside the window recycles its item and renumbers the later live items
        /// down by one instead of rebuilding them.
        /// </summary>
        public void RemoveAt(int index)
        {
            if (Selected == index)
            {
                SetSelect(-1);
            }

            // Brings the window up to date first, so headIndex and tailIndex below describe the
            // items actually live.
            Update();

            if (index < Selected)
            {
                // Plain decrement rather than SetSelect: the selected data is unchanged and only
                // its index moves.
                Selected--;
            }

            if (index > tailIndex)
            {
                listData.RemoveAt(index);
                return;
            }

            // Recycle before removing the data, since RecycleListItem reads listData[index] for
            // the updater call and the pool key.
            RecycleListItem(index);
            listData.RemoveAt(index);

            // Keys shift in ascending order so each target key i-1 is already free, the first
            // being the removed index; Dictionary.Add throws on an occupied key. Example: window
            // 3..7, remove 5: items at 6 and 7 move to 5 and 6, tailIndex becomes 6, and 5..6 are
            // realigned after item 4.
            var cachedHeadIndex = Mathf.Max(headIndex, index + 1);
            for (int i = cachedHeadIndex; i <= tailIndex; i++)
            {
                listItems.Add(i - 1, listItems[i]);
                listItems.Remove(i);
            }

            if (index < headIndex)
            {
                headIndex--;
            }

            tailIndex -= 1;

            // Positions follow from neighbours, so realigning from the first moved item closes the
            // gap.
            for (int i = cachedHeadIndex - 1; i <= tailIndex; i++)
            {
                Positioning(i);
            }

            if (index == 0)
            {
                alignHead = true;
            }
        }

        public void Clear()
        {
            // Live items go to the pool rather than being destroyed; CleanupPool destroys them.
            ClearListItems();
            listData.Clear();
            ResetList();
            SetSelect(-1);
        }

        /// <summary>
        /// A change re-runs the updater on the old and new items if they are live, so they can
        /// redraw their selected state, then realigns the window because redrawn items may have
        /// changed size. Out-of-range indices, including -1, store -1 and return before any item is
        /// refreshed.
        /// </summary>
        public void SetSelect(int index)
        {
            if (index != Selected)
            {
                var cached = Selected;
                Selected = index;
                if (index < 0 || index > listData.Count - 1)
                {
                    Selected = -1;
                    return;
                }

                if (listItems.ContainsKey(cached))
                {
                    UpdateListItem(cached);
                }

                if (listItems.ContainsKey(index))
                {
                    UpdateListItem(index);
                }

                // Stops at the first index missing from the window.
                for (int i = headIndex; i < tailIndex + 1; i++)
                {
                    if (!listItems.ContainsKey(i))
                    {
                        break;
                    }

                    Positioning(i);
                }
            }
        }

        /// <summary>
        /// Jumps to an entry: a live one is scrolled to the view center; otherwise the window is
        /// dropped and restarted at the target, which Positioning places at the view center, or at
        /// the head edge for index 0.
        /// </summary>
        public void SetPosition(int index)
        {
            var targetIndex = Mathf.Clamp(index, 0, listData.Count - 1);
            if (listItems.ContainsKey(targetIndex))
            {
                SetScrollPosition(-listItems[targetIndex].Rect.center);
            }
            else
            {
                ClearListItems();
                headIndex = targetIndex;
                tailIndex = targetIndex;
            }

            // Snaps are requested unless centering is allowed, so Update pulls the list back if
            // showing the target left empty space past the first or last entry.
            alignTail = index > 0 && !AllowAlignCenter;
            alignHead = index < listData.Count - 1 && !AllowAlignCenter;
            Update();
        }

        public int IndexOf(UIListItem listItem)
        {
            // Linear scan of the live window only; items not currently mapped give -1.
            for (var i = headIndex; i <= tailIndex; i++)
            {
                if (listItems[i] == listItem)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Re-runs each live item's updater; entries outside the window are filled when they scroll
        /// in.
        /// </summary>
        public void Refresh()
        {
            if(listItems.Count == 0)
            {
                return;
            }

            for (int i = headIndex; i <= tailIndex; i++)
            {
                UpdateListItem(i);
            }
        }

        /// <summary>
        /// Destroys only pooled, inactive items; live items stay.
        /// </summary>
        public void CleanupPool()
        {
            foreach (var itemList in pool.Values)
            {
                for (int i = 0; i < itemList.Count; i++)
                {
                    Destroy(itemList[i].gameObject);
                }

                itemList.Clear();
            }
            pool.Clear();
        }

        /// <summary>
        /// Returns the live index whose center plus scroll offset is closest to zero on the scroll
        /// axis; -1 only when the window is empty.
        /// </summary>
        public int GetCenterIndex()
        {
            var centerIndex = -1;
            var minDistance = Mathf.Infinity;

            for (int i = headIndex; i < tailIndex + 1; i++)
            {
                var distance = Mathf.Abs(listItems[i].Center);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    centerIndex = i;
                }
            }

            return centerIndex;
        }

        /// <summary>
        /// Writes pos into the scroll-axis component and delegates to the private overload, which
        /// adds ViewRect.center and disables the spring.
        /// </summary>
        public void SetScrollPosition(float pos)
        {
            var localPos = ScrollView.transform.localPosition;

            if (Horizontal)
            {
                localPos.x = (pos);
            }
            else
            {
                localPos.y = (pos);
            }

            SetScrollPosition(localPos);
        }

        /// <summary>
        /// Holders are placed relative to live items, so with none live the margin takes effect at
        /// the next holder refresh.
        /// </summary>
        public void SetListMargin(float margin)
        {
            listMargin = margin;
            if(listItems.Count > 0)
            {
                RefreshListHeadHolder();
                RefreshListTailHolder();
            }
        }

        [SerializeField]
        private float listMargin;

        private ListItemData GetListItemData(object data, IListItemUpdater listItemUpdater)
        {
            // A null prefab means the entry is not added; callers receive null and the warning is
            // logged.
            var itemPrefab = listItemUpdater.GetListItemPrefab(data);
            if (itemPrefab == null)
            {
                Debug.LogWarning("IListItemUpdater.GetLitItemPrefab에서 null이 반환되었기 때문에 리스트에 해당 데이터가 추가되지 않습니다.");
                return null;
            }

            var itemData = new ListItemData();
            itemData.Data = data;
            itemData.ItemUpdater = listItemUpdater;
            itemData.ListItemPrefab = itemPrefab;
            return itemData;
        }

        /// <summary>
        /// Creates or reuses the item for index, lets the updater fill it, then re-measures and
        /// positions it.
        /// </summary>
        private void UpdateListItem(int index)
        {
            var itemData = listData[index];
            var newItemPrefab = itemData.ItemUpdater.GetListItemPrefab(itemData.Data);
            // The updater may pick a different prefab for changed data; the old instance is
            // recycled before ListItemPrefab is replaced, because RecycleListItem pools it under
            // the prefab stored in listData.
            if (newItemPrefab != null && itemData.ListItemPrefab != newItemPrefab)
            {
                RecycleListItem(index);
                itemData.ListItemPrefab = newItemPrefab;
            }

            UIListItem listItem;
            if(!listItems.TryGetValue(index, out listItem))
            {
                listItem = GetListItem(itemData.ListItemPrefab);
                listItem.SetActive(true);
                listItems.Add(index, listItem);
            }

            // A null prefab keeps the existing item but skips filling it.
            if (newItemPrefab != null)
            {
                itemData.UpdateListItem(this, index, listItem);
            }
            else
            {
                Debug.LogWarning("IListItemUpdater.GetLitItemPrefab에서 null이 반환되었기 리스트 아이템을 갱신할 수 없습니다. index:" + index);
            }
            
            // Size is re-measured after filling, because Positioning places the item against its
            // neighbours using Rect.
            listItem.RecalculateItemSize();
            Positioning(index);
        }

        /// <summary>
        /// Places an item against a live neighbour, the previous one first, so a run of items stays
        /// contiguous. A lone item at index 0 gets its leading edge on the view head: a vertical
        /// view 400 high centered at 0 with a 100-high item gives center y = 200 - 50 = 150, top at
        /// 200. Any other lone item is centered in the view.
        /// </summary>
        private void Positioning(int index)
        {
            var item = listItems[index];
            if(listItems.ContainsKey(index - 1))
            {
                item.AlignAfter(listItems[index - 1]);
            }
            else if (listItems.ContainsKey(index + 1))
            {
                item.AlignBefore(listItems[index + 1]);
            }
            else if (index == 0 && !AllowAlignCenter)
            {
                Vector3 offset;
                if (Horizontal)
                {
                    offset = new Vector3(item.Rect.width / 2, 0);
                }
                else
                {
                    offset = -new Vector3(0, item.Rect.height / 2);
                }

                offset += ViewRect.center;

                item.SetCenter(-HolderDir / 2 + offset);
            }
            else
            {
                item.SetCenter(ViewRect.center);
            }
        }
        private void RecycleHead()
        {
            // Recycles items whose trailing edge is already before the head edge; the Count check
            // keeps at least one item live.
            while (listItems.Count > 1 && listItems[headIndex].IsOutHead())
            {
                RecycleListItem(headIndex);
                headIndex++;
            }
        }

        private void RecycleTail()
        {
            // Recycles items whose leading edge is already past the tail edge, keeping at least
            // one item live.
            while (listItems.Count > 1 && listItems[tailIndex].IsOutTail())
            {
                RecycleListItem(tailIndex);
                tailIndex--;
            }
        }

        /// <summary>
        /// Clip region center shifted by the clip offset and the scroll view's current position;
        /// with soft clipping the softness is removed on both sides, e.g. 400x300 with softness
        /// 10x10 gives 380x280.
        /// </summary>
        private void UpdateViewRect(UIPanel panel_)
        {
            var clipRegion = panel.baseClipRegion;

            Vector2 center = new Vector3(clipRegion.x + panel.clipOffset.x, clipRegion.y + panel.clipOffset.y) + ScrollView.transform.localPosition;
            Vector2 visibleSize = panel_.GetViewSize();
            if (panel_.clipping == UIDrawCall.Clipping.SoftClip)
            {
                visibleSize -= panel_.clipSoftness * 2f;
            }

            ViewRect = new Rect(center - visibleSize / 2, visibleSize);
        }

        /// <summary>
        /// Disabling the spring first keeps it from overriding the new position. Adding
        /// ViewRect.center means passing an item's negated content center puts that item at the
        /// view center, as SetPosition does.
        /// </summary>
        private void SetScrollPosition(Vector3 pos)
        {
            ScrollView.DisableSpring();
            pos += ViewRect.center;
            pos = !Horizontal ? pos.OverrideX(0f) : pos.OverrideY(0f);
            ScrollView.transform.localPosition = pos;
        }

        private UIListItem GetListItem(Transform prefab)
        {
            // Reuses a pooled instance of this prefab when one exists; new ones are parented under
            // the list keeping the prefab's local transform and linked back with SetList. Returns
            // null if the prefab has no UIListItem.
            if (!pool.ContainsKey(prefab) || pool[prefab].Count == 0)
            {
                var gameObject = (Transform)Transform.Instantiate(prefab);
                gameObject.SetParent(transform, false);

                var listItem = gameObject.GetComponent<UIListItem>();
                if (listItem == null)
                {
                    Debug.LogWarning("UIListItem Prefab에 UIListITem 컴포넌트가 없습니다. " + prefab.name);
                    Destroy(gameObject.gameObject);
                    return null;
                }

                listItem.SetList(this);
                return listItem;
            }

            return pool[prefab].RemoveLast();
        }

        /// <summary>
        /// Must run while listData[index] still describes the item, since the updater gets that
        /// index and the pool key is its prefab. Indices that are not live are ignored.
        /// </summary>
        private void RecycleListItem(int index)
        {
            if (!listItems.ContainsKey(index))
            {
                return;
            }

            var listItem = listItems[index];

            var itemData = listData[index];
            itemData.RecycleListItem(this, index, listItem);
            listItems.Remove(index);

            var itemPrefabKey = listData[index].ListItemPrefab;
            if (!pool.ContainsKey(itemPrefabKey))
            {
                pool.Add(itemPrefabKey, new List<UIListItem>());
            }
            
            listItem.SetActive(false);
            pool[itemPrefabKey].Add(listItem);
        }

        /// <summary>
        /// Restarts the window at index 0 and puts the scroll view at its origin;
        /// SetSelect(Selected) leaves the selection as it is.
        /// </summary>
        private void ResetList()
        {
            headIndex = 0;
            tailIndex = 0;
            SetSelect(Selected);
            ScrollView.transform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Empty, minimum-sized, center-pivot widget on the panel's layer, used only to extend the
        /// content bounds.
        /// </summary>
        private UIWidget CreateHolderWidget(string widgetName)
        {
            var widgetGameObject = new GameObject(widgetName);
            widgetGameObject.layer = panel.gameObject.layer;
            widgetGameObject.transform.SetParent(panel.transform, false);

            var widget = widgetGameObject.AddComponent<UIWidget>();
            widget.pivot = UIWidget.Pivot.Center;
            widget.width = widget.minWidth;
            widget.height = widget.minHeight;
            widget.transform.localPosition = Vector3.zero;
            return widget;
        }

        /// <summary>
        /// While entries exist before the window, the head holder sits two view lengths beyond the
        /// view center on the head side, so dragging can continue toward them. Once index 0 is live
        /// it sits on the first item's leading edge plus HolderOffset; AllowAlignCenter moves it
        /// half a view minus half the first item further, e.g. view 400 and item 100 add 150,
        /// letting the first item reach the view center.
        /// </summary>
        private void RefreshListHeadHolder()
        {
            if (headIndex > 0)
            {
                listHeadHolder.transform.localPosition = -panel.transform.localPosition - HolderDir * 2 + HolderOffset + ViewRect.center;
            }
            else
            {
                var offset = HolderOffset;

                if (AllowAlignCenter)
                {
                    offset -= (HolderDir / 2 - (Horizontal ? new Vector3(listItems[0].Rect.width, 0) : new Vector3(0, -listItems[0].Rect.height)) / 2);
                }

                listHeadHolder.transform.localPosition = (Horizontal ? new Vector3(listItems[headIndex].Rect.xMin, ViewRect.center.y) : new Vector3(ViewRect.center.x, listItems[headIndex].Rect.yMax)) + offset;
            }
        }

        /// <summary>
        /// Mirror of the head holder. In the middle case the whole list from index 0 is live: if it
        /// is shorter than the view, the holder is pushed out by the shortfall so the content spans
        /// at least one view length; e.g. view 400, first top at 200 and last bottom at -100 give
        /// 100 extra and a holder at y -200 before HolderOffset.
        /// </summary>
        private void RefreshListTailHolder()
        {
            if (tailIndex < listData.Count - 1)
            {
                listTailHolder.transform.localPosition = -panel.transform.localPosition + HolderDir * 2 - HolderOffset + ViewRect.center;
            }
            else if(!AllowAlignCenter && headIndex == 0)
            {
                Vector3 offset;
                if (Horizontal)
                {
                    var listWidth = listItems[tailIndex].Rect.xMax - listItems[0].Rect.xMin;
                    var extentsWidth = Mathf.Max(ViewRect.width - listWidth, 0);
                    offset = new Vector3(listItems[tailIndex].Rect.xMax + extentsWidth, 0);
                }
                else
                {
                    var listHeight = listItems[0].Rect.yMax - listItems[tailIndex].Rect.yMin;
                    var extentsHeight = Mathf.Max(ViewRect.height - listHeight, 0);
                    offset = new Vector3(0, listItems[tailIndex].Rect.yMin - extentsHeight);
                }

                listTailHolder.transform.localPosition = offset - HolderOffset;
            }
            else
            {
                var offset = HolderOffset;

                if (AllowAlignCenter)
                {
                    offset -= (HolderDir / 2 - (Horizontal ? new Vector3(listItems[listData.Count-1].Rect.width, 0) : new Vector3(0, -listItems[listData.Count - 1].Rect.height)) / 2);
                }

                listTailHolder.transform.localPosition = (Horizontal ? new Vector3(listItems[tailIndex].Rect.xMax, ViewRect.center.y) : new Vector3(ViewRect.center.x, listItems[tailIndex].Rect.yMin)) - offset;
            }
        }

        /// <summary>
        /// Recycles the window without touching headIndex and tailIndex; callers reset those
        /// afterwards.
        /// </summary>
        private void ClearListItems()
        {
            for (int i = headIndex; i <= tailIndex; i++)
            {
                RecycleListItem(i);
            }

            if (ScrollView)
            {
                ScrollView.DisableSpring();
            }
            SetScrollPosition(Vector3.zero);
        }
    }
}
