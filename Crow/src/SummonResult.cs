/*
 * Plays the result of a summon's exp gain. ShowResult sets the title by gacha type, shows
 * "+count", and animates the gauge with DOTween from the exp before the gain to the current exp.
 * The "exp / need" label is updated on every tween step. If the gain crossed into the current
 * level, the previous level's bar fills to full over half the duration, then resets and fills to
 * the current exp over the other half; otherwise a single tween runs for the full duration. After
 * the last tween, DelayHide hides the panel once showDuration has passed, replacing any hide
 * already pending.
 */
using System.Linq;
using UnityEngine;
using DG.Tweening;
using System.Collections;
using UniRx;

public class SummonResult : MonoBehaviour
{
    public class Data
    {
        public int level;
        public int exp;
        public int totalExp;
    }

    [SerializeField] private UnityEngine.UI.Text titleText;
    [SerializeField] private UnityEngine.UI.Text countText;

    [SerializeField] private UnityEngine.UI.Image gaugeImage;
    [SerializeField] private UnityEngine.UI.Text levelText;
    [SerializeField] private UnityEngine.UI.Text progressText;

    /// <summary>
    /// The total gauge time; a level-up splits it into two halves.
    /// </summary>
    [SerializeField] private float aniDuration = 1f;
    [SerializeField] private float showDuration = 2f;

    private Data[] datas;
    private int idx;
    private Coroutine hideCoroutine;

    public void ShowResult(SummonList.Data data, int count)
    {
        if (data == null) return;

        // Null data and the Skill type return before the panel is activated, so it stays hidden.
        if (data.type == Chart.GachaType.Skill) return;

        gameObject.SetActive(true);

        // Types without a case here leave the title text unchanged.
        switch (data.type)
        {
            case Chart.GachaType.Weapon:
                {
                    titleText.text = TextManager.Get("Popup/Gacha/Result/Increase_Exp/Weapon");
                } 
                break;
            case Chart.GachaType.Core:
                {
                    titleText.text = TextManager.Get("Popup/Gacha/Result/Increase_Exp/Core");
                }
                break;
            case Chart.GachaType.Ring:
                {
                    titleText.text = TextManager.Get("Popup/Gacha/Result/Increase_Exp/Ring");
                }
                break;
            case Chart.GachaType.Costume:
                {
                    titleText.text = TextManager.Get("Popup/Gacha/Result/Increase_Exp/Costume");
                }
                break;
        }   

        countText.text = "+" + count.ToString();


        // A gain larger than the current exp means part of it belongs to the previous level. For
        // example, with currentExp 30 and count 50, 20 exp came from that level.
        if (data.currentExp < count)
        {
            levelText.text = (data.currentLevel - 1).ToString();
            var preInfo = data.rateInfos.SingleOrDefault(x => x.Gacha_Level == data.currentLevel - 1);
            // If the previous level needs 100, then count 50 and currentExp 30 give a start of
            // 100-(50-30)=80, so the gauge starts at 0.8.
            var startValue = preInfo.exp - (count - data.currentExp);

            progressText.text = startValue.ToString() + " / " +  preInfo.exp.ToString();
            gaugeImage.fillAmount = (float)startValue / preInfo.exp;
            
            DOTween.To(() => gaugeImage.fillAmount, x => gaugeImage.fillAmount = x, 1f, aniDuration * 0.5f)
                    .OnUpdate(() => 
                    {
                        // The label is rebuilt from the fill and floored, so a fill of 0.873 on
                        // 100 shows 87.
                        progressText.text = Mathf.FloorToInt(preInfo.exp * gaugeImage.fillAmount).ToString() + " / " + preInfo.exp.ToString();
                    })
                    .OnComplete(() =>
                    {
                        levelText.text = data.currentLevel.ToString();
                        progressText.text = 0.ToString() + " / " + data.currentNeedExp.ToString();
                        gaugeImage.fillAmount = 0;
                        // The second tween fills from 0 to the current exp ratio, for example
                        // 30/120 gives 0.25.
                        var endValue = (float)data.currentExp / (float)data.currentNeedExp;

                        DOTween.To(() => gaugeImage.fillAmount, x => gaugeImage.fillAmount = x, endValue, aniDuration * 0.5f)
                            .OnUpdate(() =>
                            {
                                progressText.text = Mathf.FloorToInt((float)data.currentNeedExp * gaugeImage.fillAmount).ToString() + " / " + data.currentNeedExp.ToString();                                
                            })
                            .OnComplete(() =>
                            {
                                // Only schedules a hide while the panel is active. Stopping any
                                // earlier coroutine keeps an older hide from cutting this display
                                // short.
                                if (gameObject.activeSelf)
                                {
                                    if (hideCoroutine != null)
                                    {
                                        StopCoroutine(hideCoroutine);
                                    }

                                    hideCoroutine = StartCoroutine(DelayHide());
                                }
                            });
                    });
        }
        else
        {
            levelText.text = data.currentLevel.ToString();
            // With currentExp 70, count 20 and need 100, the gauge animates from 0.5 to 0.7 within
            // the same level.
            var startValue = data.currentExp - count;

            progressText.text = startValue.ToString() + " / " + data.currentNeedExp.ToString();
            gaugeImage.fillAmount = (float)startValue / (float)data.currentNeedExp;
            
            var endValue = (float)data.currentExp / (float)data.currentNeedExp;

            DOTween.To(() => gaugeImage.fillAmount, x => gaugeImage.fillAmount = x, endValue, aniDuration)
                .OnUpdate(() =>
                {
                    progressText.text = Mathf.FloorToInt((float)data.currentNeedExp * gaugeImage.fillAmount).ToString() + " / " + data.currentNeedExp.ToString();
                })
                .OnComplete(() =>
                {
                    if (gameObject.activeSelf)
                    {
                        if (hideCoroutine != null)
                        {
                            StopCoroutine(hideCoroutine);
                        }

                        hideCoroutine = StartCoroutine(DelayHide());
                    }
                });
        }
    }

    private IEnumerator DelayHide()
    {
        // Waits for the yield Yielders.Get(showDuration) returns before hiding the panel.
        yield return Yielders.Get(showDuration);
        gameObject.SetActive(false);
        // Cleared so that a later ShowResult does not try to stop a coroutine that has already
        // finished.
        hideCoroutine = null;
    }
}
