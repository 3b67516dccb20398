using System.Linq;
using System.Text;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 유물 포인트 팝업
/// </summary>
public class PopupCostumePoint : Popup
{
    private const string HIGHLIGHT_COLOR = "#FCDD70";   // 강조 텍스트/금액
    private const string REACHED_COLOR = "#7FE36B";     // 도달한 레벨 보너스
    private const string MISSING_COLOR = "#FF8A7A";     // 충족 필요 금액
    private const int SUB_LINE_SIZE = 30;               // 금액 줄의 폰트 크기

    [SerializeField]
    SkeletonGraphic skeleton;
    [SerializeField]
    Text currentLevelText;          // 현재 레벨 (달성 레벨만)
    [SerializeField]
    Text nextLevelText;             // 다음 레벨 (최대 레벨이면 비활성)
    [SerializeField]
    Text remainPointText;           // 남은 포인트량
    [SerializeField]
    Text progressText;              // 현재 포인트 / 다음 보너스 필요 포인트
    [SerializeField]
    Image progressImage;            // 진행도
    [SerializeField]
    Text summaryText;               // 총 포인트 / 달성 레벨 요약
    [SerializeField]
    GameObject nextLevelObj;        // 다음 레벨 카드 (최대 레벨이면 비활성)
    [SerializeField]
    GameObject remainLabelObj;      // "남은 포인트 X P" 라벨 (최대 레벨이면 비활성)
    [SerializeField]
    StatAbilityList statList;

    Chart.CostumeBonusInfo[] bonusRows;  // 레벨별 효과 테이블 (CostumeBonus 시트, Point 오름차순)
    int point;
    int reachedLevel;           // 현재 포인트로 달성한 레벨 (포인트 위치 목표 레벨)

    [SerializeField]
    GameObject leftObj;
    [SerializeField]
    GameObject rightObj;
    [SerializeField]
    Text currentEffectLevelText;    // 현재 보여지는 레벨 (포인트 필요량 포함)
    int currentEffectLevel;         // 보너스 효과로 보여지는 레벨 (img 좌우 버튼)

    public override void Open()
    {
        base.Open();

        skeleton.SetSkin();

        point = Singleton<DataManager>.Instance.GetCostumePoint();
        // Sorted by Costume_Point in ascending order, so the scan below can stop at the first
        // threshold not met.
        bonusRows = Singleton<DataManager>.Instance.GetChart<Chart.CostumeBonusTable>("CostumeBonus").rows
            .OrderBy(x => x.Costume_Point).ToArray();

        // 목표 레벨 & 다음 레벨 계산
        var reachedIndex = -1;
        // Finds the last row at or below point. Example: thresholds 100/300/600 and point 350 give
        // index 1.
        for (var i = 0; i < bonusRows.Length; ++i)
        {
            if (point >= bonusRows[i].Costume_Point)
            {
                reachedIndex = i;
            }
            else
            {
                break;
            }
        }

        // The level is the row's CostumeBonusTable_Id, not its index; it is 0 when no threshold is
        // reached.
        reachedLevel = reachedIndex >= 0 ? bonusRows[reachedIndex].CostumeBonusTable_Id : 0;
        var curPoint = reachedIndex >= 0 ? bonusRows[reachedIndex].Costume_Point : 0;
        // An empty table gives -1 == -1, so it counts as max and bonusRows is never indexed.
        var isMax = reachedIndex == bonusRows.Length - 1;

        currentLevelText.text = reachedLevel.ToString();

        if (nextLevelObj != null) nextLevelObj.SetActive(!isMax);
        if (remainLabelObj != null) remainLabelObj.SetActive(!isMax);
        remainPointText.gameObject.SetActive(!isMax);

        if (isMax)
        {
            progressImage.fillAmount = 1f;
            progressText.text = "MAX";
        }
        else
        {
            var next = bonusRows[reachedIndex + 1];
            var gotPoint = point - curPoint;
            var needPoint = next.Costume_Point - curPoint;
            nextLevelText.text = next.CostumeBonusTable_Id.ToString();
            // Continuing the example: 50P / 300P, fill 0.17, 250P remaining. Equal thresholds make
            // needPoint 0, which shows as full.
            progressImage.fillAmount = needPoint > 0 ? Mathf.Clamp01(gotPoint / (float)needPoint) : 1f;
            progressText.text = string.Format("{0:n0}P / {1:n0}P", gotPoint, needPoint);
            remainPointText.text = string.Format("{0:n0}P", next.Costume_Point - point);
        }

        if (summaryText != null)
        {
            summaryText.text = string.Format("{0} <color={1}>{2:n0}P</color>   <color={1}><b>Lv.{3}</b></color>",
                TextManager.Get("Bag/Equipment/Costume/Name/Total_Point"), HIGHLIGHT_COLOR, point, reachedLevel);
        }

        // Starts the viewer at the reached level, kept within the table; level 0 shows the first
        // row.
        currentEffectLevel = Mathf.Clamp(reachedLevel, MinEffectLevel, MaxEffectLevel);
        
        UpdatePopup();
    }

    /// <summary>
    /// 좌우 버튼으로 이동할 수 있는 최소/최대 레벨 (보너스 시트의 레벨 범위)
    /// </summary>
    private int MinEffectLevel => bonusRows.Length > 0 ? bonusRows[0].CostumeBonusTable_Id : 0;
    private int MaxEffectLevel => bonusRows.Length > 0 ? bonusRows[bonusRows.Length - 1].CostumeBonusTable_Id : 0;

    /// <summary>
    /// 좌측 버튼 (다른 레벨 효과 보기)
    /// </summary>
    public void ClickLeft()
    {
        // Steps by one id; if an id has no row, the point line below is left out.
        currentEffectLevel = Mathf.Max(MinEffectLevel, currentEffectLevel - 1);
        UpdatePopup();
    }

    /// <summary>
    /// 우측 버튼 (다른 레벨 효과 보기)
    /// </summary>
    public void ClickRight()
    {
        currentEffectLevel = Mathf.Min(MaxEffectLevel, currentEffectLevel + 1);
        UpdatePopup();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        var builder = new StringBuilder();
        // The reached level is marked in highlight color, so it stands out while browsing other
        // levels.
        if (currentEffectLevel == reachedLevel)
        {
            builder.AppendFormat("<color={0}>[Lv.{1}]</color> ", HIGHLIGHT_COLOR, currentEffectLevel);
        }
        else
        {
            builder.AppendFormat("Lv.{0} ", currentEffectLevel);
        }

        builder.Append(TextManager.Get("Bag/Equipment/Costume/Desc/Point/Effect_List"));

        var row = bonusRows.FirstOrDefault(x => x.CostumeBonusTable_Id == currentEffectLevel);
        if (row != null)
        {
            // 포인트 줄 (현재 포인트 / 필요 포인트)
            var reached = point >= row.Costume_Point;
            builder.AppendFormat("\n<size={0}><color={1}>{2:n0}P / {3:n0}P</color></size>",
                SUB_LINE_SIZE, reached ? REACHED_COLOR : MISSING_COLOR, point, row.Costume_Point);
        }
        
        currentEffectLevelText.text = builder.ToString();

        statList.UpdateList(Singleton<DataManager>.Instance.GetCurrentCostumePointStat(currentEffectLevel));

        UpdateButton();
    }

    /// <summary>
    /// 좌우 버튼 활성화
    /// </summary>
    private void UpdateButton()
    {
        leftObj.SetActive(currentEffectLevel > MinEffectLevel);
        rightObj.SetActive(currentEffectLevel < MaxEffectLevel);
    }
}
