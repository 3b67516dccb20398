/*
 * Runs a surprise box that drifts around a UI area. StartFly chooses one box entry, loads its
 * sprite, drops the box at a random point in startArea and starts CheckFlyComplete. That coroutine
 * keeps tweening the box to random points in flyArea until its time is used up. Horizontal
 * movement uses this object's RectTransform and vertical movement uses verticalMoveObj, so the two
 * axes tween independently. At the end, an auto-collect user gets the reward directly; otherwise
 * the box flies to finishArea and hides. isFly is the shared flag that ends the loop and makes
 * Click act only once.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class Fly : MonoBehaviour
{
    [SerializeField] private RectTransform verticalMoveObj;
    [SerializeField] private Image boxImage;

    [SerializeField] private Rect flyArea;
    [SerializeField] private float waitDuration;
    [SerializeField] private float flyDuration;
    [SerializeField] private Rect startArea;
    [SerializeField] private Rect finishArea;
    [SerializeField] private Ease[] eases;
    private bool isFly;
    private Chart.SurpriseBoxInfo info;
    private const float AutoCollectSeconds = 5f;
    public void StartFly(Chart.SurpriseBoxInfo[] infos)
    {
        // With several entries, a roll from 0 to 99999 walks the list, subtracting each weight
        // (Condition_Rarity × 1000). For rarities 30 and 70 the weights are 30000 and 70000. A
        // roll of 45000 passes the first entry, drops to 15000 and picks the second. If no weight
        // covers the roll, or the array is empty, info keeps its earlier value.
        if (infos.Length == 1)
        {
            info = infos[0];
        }
        else if (infos.Length > 1)
        {
            int rate = Random.Range(0, 100000);
            for (int i = 0; i < infos.Length; i++)
            {
                int value = Mathf.FloorToInt(infos[i].Condition_Rarity * 1000);
                if (rate < value)
                {
                    info = infos[i];
                    break;
                }
                else rate -= value;
            }
        }

        gameObject.SetActive(true);
        boxImage.sprite = BundleManager.Load<Sprite>("Graphic/Cost/" + info.Res_Name);

        // One random point in startArea is split across the two objects: x goes to this object's
        // anchored x and y goes to verticalMoveObj.
        Vector2 pos = new Vector2(startArea.x + Random.Range(0f, startArea.width), startArea.y + Random.Range(0f, startArea.height));
        (transform as RectTransform).anchoredPosition = new Vector2(pos.x, 0f);
        verticalMoveObj.anchoredPosition = new Vector2(0f, pos.y);
        isFly = true;
        StartCoroutine(CheckFlyComplete());
    }

    IEnumerator CheckFlyComplete()
    {
        float step = flyDuration + waitDuration;
        bool isAutoCollect = Singleton<DataManager>.Instance.GetTable<User.PeriodData>("PeriodicData").IsAutoSurpriseBox;
        // With auto-collect, the total time is capped at 5 seconds, so a Condition_Time of 12
        // becomes 5. Each wait is also clipped to the remaining time so the loop ends exactly
        // there. Without auto-collect, every wait is a full fly-plus-wait step, so the loop can
        // run past Condition_Time by up to one step.
        float completeTime = isAutoCollect ? Mathf.Min(info.Condition_Time, AutoCollectSeconds) : info.Condition_Time;
        while (completeTime > 0f && isFly)
        {
            Dofly();
            float wait = isAutoCollect ? Mathf.Min(step, completeTime) : step;
            yield return Yielders.Get(wait);
            completeTime -= wait;
        }

        // The auto setting is read again at the end. If it is still on and the box was not
        // clicked, the box is hidden and the reward is charged, reported to missions and counted.
        if (isFly && Singleton<DataManager>.Instance.GetTable<User.PeriodData>("PeriodicData").IsAutoSurpriseBox)
        {
            isFly = false;
            gameObject.SetActive(false);

            CostItem.Data reward = info.GetRewardData();
            Singleton<DataManager>.Instance.ChargeCost(reward);
            Singleton<MissionManager>.Instance.SurpriseBox(reward);
            Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData").AddSurpriseBox(info.SurpriseBoxTable_Id, 1);
            yield break;
        }

        // This path is reached without auto-collect. The box tweens out to finishArea, and the
        // object is hidden only after that flight's duration.
        FinishFly();
        yield return Yielders.Get(flyDuration);
        gameObject.SetActive(false);
    }

    void Dofly()
    {
        DOTween.To(() => (transform as RectTransform).anchoredPosition, x => (transform as RectTransform).anchoredPosition = x,
            new Vector2(flyArea.x + Random.Range(0f, flyArea.width), 0f), flyDuration);

        DOTween.To(() => verticalMoveObj.anchoredPosition, x => verticalMoveObj.anchoredPosition = x,
            new Vector2(0f, flyArea.y + Random.Range(0f, flyArea.height)), flyDuration);
    }

    void FinishFly()
    {
        isFly = false;
        DOTween.To(() => (transform as RectTransform).anchoredPosition, x => (transform as RectTransform).anchoredPosition = x,
                    new Vector2(finishArea.x + Random.Range(0f, finishArea.width), 0f), flyDuration);

        DOTween.To(() => verticalMoveObj.anchoredPosition, x => verticalMoveObj.anchoredPosition = x,
            new Vector2(0f, finishArea.y + Random.Range(0f, finishArea.height)), flyDuration);
    }

    /// <summary>
    /// Deactivating the object also stops the running coroutine, so no later reward or exit flight
    /// happens after a click. The chosen info is handed to PopupFly.
    /// </summary>
    public void Click()
    {
        if (!isFly)
        {
            return;
        }
        isFly = false;
        gameObject.SetActive(false);
        Singleton<PopupManager>.Instance.Open<PopupFly>((x) => x.SetData(info));
    }
}
