using System.Collections.Generic;
using System;
using UnityEngine;
using System.Linq;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using Unity.Profiling;

/// <summary>
/// 콘텐츠 잠금 확인
/// </summary>
public class ContentLockManager : Singleton<ContentLockManager>
{
    private static readonly ProfilerMarker UpdateContentsMarker = new ProfilerMarker("UI.ContentLock.UpdateContents");

    [SerializeField] private ChartContentsLock[] contentsLockButtons;

    bool _isInitShopItem = false;

    /// <summary>
    /// 유저 데이터 변경 버전
    /// 설명 : 마지막 갱신 버전과 다를 때만 잠금 갱신을 진행함
    /// </summary>
    static int userDataRevision = 0;
    /// <summary>
    /// Starting at -1 makes the first UpdateContentsIfChanged run while userDataRevision is still
    /// 0.
    /// </summary>
    int refreshedRevision = -1;
    /// <summary>
    /// Nesting counter: each Begin needs a matching End. Extra End calls stop at 0.
    /// </summary>
    static int backgroundSaveDepth = 0;

    /// <summary>
    /// 해금 팝업 오픈 여부
    /// </summary>
    public bool isOpenUnlockPopup = false;

    /// <summary>
    /// 해금 대기 콘텐츠 리스트
    /// </summary>
    List<ChartContentsLock> waitUnlockContents = new List<ChartContentsLock>();

    /// <summary>
    /// 잠금 Shop 팝업 리스트
    /// </summary>
    List<Chart.ShopInfo> lockShopInfos = new List<Chart.ShopInfo>();
    private MainPopupEquipment newlyOpenedBag;

    /// <summary>
    /// 유저 데이터가 변경되었음을 알려 다음 잠금 갱신이 실행되도록 revision을 올림
    /// </summary>
    public static void NotifyUserDataChanged(string tableName = null)
    {
        // 백그라운드 저장 중의 전투 기록 테이블 변경은 잠금 갱신 대상으로 보지 않는다.
        if (backgroundSaveDepth > 0 && IsBattleBookkeepingTable(tableName))
            return;

        // A null or any other table name always bumps the revision. The counter is static, but
        // refreshedRevision belongs to each instance.
        userDataRevision++;
    }

    private static bool IsBattleBookkeepingTable(string tableName)
    {
        return tableName == "MissionData" ||
            tableName == "PlayerData" ||
            tableName == "PeriodicData" ||
            tableName == "CoinData";
    }

    public static void BeginBackgroundSaves()
    {
        backgroundSaveDepth++;
    }

    public static void EndBackgroundSaves()
    {
        if (backgroundSaveDepth > 0)
            backgroundSaveDepth--;
    }

    public void UpdateContentsIfChanged()
    {
        if (refreshedRevision == userDataRevision)
            return;

        UpdateContents();
    }

    public void RefreshLockVisuals()
    {
        for (int i = 0; i < contentsLockButtons.Length; i++)
        {
            if (contentsLockButtons[i] != null)
                contentsLockButtons[i].CheckLock();
        }

        if (!Singleton<UIManager>.HasInstance)
            return;

        Singleton<UIManager>.Instance.CheckTopMenu();
        Singleton<UIManager>.Instance.CheckEvent();
        Singleton<UIManager>.Instance.UpdateTimeEventObj();
    }

    /// <summary>
    /// 잠금 갱신
    /// </summary>
    public void UpdateContents()
    {
        using var _ = UpdateContentsMarker.Auto();

        // Recorded before refreshing, so a change notified during the refresh triggers another
        // refresh on the next UpdateContentsIfChanged.
        refreshedRevision = userDataRevision;

        //초기화 한번만 진행
        InitializeShopItem();

        // 잠금 버튼 상태 체크
        for (int i = 0; i < contentsLockButtons.Length; i++)
        {
            ChartContentsLock btn = contentsLockButtons[i];
            if (btn == null)
                continue;

            btn.CheckLock();
        }

        //특정 컨텐츠가 해금되었을 때 해주어야 할 처리들
        if (Singleton<UIManager>.HasInstance)
        {
            Singleton<UIManager>.Instance.UpdateAutoStageMove();

            Singleton<UIManager>.Instance.RefreshPopup();
            Singleton<PopupManager>.Instance.UpdateAllPopup();
            Singleton<UIManager>.Instance.CheckTopMenu();
            Singleton<UIManager>.Instance.CheckEvent();
            Singleton<UIManager>.Instance.UpdateSkillSet();
            Singleton<UIManager>.Instance.UpdateBuffList();
        }

        //컨텐츠 잠금조건을 달성하였을 때 진행해야하는 처리
        if (lockShopInfos != null && lockShopInfos.Count > 0)
        {
            //잠금해제 시도
            if (lockShopInfos.Exists(x => x.IsUnlock()))
            {
                // Copied to an array because the loop removes entries from lockShopInfos.
                Chart.ShopInfo[] unlockInfos = lockShopInfos.Where(x => x.IsUnlock()).ToArray();

                bool isOpenTime = false;

                // Each handled product is removed by ID, so its popup opens once, and rows sharing
                // that ID are dropped with it.
                foreach (var unlockInfo in unlockInfos)
                {
                    //자동 스테이지 이동 상품 체크
                    if (unlockInfo.ShopTable_ID == 1110 ||
                        unlockInfo.ShopTable_ID == 1111)
                    {
                        if (Singleton<DataManager>.Instance.IsFirstAutoStageMoveReward())
                            Singleton<PopupManager>.Instance.Open<PopupAutoStageMove>(null); //자동 스테이지 이동 팝업 오픈
                    }
                    else if (unlockInfo.Event_Time > 0)
                    {
                        //유저 추가 오픈 기록
                        bool isSuccess = Singleton<DataManager>.Instance.AddOpenItem(unlockInfo);
                        // Only a successful AddOpenItem sets the flag. The time event object is
                        // then refreshed once after the loop.
                        if (!isOpenTime && isSuccess) isOpenTime = true;

                        //할인 팝업 오픈
                        Singleton<PopupManager>.Instance.Open<PopupShopSale>(x => x.SetData(unlockInfo));
                    }
                    else
                        Singleton<PopupManager>.Instance.Open<PopupPackageOpen>(x => x.SetData(unlockInfo));//패키지 상품 오픈

                    //팝업 오픈됐으면 리스트에서 제거
                    lockShopInfos.RemoveAll(x => x.ShopTable_ID == unlockInfo.ShopTable_ID);
                }

                if (isOpenTime)
                {
                    if (Singleton<UIManager>.HasInstance)
                        Singleton<UIManager>.Instance.UpdateTimeEventObj();
                }
            }
        }
    }

    public void AddUnlockContents(ChartContentsLock unlockContents)
    {
        // Duplicates are ignored, so content queued twice shows one popup.
        if (!waitUnlockContents.Contains(unlockContents)) waitUnlockContents.Add(unlockContents);

        CheckUnlockContents();
    }

    public void ResumeUnlocksAfterBagCloses(MainPopupEquipment bag)
    {
        // Only one coroutine watches a given bag. A different bag takes over, and the earlier
        // coroutine ends without resuming the queue.
        if (bag == null || newlyOpenedBag == bag)
            return;

        newlyOpenedBag = bag;
        StartCoroutine(WaitForBagToClose(bag));
    }

    private IEnumerator WaitForBagToClose(MainPopupEquipment bag)
    {
        // A destroyed bag compares equal to null in Unity, which also ends the wait.
        while (bag != null && bag.isActiveAndEnabled)
            yield return null;

        if (newlyOpenedBag != bag)
            yield break;

        newlyOpenedBag = null;
        CheckUnlockContents();
    }

    public void CheckUnlockContents()
    {
        //팝업 오픈 중일 경우 return
        if (Singleton<PopupManager>.Instance.isOpen)
            return;

        // 장비 가방이 열려 있는 동안에는
        // 사용자가 닫을 때까지 해금 안내를 보류한다.
        if (isOpenUnlockPopup ||
            (newlyOpenedBag != null && newlyOpenedBag.isActiveAndEnabled))
            return;

        if (waitUnlockContents.Count > 0)
        {
            // Popups open one at a time in queue order, and the queue stays put while
            // isOpenUnlockPopup is true.
            ChartContentsLock unlock = waitUnlockContents[0];
            waitUnlockContents.RemoveAt(0);

            isOpenUnlockPopup = true;
            Singleton<PopupManager>.Instance.Open<PopupContentsUnlock>(x => x.SetData(unlock), false);
        }
    }

    private void InitializeShopItem()
    {
        //최초 한번만 진행
        if (_isInitShopItem)
            return;
        // The flag is set before the review-mode check, so in review mode the list stays empty for
        // the rest of the run.
        _isInitShopItem = true;

        // 검수 모드 기간에는 상점 해금 팝업을 띄우지 않는다.
        if (AppReviewMode.IsEnabled)
            return;

        //팝업 대상 상품 추가
        Chart.ShopInfo[] shopInfos = Singleton<DataManager>.Instance.GetShopDatas();
        // A product qualifies while locked, or when already unlocked with Event_Time > 0 but no
        // recorded open time, so such a timed offer still gets its popup once.
        lockShopInfos = shopInfos
            .Where(x => 
                x.Recommend_Popup &&
                (!x.IsUnlock() ||
                (x.IsUnlock() &&
                x.Event_Time > 0 &&
                !Singleton<DataManager>.Instance.GetTable<User.ShopData>(nameof(User.ShopData)).openedTime.ContainsKey(x.ShopTable_ID)))
            )
            .ToList();
    }
}
