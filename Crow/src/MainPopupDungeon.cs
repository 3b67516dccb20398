/*
 * Lists dungeons by category tab and routes a chosen dungeon to the right popup. Init runs once,
 * guarded by initDefault. It wires the tab and list callbacks and clicks a default tab taken from
 * the ContentsLock chart; each tab click runs Refresh. Refresh rebuilds the list from the active
 * dungeons of currentCategory and updates the three tab alerts. Open plays the base slide-in, then
 * runs Init and Refresh, and sets scrolling by guide step. The int overload of ClickDungeon lets
 * other code jump straight to a dungeon by its Reference_Data value.
 */
using System.Collections.Generic;
using System.Linq;
using static Chart;
using UnityEngine;
using UnityEngine.UI;

public class MainPopupDungeon : MainPopup
{
    [SerializeField]
    private TabButtonParent tabs;

    [SerializeField]
    private DungeonList dungeonList;

    // 던전 스크롤
    [SerializeField]
    private ScrollRect dungeonScroll;

    /// <summary>
    /// Set by the tab callback, or by Init's default choice; Refresh lists only this category.
    /// </summary>
    private DungeonCategory currentCategory;

    [SerializeField]
    private GameObject normalAlert;

    [SerializeField]
    private GameObject bossAlert;

    [SerializeField]
    private GameObject specialAlert;

    /// <summary>
    /// Set on the first Init so callbacks are not registered twice.
    /// </summary>
    private bool initDefault;

    private void Start()
    {
    }

    public void ClickDungeon(DungeonList.Data data)
    {
        // The unlock check is applied only while PopupManager.isContentsLock is set; the message
        // fills Unlock_Desc with Unlock_Level.
        if (Singleton<PopupManager>.Instance.isContentsLock)
        {
            if (!Singleton<DataManager>.Instance.IsDungeonLevelUnlocked(data.info))
            {
                Singleton<PopupManager>.Instance.SimpleMessage(string.Format(TextManager.Get(data.info.Unlock_Desc), data.info.Unlock_Level));
                return;
            }
        }

        if(data.info.Reference_Data == BattleManager.Type.IdleRankStage)
        {
            // The ranking stage cannot be entered during the ranking reset window, judged from
            // ACManager's UTC time; otherwise its own popup opens without data.
            if (ExtensionMethods.IsRankingResetTime(Singleton<ACManager>.Instance.dateTimeUtc))
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Dungeon/IdleRankStage/Reset/Enter_Impossible"));

                return;
        
            }
           

            Singleton<PopupManager>.Instance.Open<PopupDungeonDetailIdleRank>();
        }
        else
        {
            Singleton<PopupManager>.Instance.Open<PopupDungeonDetail>((PopupDungeonDetail popup) =>
            {
                popup.SetData(data);
            });
        }


    }

    public void ClickDungeon(int id)
    {
        // Init must run first so the tabs have their click handler before tabs.Click below.
        this.Init();

        // Finds the chart row whose Reference_Data, as an int, equals id; an unknown id does
        // nothing. SingleOrDefault throws if two rows match.
        DungeonInfo find = Singleton<DataManager>.Instance.GetChart<DungeonTable>("Dungeon").rows.SingleOrDefault((DungeonInfo x) => (int)x.Reference_Data == id);
        if (find != null)
        {
            DungeonList.Data data = Singleton<DataManager>.Instance.GetDungeonDatas(find.Category).SingleOrDefault((DungeonList.Data x) => (int)x.info.Reference_Data == id);

            // Switching the tab refreshes the list through the tab callback before the dungeon is
            // opened.
            tabs.Click((int)find.Category);
            ClickDungeon(data);
        }
    }

    private void Init()
    {
        if( initDefault)
        {
            return;
        }

        initDefault = true;

        tabs.SetClickEvent(delegate (int x)
        {
            // Any tab click updates the category and list, and advances the guide while it is
            // unfinished.
            currentCategory = (DungeonCategory)x;
            Refresh();

            if( !Singleton<DataManager>.Instance.IsCompleteGuideMission())
            {
                Singleton<UIManager>.Instance.UpdateGuideMission();
            }
        });

        dungeonList.SetEvent(ClickDungeon);

        // The default tab comes from the single Dungeon row in ContentsLock marked Default, mapped
        // to a category. Other sub-categories keep currentCategory unchanged.
        switch (Singleton<DataManager>.Instance.GetChart<ContentsLockTable>("ContentsLock").rows.Where((ContentsLockInfo x) => x.Category == ContentsCategory.Dungeon)?.SingleOrDefault((ContentsLockInfo x) => x.Default).Sub_Category)
        {
            case ContentsSubCategory.Advancement:
                currentCategory = DungeonCategory.Normal;
                break;
            case ContentsSubCategory.Boss:
                currentCategory = DungeonCategory.Boss;
                break;
            case ContentsSubCategory.Special:
                currentCategory = DungeonCategory.Special;
                break;
        }

        tabs.Click((int)currentCategory);
    }

    public override void Open()
    {
        base.Open();

        Init();

        // Init returns early after the first open, so this Refresh is what updates the list on
        // later opens.
        Refresh();

        if (!Singleton<DataManager>.Instance.IsCompleteGuideMission())
        {
            // The guide step sets scrolling: step 21 scrolls to the top with scrolling on, step 24
            // turns scrolling off, and any other step, or a finished guide, leaves scrolling on.
            switch(Singleton<DataManager>.Instance.GetGuideIdx())
            {
                case 21:
                    dungeonScroll.verticalNormalizedPosition = 1f;
                    dungeonScroll.vertical = true;
                    break;
                case 24:
                    dungeonScroll.vertical = false;
                    break;
                default:
                    dungeonScroll.vertical = true;
                    break;
            }
        }
        else
        {
            dungeonScroll.vertical = true;
        }
    }


    public override void Refresh()
    {
        base.Refresh();

        List<DungeonList.Data> list = Singleton<DataManager>.Instance.GetDungeonDatas(currentCategory);

        List<DungeonList.Data> visibleList = new List<DungeonList.Data>();
        for (int i = 0; i < list.Count; i++)
        {
            // Each dungeon's Reference_Data name is parsed as a ContentsSubCategory, so only
            // dungeons whose names exist in that enum and are active get listed.
            ContentsSubCategory category = Util.EnumParse<ContentsSubCategory>(list[i].info.Reference_Data.ToString());
            if (Singleton<DataManager>.Instance.IsActiveContents(ContentsCategory.Dungeon, category))
            {
                visibleList.Add(list[i]);
            }
        }

        dungeonList.UpdateList(visibleList);

        normalAlert.SetActive(Singleton<AlertManager>.Instance.IsDungeonNormalAlert());
        bossAlert.SetActive(Singleton<AlertManager>.Instance.IsDungeonBossAlert());
        // The special tab alert also lights up for pending ranking rewards.
        specialAlert.SetActive(Singleton<AlertManager>.Instance.IsDungeonSpecialAlert() || Singleton<AlertManager>.Instance.IsRankingRewardAlert());
    }

    public void ScrollLock(bool scrollLock)
    {
        // Passing true turns off vertical scrolling; false turns it back on.
        dungeonScroll.vertical = !scrollLock;
    }

}
