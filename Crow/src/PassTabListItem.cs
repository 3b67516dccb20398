/*
 * Shows one pass tab: every index label gets the tab's idx, the lock overlay depends on the global
 * contents-lock flag, and an alert flags rewards that can be claimed.
 */
using UnityEngine;
using UnityEngine.UI;

public class PassTabListItem : ListItem<PassTabList.Data>
{
    [SerializeField] private Text idxText1;
    [SerializeField] private Text idxText2;
    [SerializeField] private Text idxText3;
    [SerializeField] private GameObject lockObj;
    [SerializeField] private GameObject alertObj;

    public override void SetData(PassTabList.Data data)
    {
        base.SetData(data);
        idxText1.text = data.idx.ToString();
        idxText2.text = data.idx.ToString();
        if (idxText3 != null)
            idxText3.text = data.idx.ToString();

        lockObj.SetActive(Singleton<PopupManager>.Instance.isContentsLock && data.isLock);

        var passListData = Singleton<DataManager>.Instance.GetPassListData(data.passType, data.idx);
        // Lit if any complete entry has its free reward unclaimed, or has a bought track (either
        // purchase flag) whose matching reward is unclaimed; && binds before ||.
        alertObj.SetActive(passListData.Exists(x => x.complete &&
                                                    (!x.isRewardFree ||
                                                     x.isPurchase && !x.isRewardPurchase ||
                                                     x.isPurchase2 && !x.isRewardPurchase2)));
    }

    public void ClickLockObj()
    {
        Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Pass/Info/Unlock/Before_Pass"));
    }
}
