using UnityEngine;
using UnityEngine.UI;

/// <summary> CustomList가 생성하고 데이터를 넣어주는 리스트 항목의 기본 클래스 </summary>
public abstract class ListItem<T> : MonoBehaviour where T : class
{
    /// <summary> 포커스 되었을 때 켜지는 오브젝트 </summary>
    [SerializeField]
    protected GameObject focusObj;
    protected ScrollRect scroll;
    protected T data;
    protected CustomList<T>.ClickEvent clickEvent;
    protected CustomList<T>.ClickCountEvent clickCountEvent;

    private CustomList<T> ownerList;

    /// <summary> 현재 항목의 데이터를 가져옵니다 </summary>
    public T GetData()
    {
        return data;
    }

    /// <summary> 항목에 데이터를 넣습니다. 하위 클래스는 base.SetData 후 화면을 갱신합니다 </summary>
    public virtual void SetData(T data)
    {
        this.data = data;
    }

    /// <summary> 항목 버튼을 눌렀을 때 호출됩니다 </summary>
    public virtual void ClickItem()
    {
        // The list's handler receives this row's data, not the row itself.
        clickEvent?.Invoke(data);
    }

    /// <summary> 항목 버튼을 count번 눌렀을 때 호출됩니다 (연속 누르기) </summary>
    public virtual void ClickCountItem(int count)
    {
        clickCountEvent?.Invoke(data, count);
    }

    public virtual void SetEvent(CustomList<T>.ClickEvent clickEvent)
    {
        this.clickEvent = clickEvent;
    }

    public virtual void SetCountEvent(CustomList<T>.ClickCountEvent clickCountEvent)
    {
        this.clickCountEvent = clickCountEvent;
    }

    public void Active(bool active)
    {
        gameObject.SetActive(active);
    }

    /// <summary> 대상 항목이 자신일 때만 포커스 (null이면 해제) </summary>
    public virtual void Focus(ListItem<T> target)
    {
        Focus(target != null && target == this);
    }

    /// <summary> 대상 데이터가 자신의 데이터일 때만 포커스 </summary>
    public virtual void Focus(T data)
    {
        Focus(data != null && this.data == data);
    }

    public virtual void Focus(bool focus)
    {
        // Rows without a focus marker simply ignore focus.
        if (focusObj != null)
        {
            focusObj.SetActive(focus);
        }
    }

    /// <summary>
    /// The owning list's multiplier; ListMultiplierMode.Max (-1) means "as many as affordable".
    /// A row outside any list counts 1.
    /// </summary>
    protected int ListMultiplier
    {
        get
        {
            if (ownerList == null)
            {
                ownerList = GetComponentInParent<CustomList<T>>();
            }
            return ownerList != null ? ownerList.Multiplier : 1;
        }
    }
}
