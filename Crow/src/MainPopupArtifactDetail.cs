/*
 * Artifact popup with two tabs, each with fixed ArtifactItem slots, and a detail area for the
 * selected artifact with current and next stat, success rate, and level-up, max or sell buttons.
 * Init runs once, from the first UpdateDetail call: it wires the tab and item clicks and clicks
 * tab 1. Tab changes, item selections and level-up attempts all end in UpdateDetail, which reloads
 * artifact data from DataManager and redraws the slots, the detail area and both tab alerts. A
 * level-up spends the cost first and then rolls against the current rate, and selling opens
 * PopupArtifactSell with the selected data.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using DG.Tweening;

public class MainPopupArtifactDetail : MonoBehaviour
{
    [SerializeField] private TabButtonParent tab;
    /// <summary>
    /// UpdateDetail lists the artifacts whose (int)info.Category equals this value.
    /// </summary>
    private int currentTab; // 0 : none, 1 : Artifact_Win, 2 : Artifact_Lose

    [SerializeField] private GameObject winAlert;
    [SerializeField] private GameObject loseAlert;

    [SerializeField] private GameObject winObj;
    [SerializeField] private ArtifactItem[] winItems;

    [SerializeField] private GameObject loseObj;
    [SerializeField] private ArtifactItem[] loseItems;

    /// <summary>
    /// Keeps Init from re-registering handlers.
    /// </summary>
    private bool isInit;

    ArtifactItem.Data currentSelectData;

    [SerializeField] private GameObject currentSelectItemObj;
    [SerializeField] private GameObject noneSelectItemObj;

    [SerializeField] private ArtifactItem currentItem;
    [SerializeField] private StatAbilityListItem currentStatItem;
    [SerializeField] private StatAbilityListItem nextStatItem;

    [SerializeField] private ButtonUtil levelupButtonMain;
    [SerializeField] private ButtonUtil levelupButtonSub;
    [SerializeField] private Text levelupButtonSubText;
    [SerializeField] private GameObject maxButton;
    [SerializeField] private GameObject sellButton;
    [SerializeField] private Text sellButtonCountText;
    [SerializeField] private Text rateText;

    [Header("Levelup Effect")]
    [SerializeField] private RectTransform levelupBlingEffect;
    [SerializeField] private GameObject levelupParticleObj;

    [Header("Stat")]
    [SerializeField] private GameObject statObj;
    [SerializeField] private StatAbilityList statList;

    private void Init()
    {
        if (isInit)
            return;

        isInit = true;

        EffectInit();

        // Changing tabs clears the selection, so the detail area falls back to the none-selected
        // view.
        tab.SetClickEvent((x) =>
        {
            currentTab = x;
            currentSelectData = null;
            UpdateDetail();
        });

        for (int i = 0; i < winItems.Length; i++)
        {
            winItems[i].SetEvent(ClickArtifactItem);
        }

        for (int i = 0; i < loseItems.Length; i++)
        {
            loseItems[i].SetEvent(ClickArtifactItem);
        }

        tab.Click(1);
    }

    private void ClickArtifactItem(ArtifactItem.Data data)
    {
        currentSelectData = data;

        UpdateDetail();
    }

    /// <summary>
    /// statObj is hidden on every refresh. On the first call only Init runs and the slot and detail
    /// drawing is skipped, but both tab alerts are still updated below.
    /// </summary>
    public void UpdateDetail()
    {
        statObj.SetActive(false);

        if (isInit == false)
        {
            Init();
        }
        else
        {
            ArtifactItem.Data[] datas = Singleton<DataManager>.Instance.GetArtifactDatas().Where(x => (int)x.info.Category == currentTab).ToArray();

            winObj.SetActive(currentTab == 1);
            loseObj.SetActive(currentTab == 2);

            // Slots past the end of datas keep whatever data they last had, and Focus still runs
            // on them.
            if (currentTab == 1)
            {
                for (int i = 0; i < winItems.Length; i++)
                {
                    if (datas.Length > i)
                    {
                        winItems[i].SetData(datas[i]);
                    }

                    // 0 is passed when nothing is selected.
                    winItems[i].Focus(currentSelectData != null ? currentSelectData.id : 0);
                }
            }
            else
            {
                for (int i = 0; i < loseItems.Length; i++)
                {
                    if (datas.Length > i)
                    {
                        loseItems[i].SetData(datas[i]);
                    }

                    loseItems[i].Focus(currentSelectData != null ? currentSelectData.id : 0);
                }
            }

            // detail 갱신
            if (currentSelectData != null)
            {
                // This one price is reused for the affordability check and the Sub counter text.
                var costData = currentSelectData.GetUpgradePrice();
                currentSelectItemObj.SetActive(true);
                noneSelectItemObj.SetActive(false);

                currentItem.SetData(currentSelectData);

                currentStatItem.SetData(currentSelectData.GetCurrentStat());

                rateText.text = currentSelectData.GetCurrentRate().ToString() + "%";

                // Below max level the level-up controls show: the Main button with a cost display,
                // or the Sub button with an owned/needed counter. Either one is enabled only when
                // HasCost passes.
                if(currentSelectData.info.Max_Level_Count > currentSelectData.level)
                {
                    maxButton.SetActive(false);
                    sellButton.SetActive(false);

                    if (currentSelectData.info.Artifact_Type == Chart.ArtifactType.Main)
                    {
                        levelupButtonMain.gameObject.SetActive(true);
                        levelupButtonSub.gameObject.SetActive(false);

                        levelupButtonMain.SetCost(currentSelectData.GetUpgradePrice());

                        if (Singleton<DataManager>.Instance.HasCost(costData.costType, costData.amount))
                        {
                            levelupButtonMain.Enable();
                        }
                        else
                        {
                            levelupButtonMain.Disable();
                        }
                    }
                    else
                    {
                        levelupButtonMain.gameObject.SetActive(false);
                        levelupButtonSub.gameObject.SetActive(true);

                        if (Singleton<DataManager>.Instance.HasCost(costData.costType, costData.amount))
                        {
                            levelupButtonSub.Enable();
                        }
                        else
                        {
                            levelupButtonSub.Disable();
                        }

                        // Shown as owned / needed, for example "3 / 5".
                        levelupButtonSubText.text = Singleton<DataManager>.Instance.GetCurrentCost(costData.costType) + " / " + costData.amount;
                    }

                    rateText.gameObject.SetActive(true);

                    nextStatItem.gameObject.SetActive(true);
                    nextStatItem.SetData(currentSelectData.GetNextStat());
                }
                else
                {
                    // At max level, a Sub artifact with copies still held offers selling them,
                    // showing the count held; otherwise the max marker shows.
                    if (currentSelectData.info.Artifact_Type == Chart.ArtifactType.Sub && Singleton<DataManager>.Instance.GetCurrentCost(costData.costType) > 0)
                    {
                        maxButton.SetActive(false);
                        sellButton.SetActive(true);
                        sellButtonCountText.text = Singleton<DataManager>.Instance.GetCurrentCost(costData.costType).ToString();
                    }
                    else
                    {
                        maxButton.SetActive(true);
                        sellButton.SetActive(false);
                    }
                    levelupButtonMain.gameObject.SetActive(false);
                    levelupButtonSub.gameObject.SetActive(false);

                    rateText.gameObject.SetActive(false);
                    nextStatItem.gameObject.SetActive(false);
                }
            }
            else
            {
                currentSelectItemObj.SetActive(false);
                noneSelectItemObj.SetActive(true);
            }
        }

        // Both tab alerts are recomputed on every call, whichever tab is open, through each
        // artifact's IsAlert.
        winAlert.SetActive(Singleton<DataManager>.Instance.GetArtifactDatas().Where(x => x.info.Category == Chart.ArtifactCategory.Win).Any(x => x.IsAlert()));
        loseAlert.SetActive(Singleton<DataManager>.Instance.GetArtifactDatas().Where(x => x.info.Category == Chart.ArtifactCategory.Lose).Any(x => x.IsAlert()));
    }

    public void ClickSell()
    {
        Singleton<PopupManager>.Instance.Open<PopupArtifactSell>((x) =>
        {
            x.SetData(currentSelectData);
        });
    }

    /// <summary>
    /// A Main artifact can level only while every Sub in its category is above its current level.
    /// For example, a Main at 2 with Subs at 3, 4 and 2 has a minimum of 2, which is at most 2, so
    /// it is refused and the message shows level 3. Sub levels are read from the chart and the user
    /// table, not from the item Data.
    /// </summary>
    public void ClickLevelup()
    {
        if (currentSelectData == null)
            return;

        CostItem.Data costData;
        double beforeCount;

        if (currentSelectData.info.Artifact_Type == Chart.ArtifactType.Main)
        {
            int[] artifactTableIds = Singleton<DataManager>.Instance.GetChart<Chart.ArtifactTable>("Artifact").rows.Where(x => x.Category == currentSelectData.info.Category && x.Artifact_Type == Chart.ArtifactType.Sub).Select(x => x.ArtifactTable_Id).ToArray();
            User.ArtifactData artifactData = Singleton<DataManager>.Instance.GetTable<User.ArtifactData>("ArtifactData");

            int[] levels = new int[artifactTableIds.Length];
            for (int i = 0; i < artifactTableIds.Length; i++)
            {
                levels[i] = artifactData.GetLevel(artifactTableIds[i]);
            }

            if (levels.Min() <= currentSelectData.level)
            {
                Singleton<PopupManager>.Instance.SimpleMessage(string.Format(TextManager.Get("Popip/Notice/Artifact/Desc/Main_Upgrade/Impossible"), currentSelectData.level + 1));
                return;
            }
        }

        costData = currentSelectData.GetUpgradePrice();
        // The balance is read before spending so the log can report the amount held before.
        beforeCount = Singleton<DataManager>.Instance.GetCurrentCost(costData.costType);

        // If UseCost fails, nothing else happens. Once it succeeds, the cost is spent whether the
        // roll below succeeds or fails.
        if (Singleton<DataManager>.Instance.UseCost(costData.costType, costData.amount))
        {
            bool result = false;

            if (Rand.Percent(currentSelectData.GetCurrentRate()))
            {
                result = true;

                PlayEffect();

                // The level is raised both in the user ArtifactData table and through
                // DataManager.LevelupArtifact.
                Singleton<DataManager>.Instance.GetTable<User.ArtifactData>("ArtifactData").Levelup(currentSelectData.id);
                Singleton<DataManager>.Instance.LevelupArtifact(currentSelectData.id);

                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Growth/Treasure/Level_Success"));
            }
            else
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Growth/Treasure/Level_Fail"));
            }

            UpdateDetail();

            // The event name depends on Main or Sub, and result is "1" for success and "2" for
            // failure.
            Singleton<FirebaseManager>.Instance.Log(currentSelectData.info.Artifact_Type == Chart.ArtifactType.Main ? "log_relic_main_up" : "log_relic_sub_up",
                new FirebaseManager.LogParam("idx", currentSelectData.id.ToString()),
                new FirebaseManager.LogParam("after_lv", currentSelectData.level.ToString()),
                new FirebaseManager.LogParam("result", result ? "1" : "2"),
                new FirebaseManager.LogParam("used_type", Singleton<DataManager>.Instance.GetCostIdx(costData.costType).ToString()),
                new FirebaseManager.LogParam("former_quan", beforeCount.ToString()),
                new FirebaseManager.LogParam("used_quan", costData.amount.ToString()),
                new FirebaseManager.LogParam("keep_quan", Singleton<DataManager>.Instance.GetCurrentCost(costData.costType).ToString()));
        }
    }

    private void EffectInit()
    {
        levelupBlingEffect.gameObject.SetActive(false);
        levelupParticleObj.SetActive(false);
    }

    /// <summary>
    /// Stretches the bling effect from a flat Y scale of 0 to full over 0.5 seconds with the
    /// particles on, then EffectInit hides both again.
    /// </summary>
    private void PlayEffect()
    {
        levelupBlingEffect.gameObject.SetActive(true);
        levelupBlingEffect.localScale = new Vector3(1, 0, 1);

        levelupParticleObj.SetActive(true);

        DOTween.To(() => levelupBlingEffect.localScale, x => levelupBlingEffect.localScale = x, Vector3.one, 0.5f).OnComplete(() =>
        {
            EffectInit();
        });
    }

    /// <summary>
    /// Opens the totals panel built from GetArtifactAllStatList; UpdateDetail and ClickCloseStat
    /// hide it.
    /// </summary>
    public void ClickStat()
    {
        statObj.SetActive(true);
        statList.UpdateList(Singleton<DataManager>.Instance.GetArtifactAllStatList());
    }

    public void ClickCloseStat()
    {
        statObj.SetActive(false);
    }
}
