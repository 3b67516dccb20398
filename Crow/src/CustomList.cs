/*
 * Keeps a pool of ListItem<T> row objects under a layout parent and binds one data entry to each
 * row. By default UpdateList activates one row per entry, creating rows as needed and hiding the
 * leftovers. When a subclass turns on VirtualizationRequested and the layout passes CanVirtualize,
 * the data is kept in virtualData instead. Only the rows overlapping the ScrollRect viewport, plus
 * a buffer, are then bound, and extra layout padding takes the place of the rows left out. Scroll
 * events and a next-frame coroutine re-run RefreshVirtualWindow. Index-based members (GetItem,
 * Focus, GetIdx, ScrollToItem) map pool slots to data indices through windowStart while windowing
 * is on.
 */
using DG.Tweening;
using System;
using UnityEngine;
using UnityEngine.UI;

using System.Collections.Generic;

/// <summary> 정해진 크기의 규칙적인 리스트를 만들어주는 스크립트 </summary>
public class CustomList<T> : MonoBehaviour where T : class
{
    /// <summary>
    /// When assigned, rows are created and looked up under this grid's transform; when null,
    /// listParent is used instead.
    /// </summary>
    [SerializeField]
    protected GridLayoutGroup grid;
    [SerializeField]
    protected Transform listParent;
    /// <summary>
    /// Prefab cloned for every new row; the ListItem&lt;T&gt; component taken from each clone is
    /// added to the pool as is.
    /// </summary>
    [SerializeField]
    protected GameObject itemObj;
    /// <summary>
    /// Cached by GetScrollRect, separately from virtualScrollRect, which the windowed path finds on
    /// its own.
    /// </summary>
    protected ScrollRect scroll;
    /// <summary>
    /// Both handlers are stored so that rows instantiated later, in either mode, receive the same
    /// callbacks.
    /// </summary>
    protected ClickEvent clickEvent;
    protected ClickCountEvent clickCountEvent;
    /// <summary>
    /// When on, each UpdateList call logs the pool size and the incoming data count.
    /// </summary>
    [SerializeField]
    private bool isDebug;
    /// <summary>
    /// When on, Focus(ListItem&lt;T&gt;) returns at once, so row clicks routed there change neither
    /// currentIdx nor any highlight.
    /// </summary>
    [SerializeField]
    private bool isCustomFocus;

    #region Virtualization
    // Windowing materialises only the rows the ScrollRect's viewport overlaps plus a small
    // buffer; the rows outside the window are stood in for by extra layout padding.

    /// <summary>Rows instantiated beyond what the viewport's two edges strictly need.</summary>
    private const int VirtualBufferRows = 2;

    /// <summary>
    /// True from a successful TryUpdateVirtual until ExitVirtualMode; it switches every index-based
    /// member between pool slots and data indices.
    /// </summary>
    private bool virtualActive;
    /// <summary>
    /// Ensures OnVirtualScroll is added to onValueChanged only once; the listener stays attached
    /// after leaving virtual mode and checks virtualActive itself.
    /// </summary>
    private bool virtualScrollHooked;

    /// <summary>Padding the layout originally had; window spacers stack on this.</summary>
    private RectOffset virtualBasePadding;
    /// <summary>
    /// Looked up once, including inactive parents, and then reused.
    /// </summary>
    private ScrollRect virtualScrollRect;
    /// <summary>
    /// Non-null once CanVirtualize has measured the layout; its padding is overwritten on every
    /// window change.
    /// </summary>
    private LayoutGroup virtualLayout;
    /// <summary>Spacing between consecutive rows.</summary>
    private float virtualRowHeight;
    /// <summary>
    /// Handle of the pending next-frame refresh; while non-null no second one is started.
    /// </summary>
    private Coroutine virtualRelayout;

    #endregion
    /// <summary> 현재 리스트의 데이터를 가져옵니다 </summary>
    public List<T> GetDatas()
    {
        // In windowed mode this returns a copy of every entry, including ones with no row; the
        // pooled branch below collects only active rows, in pool order.
        if (virtualActive)
        {
            return new List<T>(virtualData);
        }

        var datas = new List<T>();
        for (int i = 0; i < listItems.Count; i++)
        {
            if (listItems[i].gameObject.activeSelf)
            {
                datas.Add(listItems[i].GetData());
            }
        }
        return datas;
    }

    /// <summary> 리스트의 상자 위치를 지정합니다(0~1). 맨 위가 1. </summary>
    public void SetScroll(float val)
    {
        var rect = GetScrollRect();
        if (rect != null)
        {
            rect.verticalNormalizedPosition = Mathf.Clamp01(val);
        }
    }

    /// <summary> 리스트를 원하는 항목으로 이동합니다 </summary>
    public bool ScrollToItem(int idx)
    {
        // In windowed mode the target may have no row, so the position is computed from row
        // geometry instead of from an item's bounds.
        if (virtualActive)
        {
            return ScrollToVirtualIndex(idx);
        }

        if (idx < 0 || idx >= currentCount || idx >= listItems.Count)
        {
            return false;
        }

        var scrollRect = GetScrollRect();
        // Falls back to listParent when the ScrollRect has no content, and to the ScrollRect's own
        // transform when it has no viewport.
        var content = scrollRect?.content != null ? scrollRect.content : listParent as RectTransform;
        var viewport = scrollRect?.viewport != null ? scrollRect.viewport : scrollRect?.transform as RectTransform;
        var item = listItems[idx].transform as RectTransform;

        if (scrollRect == null || content == null || viewport == null || item == null)
        {
            return false;
        }

        // Forces the layout to rebuild so the item's rect and the content height reflect the
        // latest data before they are measured.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        Canvas.ForceUpdateCanvases();

        // When the content fits inside the viewport nothing can scroll, and the item already
        // counts as visible.
        float scrollableSize = content.rect.height - viewport.rect.height;
        if (scrollableSize <= 0f)
        {
            return true;
        }

        // Item bounds in viewport space: delta becomes positive when the item pokes above the
        // viewport top and negative when it hangs below the bottom.
        Bounds itemBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport.transform, item);
        float delta = 0f;
        if (itemBounds.max.y > viewport.rect.yMax)
        {
            delta = itemBounds.max.y - viewport.rect.yMax;
        }
        else if (itemBounds.min.y < viewport.rect.yMin)
        {
            delta = itemBounds.min.y - viewport.rect.yMin;
        }

        if (!Mathf.Approximately(delta, 0f))
        {
            scrollRect.StopMovement();
            // Converts pixels to the normalized range, where 1 is the top: with content 1000 and
            // viewport 400 the scrollable size is 600, so an item 60 above the top raises the
            // position by 0.1.
            scrollRect.verticalNormalizedPosition = Mathf.Clamp01(scrollRect.verticalNormalizedPosition + delta / scrollableSize);
            Canvas.ForceUpdateCanvases();
        }

        return true;
    }

    /// <summary>
    /// Searches this object first, then its children; while neither has a ScrollRect, each call
    /// searches again.
    /// </summary>
    private ScrollRect GetScrollRect()
    {
        if (scroll == null)
        {
            scroll = GetComponent<ScrollRect>();
        }

        if (scroll == null)
        {
            scroll = GetComponentInChildren<ScrollRect>();
        }

        return scroll;
    }

    /// <summary> 리스트 버튼을 눌렀을 때 적용될 이벤트 </summary>
    public void SetEvent(ClickEvent clickEvent)
    {
        // Applied to every pooled row, hidden ones included, and kept for rows created later.
        this.clickEvent = clickEvent;
        for (int i = 0; i < listItems.Count; i++)
        {
            listItems[i].SetEvent(clickEvent);
        }
    }
    /// <summary> 리스트 버튼을 눌렀을 때 적용될 이벤트 </summary>
    public void SetCountEvent(ClickCountEvent clickEvent)
    {
        clickCountEvent = clickEvent;
        for (int i = 0; i < listItems.Count; i++)
        {
            listItems[i].SetCountEvent(clickCountEvent);
        }
    }
    /// <summary> 0번째 데이터를 n개가되도록 리스트를 구성합니다.[-1]은 제한이 없습니다 </summary>
    public void SetMultiplier(int value)
    {
        // -1 is kept as "no limit"; any other value is raised to at least 1, so 0 and -5 both
        // become 1.
        Multiplier = value == -1 ? -1 : Mathf.Max(1, value);
    }
    /// <summary> 현재 리스트의 항목을 가져옵니다. 비 활성화된 항목 포함 </summary>
    public List<ListItem<T>> GetList()
    {
        // The first windowEnd - windowStart slots hold data indices windowStart onward in order;
        // after Clear both are -1, so the Max gives an empty range.
        if (virtualActive)
        {
            // Only the realised window is returned.
            return listItems.GetRange(0, Mathf.Max(0, windowEnd - windowStart));
        }

        return listItems.GetRange(0, currentCount);
    }
    /// <summary>
    /// Total number of entries last supplied; in windowed mode this can exceed the number of
    /// realised rows.
    /// </summary>
    public int currentCount { get; protected set; }

    /// <summary>
    /// In pooled mode slot i shows data entry i; in windowed mode slot i shows entry windowStart +
    /// i.
    /// </summary>
    protected List<ListItem<T>> listItems = new List<ListItem<T>>();
    public int Multiplier { get; private set; } = 1;

    /// <summary>
    /// 리스트의 아이템을 모두 비활성화
    /// </summary>
    public void Clear()
    {
        // Pre-placed children are adopted first so they are hidden along with the rest.
        RegisterExistingItems();
        for (int i = 0; i < listItems.Count; i++)
        {
            if (listItems[i] != null)
            {
                listItems[i].gameObject.SetActive(false);
            }
        }
        currentCount = 0;
        virtualData.Clear();
        // Resetting the window to -1 makes the next refresh see a change and rebind instead of
        // taking the early return.
        windowStart = windowEnd = -1;
        if (virtualActive)
        {
            // Restore the layout's own padding.
            ApplyVirtualPadding(0, 0);
        }
    }

    /// <summary>
    /// 현재 표시 중인 아이템이 주어진 데이터와 같은 항목들인지 확인합니다.
    /// </summary>
    public bool HasStableItems(IReadOnlyList<T> datas, Func<T, T, bool> sameIdentity)
    {
        // Identities are compared by position, so the same entries in a new order count as
        // unstable.
        if (datas == null || sameIdentity == null || currentCount != datas.Count)
        {
            return false;
        }

        if (virtualActive)
        {
            for (int i = 0; i < datas.Count; i++)
            {
                // Compares against the stored data rather than rows, so entries outside the window
                // are checked too.
                if (!sameIdentity(virtualData[i], datas[i])) return false;
            }
            return true;
        }

        if (listItems.Count < datas.Count)
        {
            return false;
        }

        for (int i = 0; i < datas.Count; i++)
        {
            var item = listItems[i];
            // A missing or hidden slot fails the check, since it shows no data to compare.
            if (item == null || !item.gameObject.activeSelf || !sameIdentity(item.GetData(), datas[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns false, touching nothing, when the identities differ; otherwise only the entries for
    /// which changed returns true are rebound in place.
    /// </summary>
    public bool TryRefreshStableItems(IReadOnlyList<T> datas, Func<T, T, bool> sameIdentity, Predicate<T> changed)
    {
        if (changed == null || !HasStableItems(datas, sameIdentity))
        {
            return false;
        }

        if (virtualActive)
        {
            for (int i = 0; i < datas.Count; i++)
            {
                if (!changed(datas[i])) continue;
                // The stored entry is replaced so later window binds use it; a row is rebound now
                // only if the entry is inside the window.
                virtualData[i] = datas[i];
                var windowed = RowForIndex(i);
                if (windowed != null) windowed.SetData(datas[i]);
            }
        }
        else
        {
            for (int i = 0; i < datas.Count; i++)
            {
                if (changed(datas[i])) listItems[i].SetData(datas[i]);
            }
        }
        return true;
    }


    /// <summary>
    /// 리스트 아이템 갱신
    /// </summary>
    public virtual void UpdateList(List<T> datas)
    {
        // A null list leaves the current rows untouched.
        if (datas == null) return;

        if (isDebug)
        {
            Debug.Log("UpdateList  " + GetType() + "//" + listItems.Count + "//" + datas.Count + "//" + grid);
        }
        // Adopting pre-placed children before sizing the pool lets them be reused instead of
        // duplicated.
        RegisterExistingItems();

        // Window by scroll position instead of activating every row.
        if (TryUpdateVirtual(datas))
        {
            return;
        }

        currentCount = datas.Count;

        // The pool grows lazily; each new row is named with its index and given whichever click
        // handlers are already set.
        for (int i = 0; i < datas.Count; i++)
        {
            if (listItems.Count <= i)
            {
                var obj = Instantiate(itemObj, grid == null ? listParent : grid.transform);
                obj.name = itemObj.name + "_" + i;
                var module = obj.GetComponent<ListItem<T>>();
                listItems.Add(module);
                if (clickEvent != null)
                {
                    module.SetEvent(clickEvent);
                }
                if (clickCountEvent != null)
                {
                    module.SetCountEvent(clickCountEvent);
                }
            }
            listItems[i].gameObject.SetActive(true);
            listItems[i].SetData(datas[i]);
        }

        // 남는 리스트는 비활성화
        if (datas.Count < listItems.Count)
        {
            for (int i = datas.Count; i < listItems.Count; i++)
            {
                listItems[i].gameObject.SetActive(false);
            }
        }
    }
    /// <summary>
    /// 리스트 아이템 갱신
    /// </summary>
    public virtual void UpdateList(T[] datas)
    {
        if (datas == null) return;

        if (isDebug)
        {
            Debug.Log("UpdateList  " + GetType() + "//" + listItems.Count + "//" + datas.Length + "//" + grid);
        }
        RegisterExistingItems();

        // Window by scroll position instead of activating every row.
        if (TryUpdateVirtual(datas))
        {
            return;
        }

        // Same pooled path as the List overload, for arrays.
        currentCount = datas.Length;

        for (int i = 0; i < datas.Length; i++)
        {
            if (listItems.Count <= i)
            {
                var obj = Instantiate(itemObj, grid == null ? listParent : grid.transform);
                obj.name = itemObj.name + "_" + i;
                var module = obj.GetComponent<ListItem<T>>();
                listItems.Add(module);
                if (clickEvent != null)
                {
                    module.SetEvent(clickEvent);
                }
                if (clickCountEvent != null)
                {
                    module.SetCountEvent(clickCountEvent);
                }
            }
            listItems[i].gameObject.SetActive(true);
            listItems[i].SetData(datas[i]);
        }

        // 남는 리스트는 비활성화
        if (datas.Length < listItems.Count)
        {
            for (int i = datas.Length; i < listItems.Count; i++)
            {
                listItems[i].gameObject.SetActive(false);
            }
        }
    }

    /// <summary> 이미 배치된 자식 아이템을 리스트에 등록 </summary>
    private void RegisterExistingItems()
    {
        // Skips the scan when the parent has no more children than the pool; children without a
        // ListItem<T>, or already pooled, are not added again.
        var itemParent = grid == null ? listParent : grid.transform;
        if (itemParent == null || itemParent.childCount <= listItems.Count)
        {
            return;
        }

        for (int i = 0; i < itemParent.childCount; i++)
        {
            var child = itemParent.GetChild(i);
            var item = child.GetComponent<ListItem<T>>();
            if (item != null && !listItems.Contains(item))
            {
                listItems.Add(item);
            }
        }
    }

    /// <summary> 모든 아이템 일괄 활성화 </summary>
    public void Active(bool active)
    {
        // Forwards to every pooled row, including hidden ones.
        for (int i = 0; i < listItems.Count; i++)
        {
            listItems[i].Active(active);
        }
    }

    /// <summary> 현재 포커스 된 인덱스 </summary>
    public int currentIdx { get; private set; }
    /// <summary> 해당 인덱스 포커스 </summary>
    public void Focus(int idx)
    {
        // The index is recorded even when no row currently shows it.
        currentIdx = idx;

        if (virtualActive)
        {
            // Only the row currently showing idx may highlight; all others are cleared.
            var target = idx >= 0 ? RowForIndex(idx) : null;
            for (int i = 0; i < listItems.Count; i++)
            {
                listItems[i].Focus(target);
            }
            return;
        }

        // A negative idx passes this check and clears focus through the null target; an idx at or
        // past the pool size leaves the rows as they are.
        if (listItems.Count > idx)
        {
            for (int i = 0; i < listItems.Count; i++)
            {
                listItems[i].Focus(idx >= 0 ? listItems[idx] : null);
            }
        }
    }

    /// <summary> 해당 버튼 포커스 </summary>
    public void Focus(ListItem<T> target)
    {
        if (isCustomFocus)
        {
            return;
        }

        for (int i = 0; i < listItems.Count; i++)
        {
            if (listItems[i] == target)
            {
                // Converts the slot to a data index in windowed mode: windowStart 12 and slot 3
                // give 15.
                currentIdx = virtualActive ? windowStart + i : i;
            }
            listItems[i].Focus(target);
        }
    }
    /// <summary> 해당 데이터의 버튼 포커스 </summary>
    public void Focus(T data)
    {
        // Because T is a class, == here compares references; when no shown row holds the data,
        // currentIdx keeps its previous value.
        for (int i = 0; i < listItems.Count; i++)
        {
            // Only a shown row holding the data counts.
            if (IsShown(i) && listItems[i].GetData() == data)
            {
                currentIdx = virtualActive ? windowStart + i : i;
            }
            listItems[i].Focus(data);
        }
    }
    /// <summary> 모든 버튼 포커스 여부 결정 </summary>
    public void Focus(bool focus)
    {
        for (int i = 0; i < listItems.Count; i++)
        {
            listItems[i].Focus(focus);
        }
    }
    /// <summary> 해당 인덱스의 리스트 아이템 가져옴 </summary>
    public ListItem<T> GetItem(int idx)
    {
        // Returns null for an index outside the current window even when the entry exists.
        if (virtualActive)
        {
            return RowForIndex(idx);
        }

        if (listItems.Count > idx)
        {
            return listItems[idx];
        }
        return null;
    }
    /// <summary>
    /// A slot counts as shown only when it is non-null and its GameObject is active.
    /// </summary>
    private bool IsShown(int i) { return listItems[i] != null && listItems[i].gameObject.activeSelf; }

    /// <summary> 해당 데이터의 리스트 아이템 가져옴 </summary>
    public ListItem<T> GetItem(T data)
    {
        // Only shown rows are searched, so in windowed mode data outside the window yields null.
        for (int i = 0; i < listItems.Count; i++)
        {
            if (IsShown(i) && listItems[i].GetData() == data)
            {
                return listItems[i];
            }
        }
        return null;
    }

    /// <summary> 해당 데이터의 인덱스를 가져옴 </summary>
    public int GetIdx(T data)
    {
        // Searches the full data list, so entries outside the window still get an index; the
        // pooled branch matches by reference among shown rows only.
        if (virtualActive)
        {
            return virtualData.IndexOf(data);
        }

        for (int i = 0; i < listItems.Count; i++)
        {
            if (IsShown(i) && listItems[i].GetData() == data)
            {
                return i;
            }
        }
        return -1;
    }

    #region Virtualization internals

    /// <summary>
    /// Subclasses override this to opt in to windowed rows.
    /// </summary>
    protected virtual bool VirtualizationRequested
    {
        // False by default, so the base list always uses the pooled path.
        get { return false; }
    }

    /// <summary>
    /// The transform the rows are parented to.
    /// </summary>
    private Transform ItemParent
    {
        get { return grid == null ? listParent : grid.transform; }
    }

    /// <summary>
    /// Routes an update through the window, or leaves the mode when virtualization is not possible.
    /// </summary>
    private bool TryUpdateVirtual(IList<T> datas)
    {
        if (!CanVirtualize())
        {
            if (virtualActive)
            {
                ExitVirtualMode();
            }
            return false;
        }

        // Set before the refresh because RefreshVirtualWindow, the scroll listener and the
        // coroutine all check it.
        virtualActive = true;

        virtualData.Clear();
        for (int i = 0; i < datas.Count; i++)
        {
            virtualData.Add(datas[i]);
        }
        // A fresh copy of the data is held, and the forced refresh below rebinds every visible
        // row.
        currentCount = virtualData.Count;

        RefreshVirtualWindow(true);
        return true;
    }

    /// <summary>
    /// Windowing needs a vertical ScrollRect whose content is, or contains, the list; a top pivot;
    /// and a height driven by the layout. It also needs either a grid that fills rows horizontally
    /// without a fixed row count, or a vertical layout that leaves row heights to the prefab.
    /// </summary>
    private bool CanVirtualize()
    {
        if (!VirtualizationRequested || itemObj == null)
        {
            return false;
        }

        var list = ItemParent as RectTransform;
        if (list == null)
        {
            return false;
        }

        if (virtualScrollRect == null)
        {
            virtualScrollRect = list.GetComponentInParent<ScrollRect>(true);
        }
        var scroll = virtualScrollRect;

        if (scroll == null || !scroll.vertical || scroll.content == null)
        {
            return false;
        }

        // The list must be the scroll content or lie inside it.
        if (list != scroll.content && !list.IsChildOf(scroll.content))
        {
            return false;
        }

        // The content must be pinned at its top edge.
        if (!Mathf.Approximately(scroll.content.pivot.y, 1f))
        {
            return false;
        }

        // The list height must come from the layout.
        if (!IsLayoutDrivenHeight(list))
        {
            return false;
        }

        // Measured on the first successful pass; an early return here leaves virtualLayout null,
        // so the next call measures again.
        if (virtualLayout == null)
        {
            var layout = list.GetComponent<LayoutGroup>();
            float rowHeight;
            var grid = layout as GridLayoutGroup;
            if (grid != null)
            {
                // Filling left to right is what makes a data index divided by the column count
                // give its row.
                if (grid.startAxis != GridLayoutGroup.Axis.Horizontal)
                {
                    return false;
                }
                if (grid.constraint == GridLayoutGroup.Constraint.FixedRowCount)
                {
                    return false;
                }
                rowHeight = grid.cellSize.y + grid.spacing.y;
            }
            else
            {
                var vertical = layout as VerticalLayoutGroup;
                if (vertical == null || vertical.childControlHeight || vertical.reverseArrangement)
                {
                    return false;
                }
                // The prefab's own rect height is used, since with childControlHeight off the
                // layout does not resize rows.
                var itemHeight = ((RectTransform)itemObj.transform).rect.height;
                if (itemHeight <= 0f)
                {
                    return false;
                }
                rowHeight = itemHeight + vertical.spacing;
            }

            if (rowHeight <= 0f)
            {
                return false;
            }

            virtualLayout = layout;
            virtualRowHeight = rowHeight;
            var p = layout.padding;
            // A copy is kept because layout.padding is replaced by a new RectOffset on every
            // window change.
            virtualBasePadding = new RectOffset(p.left, p.right, p.top, p.bottom);
        }

        if (!virtualScrollHooked)
        {
            scroll.onValueChanged.AddListener(OnVirtualScroll);
            virtualScrollHooked = true;
        }

        return true;
    }

    /// <summary>
    /// True when a ContentSizeFitter sizes the list to its preferred height, or when an enabled
    /// parent horizontal or vertical layout controls its height.
    /// </summary>
    private static bool IsLayoutDrivenHeight(RectTransform list)
    {
        var fitter = list.GetComponent<ContentSizeFitter>();
        if (fitter != null && fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize)
        {
            return true;
        }

        var outer = list.parent != null ? list.parent.GetComponent<HorizontalOrVerticalLayoutGroup>() : null;
        return outer != null && outer.enabled && outer.childControlHeight;
    }

    private void ExitVirtualMode()
    {
        // The measured layout data and the scroll listener are kept; the rows are rebound by the
        // pooled path that follows.
        virtualActive = false;
        virtualData.Clear();
        windowStart = windowEnd = -1;

        // Restore the layout's original padding.
        if (virtualLayout != null && virtualBasePadding != null)
        {
            virtualLayout.padding = new RectOffset(
                virtualBasePadding.left, virtualBasePadding.right,
                virtualBasePadding.top, virtualBasePadding.bottom);
        }
    }

    private void OnVirtualScroll(Vector2 _)
    {
        if (virtualActive)
        {
            RefreshVirtualWindow(false);
        }
    }

    /// <summary>
    /// Schedules one window refresh on the next frame, after the layout has settled.
    /// </summary>
    private void ScheduleVirtualRelayout()
    {
        // Coroutines can only start on an active, enabled component; OnEnable schedules again for
        // that case.
        if (virtualRelayout != null || !isActiveAndEnabled)
        {
            return;
        }
        virtualRelayout = StartCoroutine(VirtualRelayoutNextFrame());
    }

    private System.Collections.IEnumerator VirtualRelayoutNextFrame()
    {
        // Waiting one frame lets the layout apply the new padding before the viewport span is
        // measured again.
        yield return null;
        virtualRelayout = null;

        if (virtualActive)
        {
            RefreshVirtualWindow(false);
        }
    }

    protected virtual void OnEnable()
    {
        // Disabling stops coroutines, so a stale handle would otherwise block every later
        // schedule.
        virtualRelayout = null;
        if (virtualActive)
        {
            ScheduleVirtualRelayout();
        }
    }

    private RectTransform VirtualViewport
    {
        get { return virtualScrollRect.viewport != null ? virtualScrollRect.viewport : (RectTransform)virtualScrollRect.transform; }
    }

    /// <summary>
    /// Returns 1 for a vertical layout; a flexible grid fits as many cells as the padded width
    /// allows: inner 500, cell 100 and spacing 10 give floor(510 / 110) = 4.
    /// </summary>
    private int VirtualColumns()
    {
        var grid = virtualLayout as GridLayoutGroup;
        if (grid == null)
        {
            return 1;
        }
        if (grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount)
        {
            return Mathf.Max(1, grid.constraintCount);
        }

        var gridRect = (RectTransform)grid.transform;
        float inner = gridRect.rect.width - virtualBasePadding.left - virtualBasePadding.right;
        float cell = grid.cellSize.x + grid.spacing.x;
        if (cell <= 0f)
        {
            return 1;
        }
        return Mathf.Max(1, Mathf.FloorToInt((inner + grid.spacing.x) / cell));
    }

    /// <summary>
    /// The viewport expressed in the list's own space, as a (top, bottom) pair measured
    /// from the list's top edge downward.
    /// </summary>
    private void GetViewportSpanInList(out float top, out float bottom)
    {
        var list = (RectTransform)ItemParent;
        var viewport = VirtualViewport;

        // Corner 1 is the viewport's top-left and corner 0 its bottom-left; both are moved into
        // the list's space and measured downward from its top, e.g. local y -300 and -700 below a
        // top of 0 give top 300 and bottom 700.
        viewport.GetWorldCorners(virtualCorners);
        float listTop = list.rect.yMax;
        float a = list.InverseTransformPoint(virtualCorners[1]).y;
        float b = list.InverseTransformPoint(virtualCorners[0]).y;
        top = listTop - a;
        bottom = listTop - b;
    }

    private void RefreshVirtualWindow(bool force)
    {
        int count = virtualData.Count;
        int columns = VirtualColumns();
        // Ceiling division: 23 entries in 4 columns make 6 rows.
        int totalRows = (count + columns - 1) / columns;
        float rowHeight = virtualRowHeight;
        float viewportHeight = VirtualViewport.rect.height;

        // A changed viewport height forces a full rebind.
        if (!Mathf.Approximately(viewportHeight, lastViewportHeight))
        {
            force = true;
        }
        lastViewportHeight = viewportHeight;

        if (force)
        {
            // A forced refresh also queues a second pass next frame, because the geometry read now
            // may come before the layout rebuild.
            ScheduleVirtualRelayout();
        }

        int firstRow = 0;
        int lastRowExclusive = 0;
        int topRows = 0;
        if (totalRows > 0)
        {
            GetViewportSpanInList(out float top, out float bottom);
            // Row r always starts at base top padding + r * rowHeight, because the top spacer
            // stands in for the missing rows, so positions are measured after the base padding.
            float contentTop = top - virtualBasePadding.top;
            float contentBottom = bottom - virtualBasePadding.top;

            // With row height 110 and a span of 550 to 990 across 20 rows: rows = ceil(440 / 110)
            // + 1 = 5, last = 9 + 2 = 11, and topRows = 5 - 2 = 3, which is within the cap of 11 -
            // 5 - 2 = 4.
            int rows = Mathf.CeilToInt(Mathf.Max(0f, contentBottom - contentTop) / rowHeight) + 1;
            int last = Mathf.Clamp(Mathf.FloorToInt(contentBottom / rowHeight) + VirtualBufferRows, 0, totalRows - 1);
            topRows = Mathf.Clamp(Mathf.FloorToInt(contentTop / rowHeight) - VirtualBufferRows, 0, Mathf.Max(0, last - rows - VirtualBufferRows));
            topRows = Mathf.Min(topRows, last);

            // Rows become data indices; the last row may be partial: 4 columns, 23 entries and
            // last row 5 give min(23, 24) = 23.
            firstRow = topRows * columns;
            lastRowExclusive = Mathf.Min(count, (last + 1) * columns);
        }

        // Scrolling within the same rows changes nothing, so no padding or binding work is done.
        if (!force && firstRow == windowStart && lastRowExclusive == windowEnd)
        {
            return;
        }

        windowStart = firstRow;
        windowEnd = lastRowExclusive;

        int lastRow = totalRows == 0 ? -1 : (lastRowExclusive - 1) / columns;
        // The number of rows below the window, each of which becomes bottom spacer; an empty list
        // gets no spacers.
        int bottomRows = totalRows == 0 ? 0 : totalRows - 1 - lastRow;

        ApplyVirtualPadding(topRows, bottomRows);
        BindVirtualRows(firstRow, lastRowExclusive, force);
    }

    /// <summary>
    /// The bottom spacer is the rounded total minus the rounded top: with row height 10.4 and one
    /// row on each side, the top is 10 and the bottom is 21 - 10 = 11, so both together match
    /// round(20.8) = 21. Called with 0 and 0, it restores the base padding.
    /// </summary>
    private void ApplyVirtualPadding(int rowsAbove, int rowsBelow)
    {
        int topExtra = Mathf.RoundToInt(rowsAbove * virtualRowHeight);
        int bottomExtra = Mathf.RoundToInt((rowsAbove + rowsBelow) * virtualRowHeight) - topExtra;

        virtualLayout.padding = new RectOffset(
            virtualBasePadding.left,
            virtualBasePadding.right,
            virtualBasePadding.top + topExtra,
            virtualBasePadding.bottom + bottomExtra);
    }

    /// <summary>
    /// Slot i receives data index start + i; the pool grows to the window size, and slots beyond it
    /// are hidden.
    /// </summary>
    private void BindVirtualRows(int start, int end, bool force)
    {
        int needed = end - start;
        var itemParent = ItemParent;

        while (listItems.Count < needed)
        {
            var obj = Instantiate(itemObj, itemParent);
            obj.name = itemObj.name + "_" + listItems.Count;
            var module = obj.GetComponent<ListItem<T>>();
            listItems.Add(module);

            if (clickEvent != null)
            {
                module.SetEvent(clickEvent);
            }
            if (clickCountEvent != null)
            {
                module.SetCountEvent(clickCountEvent);
            }
        }

        for (int i = 0; i < listItems.Count; i++)
        {
            var item = listItems[i];
            if (i >= needed)
            {
                if (item.gameObject.activeSelf)
                {
                    item.gameObject.SetActive(false);
                }
                continue;
            }

            int dataIndex = start + i;
            var data = virtualData[dataIndex];
            bool wasActive = item.gameObject.activeSelf;
            if (!wasActive)
            {
                item.gameObject.SetActive(true);
            }

            // A row already bound to the same data is not rebound.
            if (force || !wasActive || item.GetData() != data)
            {
                item.SetData(data);
            }
        }
    }

    /// <summary>
    /// Maps a data index to the row currently showing it, or null when it is outside the window.
    /// </summary>
    protected ListItem<T> RowForIndex(int idx)
    {
        if (!virtualActive)
        {
            return (idx >= 0 && idx < listItems.Count) ? listItems[idx] : null;
        }
        // Window 12 to 24 maps idx 15 to slot 3; anything outside the window gives null.
        if (idx < windowStart || idx >= windowEnd)
        {
            return null;
        }
        return listItems[idx - windowStart];
    }

    /// <summary>
    /// Computes from row geometry the scroll that brings the row of idx to the viewport
    /// edge, then scrolls to it.
    /// </summary>
    private bool ScrollToVirtualIndex(int idx)
    {
        if (idx < 0 || idx >= virtualData.Count)
        {
            return false;
        }

        var scroll = virtualScrollRect;
        var content = scroll.content;
        var viewport = VirtualViewport;

        // The layout is rebuilt, the window refreshed, and the layout rebuilt again so the new
        // padding is in place before the viewport span is read.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        RefreshVirtualWindow(false);
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);

        int columns = VirtualColumns();
        // Row top from geometry: base padding 20, idx 9 and 4 columns give row 2, so 20 + 2 * 110
        // = 240, and the bottom is 240 + 110 - 10 = 340.
        float rowTop = virtualBasePadding.top + (idx / columns) * virtualRowHeight;
        float rowBottom = rowTop + virtualRowHeight - SpacingY();

        GetViewportSpanInList(out float spanTop, out float spanBottom);
        float delta = 0f;
        // In list units, delta is negative when the row sits above the viewport and positive when
        // it sits below.
        if (rowTop < spanTop)
        {
            delta = rowTop - spanTop;
        }
        else if (rowBottom > spanBottom)
        {
            delta = rowBottom - spanBottom;
        }

        if (Mathf.Approximately(delta, 0f))
        {
            return true;
        }

        float parentScale = content.parent != null ? content.parent.lossyScale.y : 1f;
        if (Mathf.Approximately(parentScale, 0f))
        {
            return false;
        }
        // Scales the list-space delta into the content's anchored units through the ratio of the
        // list's world scale to the content parent's.
        float worldDelta = ((RectTransform)ItemParent).lossyScale.y / parentScale * delta;
        var scrollableHeight = content.rect.height * content.lossyScale.y - viewport.rect.height * viewport.lossyScale.y;
        // Scrollable height is converted from world units into the parent's units and bounds the
        // anchored y, where 0 is the top.
        float maxX = Mathf.Max(0f, scrollableHeight / parentScale);

        scroll.StopMovement();
        content.anchoredPosition = new Vector2(
            content.anchoredPosition.x,
            Mathf.Clamp(content.anchoredPosition.y + worldDelta, 0f, maxX));
        // Refreshing after the move makes sure a row for idx is realised before the caller asks
        // for it.
        RefreshVirtualWindow(false);
        return true;
    }

    /// <summary>
    /// Spacing is removed from rowBottom so the target ends at the cell's lower edge, not at the
    /// gap below it.
    /// </summary>
    private float SpacingY()
    {
        var grid = virtualLayout as GridLayoutGroup;
        if (grid != null)
        {
            return grid.spacing.y;
        }
        var vertical = virtualLayout as VerticalLayoutGroup;
        return vertical != null ? vertical.spacing : 0f;
    }

    /// <summary>
    /// Every entry while windowing is on; its index is the data index used by RowForIndex and
    /// GetIdx.
    /// </summary>
    private readonly List<T> virtualData = new List<T>();
    /// <summary>
    /// Half-open range of data indices that currently have rows; -1 for both means no window.
    /// </summary>
    private int windowStart = -1;
    private int windowEnd = -1;
    /// <summary>
    /// Starts at -1 so the first refresh always sees a changed height.
    /// </summary>
    private float lastViewportHeight = -1f;
    /// <summary>
    /// Reused buffer for GetWorldCorners, so scroll callbacks do not allocate a new array.
    /// </summary>
    private readonly Vector3[] virtualCorners = new Vector3[4];
    #endregion


    public delegate void ClickEvent(T data);
    public delegate void ClickCountEvent(T data, int count);
}
