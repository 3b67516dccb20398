/*
 * Shows the hot-time list and a label that depends on whether hot time is active, then updates the
 * remaining time once per second in a coroutine while the popup's object is active.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class PopupHottime : Popup
{
    [SerializeField] private HottimeList list;
    [SerializeField] private Text remainTimeDescText;
    [SerializeField] private Text remainTimeText;

    private Coroutine checkCoroutine;

    public override void Open()
    {
        base.Open();
        UpdatePopup();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        list.UpdateList(Singleton<DataManager>.Instance.GetHottimeList());
        remainTimeDescText.text = TextManager.Get(Singleton<DataManager>.Instance.IsHottime() ? "HotTime/Reward_Buff/End/Ramain_Time" : "HotTime/Reward_Buff/Start/Ramain_Time");
        remainTimeText.text = Util.GetTimeHourString(Singleton<UIManager>.Instance.GetRemainHottime());

        // Stopping the previous coroutine means repeated UpdatePopup calls leave only one ticker
        // running.
        if (checkCoroutine != null)
            StopCoroutine(checkCoroutine);

        checkCoroutine = StartCoroutine(CheckRemainTime());
    }

    private IEnumerator CheckRemainTime()
    {
        // Only the remaining-time text is updated here; the description chosen in UpdatePopup is
        // not re-evaluated.
        while (gameObject.activeSelf)
        {
            yield return Singleton<ACManager>.Instance.wait1Sec;

            remainTimeText.text = Util.GetTimeHourString(Singleton<UIManager>.Instance.GetRemainHottime());
        }
    }
}
