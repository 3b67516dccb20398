/*
 * Shows the pass popup. A row of tabs picks a pass type. For types whose info row is Reward2, a
 * second tab list picks a numbered category within that type. Pass info rows are grouped by type
 * once. Each UpdatePopup call then rebuilds the description, a live progress label, the reward
 * list, the purchase buttons, the receive-all button state and the per-type alert badges. Open
 * wires the tab handlers and picks a starting tab only on its first call; both handlers and
 * ClickReceiveAll lead back into UpdatePopup. The progress label subscription is replaced on each
 * refresh and disposed when the popup is disabled.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UniRx;
using System;
using System.Globalization;
using static Chart;

public class PopupPass : Popup
{
    [SerializeField] private Text titleText;
    [SerializeField] private Text descText;

    [SerializeField] private GameObject accessAlert;
    [SerializeField] private GameObject accessAdvertiseAlert;
    [SerializeField] private GameObject monsterAlert;
    [SerializeField] private GameObject monsterAdvertiseAlert;
    [SerializeField] private GameObject levelAlert;
    [SerializeField] private GameObject stageAlert;
    [SerializeField] private GameObject stageMissionAlert;

    [SerializeField] private ButtonUtil receiveAllButton;
    [SerializeField] private TabButtonParent tabs;

    [Header("No Advertise")]
    [SerializeField] private GameObject noAdvertiseObj;
    [SerializeField] private PassTabList tabList;
    [SerializeField] private PassList noAdvertisePassList;
    [SerializeField] private GameObject noAdPurchaseButton;
    [SerializeField] private GameObject noAdPurchaseButton2;

    [Header("Advertise")]
    [SerializeField] private GameObject advertiseObj;

    [SerializeField] private Text progressText;
    [SerializeField] private Text progressTextTime;
    [SerializeField] private PassList advertisePassList;
    [SerializeField] private GameObject noPurchaseObj;

    /// <summary>
    /// Pass info rows grouped by Pass_Type in table order. UpdatePopup reads entry
    /// currentCategoryTab - 1, so a row's list position stands for its category tab, while the
    /// purchase handlers match on the Category field instead.
    /// </summary>
    private Dictionary<PassType, List<PassInfoInfo>> passInfoDic = new Dictionary<PassType, List<PassInfoInfo>>();

    private PassInfoInfo[] passInfos;

    private PassType currentPassType;
    [SerializeField] private Text adTabText1;

    /// <summary>
    /// Guards InitData so rows are grouped only once; a second run would append every row again and
    /// double each list.
    /// </summary>
    private bool isInitData;
    /// <summary>
    /// One-based category tab within the current pass type. 0 is the value the non-Reward2 layout
    /// uses, since it has no categories.
    /// </summary>
    private int currentCategoryTab;
    /// <summary>
    /// Set on the first Open, so tab handlers are registered once and the default tab is chosen
    /// only then.
    /// </summary>
    private bool initDefault;

    /// <summary>
    /// Subscription that keeps a progress label in step with a live counter; it is replaced on
    /// every refresh.
    /// </summary>
    private IDisposable progressObserver;

    /// <summary>
    /// Builds passInfoDic from the pass info table, loading the table if passInfos is not set, and
    /// resets the current type to Access. Both Open and UpdatePopup call it, so whichever runs
    /// first does the work.
    /// </summary>
    private void InitData() {
        if(isInitData) {
            return;
        }
        isInitData = true;
             
        if(passInfos == null)
            passInfos = Singleton<DataManager>.Instance.GetPassInfoTable().rows;

        for(int i = 0; i < passInfos.Length; ++i) {
            if(passInfoDic.ContainsKey(passInfos[i].Pass_Type)) {
                passInfoDic[passInfos[i].Pass_Type].Add(passInfos[i]);
            } else {
                passInfoDic.Add(passInfos[i].Pass_Type, new List<PassInfoInfo>() { passInfos[i]});
            }            
        }
        currentPassType = PassType.Access;
    }

    void Start() {
        
    }

    public override void Open() {
        if (!initDefault) {
            initDefault = true;

            InitData();

            // The pass-type tabs report an int that is cast straight to PassType, so tab indices
            // must line up with the enum values.
            tabs.SetClickEvent( (x) => {
                currentPassType = (PassType)x;
                UpdatePopup();               
            }
            );

            // In the Reward2 layout, category tabs pass their one-based idx, which becomes
            // currentCategoryTab.
            tabList.SetEvent((x) => {
                UnityEngine.Debug.Log("ClickTab   " + x.idx.ToString());
                currentCategoryTab = x.idx;                
                UpdatePopup();                
            }
            );

            // Picks the ContentsLock row in the Pass category that is flagged Default;
            // SingleOrDefault throws if more than one row matches.
            var contentsLock = Singleton<DataManager>.Instance.GetChart<ContentsLockTable>("ContentsLock").rows.Where(x=>x.Category == ContentsCategory.Pass).SingleOrDefault(x => x.Default);

            // Maps the default sub category to a number from 1 to 5. A sub category outside these
            // cases leaves currentCategoryTab unchanged.
            switch ((ContentsSubCategory)contentsLock.Sub_Category) {
                case ContentsSubCategory.Access:
                    currentCategoryTab = 1;
                    break;
                case ContentsSubCategory.Monster:
                    currentCategoryTab = 2;
                    break;
                case ContentsSubCategory.Level:
                    currentCategoryTab = 3;
                    break;
                case ContentsSubCategory.Stage:
                    currentCategoryTab = 4;
                    break;
                case ContentsSubCategory.StageMission:
                    currentCategoryTab = 5;
                    break;
            }

            // The same number is fed to the pass-type tabs, so through the handler above it also
            // sets currentPassType (for example Level gives 3, cast to PassType) and refreshes the
            // popup.
            tabs.Click(currentCategoryTab);
        }

        base.Open();

        // Refreshes on every Open, not only the first, so progress and purchase state reflect
        // changes made while the popup was closed.
        UpdatePopup();
    }

    public override void UpdatePopup() {
        base.UpdatePopup();

        InitData();
        
        // Clamps the category: 0, or a value past the number of rows for this type, falls back to
        // 1. For example, tab 4 on a type with 2 rows becomes 1.
        if (currentCategoryTab == 0 || passInfoDic[currentPassType].Count < currentCategoryTab)
            currentCategoryTab = 1;
        
        PassInfoInfo passInfo = passInfoDic[currentPassType][currentCategoryTab - 1];

        // Drops the previous counter subscription first so an old pass type's stream cannot keep
        // writing into the labels. Level, Stage and StageMission create no new subscription.
        if (progressObserver != null) {
            progressObserver.Dispose();
        }

        double passMissionCount = Singleton<DataManager>.Instance.GetPassMissionCount(passInfo.Mission_Type, 4);
        
        switch(currentPassType) {
            case PassType.Access: {
                
                descText.text = TextManager.Get("Pass/Desc/AccessPass");

                progressTextTime.gameObject.SetActive(true);
                progressText.gameObject.SetActive(false);

                // Shows the stored count divided by 60 right away; the subscription below repeats
                // this for each distinct new playTime value.
                progressTextTime.text = string.Format(TextManager.Get("Pass/Info/Access/Time_Count"), (passMissionCount / 60d));
                progressObserver = Singleton<DataManager>.Instance.playTime.DistinctUntilChanged().Subscribe(x => {
                    progressTextTime.text = string.Format(TextManager.Get("Pass/Info/Access/Time_Count"), x / 60);
                });

                adTabText1.text = TextManager.Get("Pass/Target/Access_Time");
            }
            break;

            case PassType.Monster: {
                
                descText.text = TextManager.Get("Pass/Desc/MonsterPass");

                progressTextTime.gameObject.SetActive(false);
                progressText.gameObject.SetActive(true);

                progressText.text = string.Format(TextManager.Get("Pass/Info/Monster/Kill_Count"), passMissionCount);
                progressObserver = Singleton<DataManager>.Instance.monsterKill.DistinctUntilChanged().Subscribe(x => {
                    progressText.text = string.Format(TextManager.Get("Pass/Info/Monster/Kill_Count"), x);
                });

                adTabText1.text = TextManager.Get("Pass/Target/Enemy_Kill_Count");
            }
            break;

            case PassType.Level: {
                
                descText.text = TextManager.Get("Pass/Desc/LevelPass");

                progressTextTime.gameObject.SetActive(false);
                progressText.gameObject.SetActive(true);

                progressText.text = string.Format(TextManager.Get("Pass/Info/Level/Achievement"), Singleton<DataManager>.Instance.GetPlayerLevel());
            }
            break;

            case PassType.Stage: {
                
                descText.text = TextManager.Get("Pass/Desc/StagePass");

                progressTextTime.gameObject.SetActive(false);
                progressText.gameObject.SetActive(true);

                // Progress for the stage pass is the current normal-battle stage, shown as its
                // chapter and index.
                StageInfo stageInfo = Singleton<DataManager>.Instance.GetStageData(BattleManager.Type.Normal, Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.Normal));
                progressText.text = string.Format(TextManager.Get("Pass/Info/Stage/Max_Stage_Number"), stageInfo.Chapter_Info, stageInfo.Idx);
            }
            break;

            case PassType.StageMission: {
                
                descText.text = TextManager.Get("Pass/Desc/StageMissionPass");

                progressTextTime.gameObject.SetActive(false);
                progressText.gameObject.SetActive(true);

                progressText.text = string.Format(TextManager.Get("Pass/Info/StageMission/Clear_Count"), passMissionCount);                
            }
            break;
        }

        
        // Reward2 uses the category tab layout; every other popup type uses the single advertise
        // list with no category.
        if(passInfo.Popup_Type == PassPopupType.Reward2) {
            //Reward2
            if(currentCategoryTab == 0) {
                currentCategoryTab = 1;
            }

            noAdvertiseObj.SetActive(true);
            advertiseObj.SetActive(false);

            var passList = Singleton<DataManager>.Instance.GetPassListData(passInfo.Pass_Type);
            
            // Groups this type's pass entries by their category number, giving one group per
            // category tab.
            Dictionary<int, List<PassList.Data>> passGroup = new Dictionary<int, List<PassList.Data>>();

            for(int i = 0; i < passList.Count; ++i) {
                if(passGroup.ContainsKey(passList[i].category)) {
                    passGroup[passList[i].category].Add(passList[i]);
                } else {
                    passGroup.Add(passList[i].category, new List<PassList.Data>() { passList[i]});
                }
            }

            var passTabList = new List<PassTabList.Data>();

            foreach(var item in passGroup) {
                var tabItem = new PassTabList.Data();
                tabItem.passType = item.Value.First().type;
                tabItem.idx = item.Key;

                // A tab is locked when the previous category exists and its last entry is not
                // complete. The first category is never locked, and in review mode no tab is.
                if(AppReviewMode.IsEnabled) {
                    tabItem.isLock = false;
                }
                else if(passGroup.ContainsKey(item.Key - 1)) {
                    tabItem.isLock = !passGroup[item.Key - 1].Last().complete;                    
                } else {
                    tabItem.isLock = false;
                }

                // Each locked tab at or before the selection moves the selection to just before
                // that tab. For example, a selection of 3 with tab 2 locked becomes 1.
                if(tabItem.isLock) {
                    if(item.Key <= currentCategoryTab) {                        
                        currentCategoryTab = item.Key - 1;
                    }
                }

                passTabList.Add(tabItem);
            }
            tabList.gameObject.SetActive(true);
            tabList.UpdateList(passTabList);
            // Focus takes a zero-based index, hence the minus one.
            tabList.Focus(currentCategoryTab - 1);

            if(passGroup.ContainsKey(currentCategoryTab))
                noAdvertisePassList.UpdateList(passGroup[currentCategoryTab]);

            // Each category has two separate purchases, and each one controls its own purchase
            // button.
            bool isPurchased = Singleton<DataManager>.Instance.IsPurchasedPass(passInfo.Pass_Type, currentCategoryTab);

            noAdPurchaseButton.SetActive(!isPurchased);

            bool isPurchased2 = Singleton<DataManager>.Instance.IsPurchasedPass2(passInfo.Pass_Type, currentCategoryTab);

            noAdPurchaseButton2.SetActive(!isPurchased2);

            // Receive-all is enabled if any complete entry still has something to claim. That
            // means isRewardFree is clear, or the first purchase is made and isRewardPurchase is
            // clear, or the second purchase is made and isRewardPurchase2 is clear.
            if(passGroup[currentCategoryTab].Exists(x => {
                if(x.complete){
                    if(x.isRewardFree) {
                        if(!isPurchased || x.isRewardPurchase) {
                            return isPurchased2 && !x.isRewardPurchase2;
                        }                      
                    }
                    return true;
                }     
                return false;
            })) {
                receiveAllButton.Enable();
            } else {
                receiveAllButton.Disable();
            }

            // Re-reads the info row because currentCategoryTab may have changed above, so the
            // title matches the selected category.
            passInfo = passInfoDic[currentPassType][currentCategoryTab - 1];
        } else {
            tabList.gameObject.SetActive(false);

            noAdvertiseObj.SetActive(false);
            advertiseObj.SetActive(true);

            var passList = Singleton<DataManager>.Instance.GetPassListData(passInfo.Pass_Type);

            advertisePassList.UpdateList(passList);

            // Non-Reward2 passes have no category, so the purchase check uses 0.
            currentCategoryTab = 0;

            bool isPurchased = Singleton<DataManager>.Instance.IsPurchasedPass(passInfo.Pass_Type, currentCategoryTab);

            noPurchaseObj.SetActive(!isPurchased);

            // The two Exists tests are joined by OR. The first runs only when advertisements are
            // removed and adds the case of isRewardFree set with isRewardAds clear. Otherwise both
            // accept an entry with isRewardFree clear, or a purchase made with isRewardPurchase
            // clear.
            if((Singleton<DataManager>.Instance.IsRemoveAdvertise() && passList.Exists(x => {
                if(x.complete){
                    if(x.isRewardFree) {
                        if(!x.isRewardAds) {
                            return true;
                        }
                        return isPurchased && !x.isRewardPurchase;
                    } else {
                        return true;
                    }
                }
                return false;
            })) || passList.Exists(x => {
                if(x.complete){
                    if(x.isRewardFree) {
                        return isPurchased && !x.isRewardPurchase;
                    } else {
                        return true;
                    }
                }
                return false;
            })) {
                receiveAllButton.Enable();
            } else {
                receiveAllButton.Disable();
            }
        }

        titleText.text = TextManager.Get(passInfo.Name);

        // Badges on every pass-type tab are refreshed, not only the current one.
        accessAlert.SetActive(Singleton<AlertManager>.Instance.IsPassAccessAlert());
        accessAdvertiseAlert.SetActive(Singleton<AlertManager>.Instance.IsPassAccessAdvertiseAlert());
        monsterAlert.SetActive(Singleton<AlertManager>.Instance.IsPassMonsterAlert());
        monsterAdvertiseAlert.SetActive(Singleton<AlertManager>.Instance.IsPassMonsterAdvertiseAlert());
        levelAlert.SetActive(Singleton<AlertManager>.Instance.IsPassLevelAlert());
        stageAlert.SetActive(Singleton<AlertManager>.Instance.IsPassStageAlert());
        stageMissionAlert.SetActive(Singleton<AlertManager>.Instance.IsPassStageMissionAlert());
    }
    
    /// <summary>
    /// Buys the first shop item linked to the current pass category. If that item has a linked
    /// store code, a prior purchase whose storeId parses to that code is required; without it a
    /// message is shown and nothing opens.
    /// </summary>
    public void ClickPurchase() {
        ShopTable table = Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop");
        PassInfoInfo passInfo = passInfoDic[currentPassType].SingleOrDefault(x => x.Category == currentCategoryTab);

        if (passInfo.ShopTable_Id.Length != 0) {
            ShopInfo shopInfo = table.rows.SingleOrDefault(x => x.ShopTable_ID == passInfo.ShopTable_Id[0]);

            if(shopInfo.Product_Link_StorePurchaseCode > 0) {
                if(!Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData").purchasedDatas.Exists(x => int.Parse(x.storeId, CultureInfo.InvariantCulture) == shopInfo.Product_Link_StorePurchaseCode)){
                    Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Pass/Info/Purchase/before_Pass"));
                    return;
                }
            }

            Singleton<PopupManager>.Instance.Open<PopupShopCheck>(x => {
                x.SetData(shopInfo);
            });
        }
    }

    /// <summary>
    /// Same flow as ClickPurchase, but for the second linked shop item; it does nothing when the
    /// info row lists fewer than two ids.
    /// </summary>
    public void ClickPurchase2() {
        ShopTable table = Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop");
        PassInfoInfo passInfo = passInfoDic[currentPassType].SingleOrDefault(x => x.Category == currentCategoryTab);

        if (passInfo.ShopTable_Id.Length > 1) {
            ShopInfo shopInfo = table.rows.SingleOrDefault(x => x.ShopTable_ID == passInfo.ShopTable_Id[1]);

            if(shopInfo.Product_Link_StorePurchaseCode > 0) {
                if(!Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData").purchasedDatas.Exists(x => int.Parse(x.storeId, CultureInfo.InvariantCulture) == shopInfo.Product_Link_StorePurchaseCode)){
                    Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Pass/Info/Purchase/before_Pass"));
                    return;
                }
            }

            Singleton<PopupManager>.Instance.Open<PopupShopCheck>(x => {
                x.SetData(shopInfo);
            });
        }
    }

    /// <summary>
    /// Claims the rewards for the current type and category, refreshes this popup and the pass
    /// alerts, then commits through BackendManager.TransactionTable.
    /// </summary>
    public void ClickReceiveAll() {
        Singleton<DataManager>.Instance.ReceiveAllPass(currentPassType, currentCategoryTab);
        UpdatePopup();

        Singleton<UIManager>.Instance.UpdateAlertPass();
        Singleton<BackendManager>.Instance.TransactionTable();
    }

    /// <summary>
    /// Stops live progress updates while the popup is hidden; the next UpdatePopup call creates a
    /// new subscription.
    /// </summary>
    private void OnDisable() {
        if(progressObserver != null) {
            progressObserver.Dispose();
        }
    }
}
