/*
 * Shows one avatar's level, the next level, the level cap of its current limit step, its stats and
 * the material cost, and carries out a level-up paid in AvatarMTL. SetData renders everything from
 * an AvatarList.Data and resets the effect. ClickLevelup either hands off at the cap (to the
 * limit-up popup or a max-level message) or checks the price and id, charges, applies the
 * level-up, re-renders with the returned data and plays the effect. The effect coroutine turns the
 * particle off again after effectDuration seconds.
 */
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;
using System.Collections;

/// <summary>
/// 아바타 레벨업 팝업
/// </summary>
public class PopupAvatarLevelup : Popup
{
    // 이름 텍스트
    [SerializeField] private Text nameText;
    // 무기 이미지
    [SerializeField] private SkeletonGraphic character;
    // 강화 레벨 텍스트
    [SerializeField] private Text currentLevelText;
    // 다음 강화 레벨 텍스트
    [SerializeField] private Text nextLevelText;
    // 최대 강화 레벨 텍스트
    [SerializeField] private Text maxLevelText;
    // 능력치 리스트
    [SerializeField] private StatAbilityList statList;
    // 현재 보유 강화 재료
    [SerializeField] private CostItem currentCostItem;
    // 필요 강화 재료
    [SerializeField] private CostItem needCostItem;
    // 레벨업 버튼
    [SerializeField] private ButtonUtil levelupButton;

    // 해당 무기 데이터
    AvatarList.Data data = null;

    // 리미트 업 레벨업 제자리 연출
    [SerializeField] private Animation itemBackAni;
    [SerializeField] private string itemBackKeyInit;
    [SerializeField] private string itemBackKey;
    [SerializeField] private ParticleSystem itemBackParticle;

    [SerializeField] private float effectDuration;

    private Coroutine effectCoroutine;

    /// <summary>
    /// 무기 강화 정보 획득
    /// </summary>
    public int GetAvatarId()
    {
        if (data != null)
            return data.id;
        return 0;
    }

    /// <summary>
    /// 무기 데이터 설정
    /// </summary>
    public void SetData(AvatarList.Data data)
    {
        InitEffect();

        this.data = data;

        // Limit 0 and 1 both map to infos[0]; limit 3 maps to infos[2].
        var offset = data.limit == 0 || data.limit == 1 ? 0 : data.limit - 1;

        // 장비 무기 ID 없으면 0 으로 설정해서 출력
        var type = DataManager.Instance.GetEquipData(EquipmentList.Type.Weapon);
        // Skin uses weapon id 0 when no weapon is equipped.
        character.SetSkin(type != null ? type.id : 0, data.id, data.limit);

        nameText.text = TextManager.Get(data.infos[offset].Avatar_Title);

        currentLevelText.text = data.level.ToString();

        // Shows level + 1 only below the cap; for example, with cap 20 and level 20 the text stays
        // 20.
        nextLevelText.text = data.infos[offset].Limit_Upgrade_Level > data.level ? (data.level + 1).ToString() : data.level.ToString();

        maxLevelText.text = "Max Lv." + data.infos[offset].Limit_Upgrade_Level.ToString();

        statList.UpdateList(data.GetCurrentStatData());

        currentCostItem.Set(Chart.CostType.AvatarMTL);

        double cost = data.GetNeedLevelupCost();

        needCostItem.Set(Chart.CostType.AvatarMTL, cost);

        double currentCost = DataManager.Instance.GetCurrentCost(Chart.CostType.AvatarMTL);

        // At the cap the button changes to limit-up text and is enabled without a cost check,
        // because clicking it goes to the hand-off branch in ClickLevelup.
        if (data.infos[offset].Limit_Upgrade_Level <= data.level)
        {
            if (data.infos.Length >= offset + 1)
            {
                levelupButton.SetText(TextManager.Get("Bag/Avatar/Levelup/Btn/Limit"));
                levelupButton.Enable();
            }
            else
            {
                levelupButton.Disable();
            }
        }
        else
        {
            levelupButton.SetText(TextManager.Get("Bag/Avatar/Levelup/Btn/Levelup"));
            if (cost <= currentCost)
                levelupButton.Enable();
            else
                levelupButton.Disable();
        }
    }

    /// <summary>
    /// 레벨업 버튼 클릭
    /// </summary>
    public void ClickLevelup()
    {
        // Same limit-to-index mapping as SetData, so both methods read the same infos row.
        var offset = data.limit == 0 || data.limit == 1 ? 0 : data.limit - 1;

        // At the cap this popup closes first; the limit-up popup opens only when a further infos
        // row exists, otherwise a max-level message is shown.
        if (data.infos[offset].Limit_Upgrade_Level <= data.level)
        {
            Close();
            if (data.infos.Length > offset + 1)
                PopupManager.Instance.Open<PopupAvatarLimitup>(x => { x.SetData(data); });
            else
                PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Growth/Treasure/Max_Level_Achieve"));

            return;
        }

        // 보유 재화 획득
        var currentCost = DataManager.Instance.GetCurrentCost(Chart.CostType.AvatarMTL);

        // 재화 사용
        double levCost = data.GetNeedLevelupCost();
        // Rejects zero, negative, NaN and infinite prices before any material is spent.
        if (levCost <= 0 || double.IsNaN(levCost) || double.IsInfinity(levCost))
        {
            Debug.LogError("[Avatar] Levelup blocked, invalid price " + levCost + " for id " + data.id);
            return;
        }
        // Checked before UseCost so nothing is charged for an id that cannot be levelled.
        if (!DataManager.Instance.CanLevelupAvatar(data.id))
        {
            Debug.LogError("[Avatar] Levelup blocked, id not resolvable: " + data.id);
            return;
        }
        if (DataManager.Instance.UseCost(Chart.CostType.AvatarMTL, levCost))
        {
            // A null result logs an error and returns, leaving the popup showing the old data.
            AvatarList.Data result = DataManager.Instance.LevelupAvatar(data.id);
            if (result == null)
            {
                Debug.LogError("[Avatar] Levelup applied no change after charging id " + data.id);
                return;
            }
            // SetData resets the effect through InitEffect, so the PlayEffect call that follows
            // starts from the initial pose.
            SetData(result);

            // 레벨업 연출
            PlayEffect();

            // 장비 -> 시그/무기 UI 유저 데이터 변경 즉시 반영
            UIManager.Instance.RefreshPopup<MainPopupEquipment>();

            // 파베 로깅
            FirebaseManager.Instance.Log("log_avatar_lvup",
                new FirebaseManager.LogParam("idx", result.id.ToString()),
                new FirebaseManager.LogParam("after_lv", result.level.ToString()),
                new FirebaseManager.LogParam("used_type", DataManager.Instance.GetCostIdx(Chart.CostType.AvatarMTL).ToString()),
                new FirebaseManager.LogParam("former_quan", currentCost.ToString()),
                new FirebaseManager.LogParam("used_quan", levCost.ToString()),
                new FirebaseManager.LogParam("keep_quan", DataManager.Instance.GetCurrentCost(Chart.CostType.AvatarMTL).ToString()));

            // 데이터 변경 후 UI 재갱신
            UIManager.Instance.RefreshPopup<MainPopupEquipment>();
        }
        else
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Shop/Product/Purchase/Coin_Empty"));
        }
    }

    /// <summary>
    /// 레벨업 종료 클릭
    /// </summary>
    public void ClickLevelupComplete()
    {
        // Ends the level-up session in DataManager and then refreshes the equipment alert marker.
        DataManager.Instance.CompleteLevelup();

        UIManager.Instance.UpdateAlertEquip();
    }

    /// <summary>
    /// 레벨업 연출 초기화
    /// </summary>
    private void InitEffect()
    {
        // 리미트 업 연출
        itemBackAni.Play(itemBackKeyInit);
        itemBackParticle.gameObject.SetActive(false);
    }

    /// <summary>
    /// 레벨업 연출 시작
    /// </summary>
    private void PlayEffect()
    {
        // 아이템 획득 동일 연출 사용
        itemBackAni.Play(itemBackKey);
        itemBackParticle.gameObject.SetActive(true);

        // Stops a running effect so rapid level-ups restart the timer instead of stacking
        // coroutines.
        if (effectCoroutine != null)
        {
            StopCoroutine(effectCoroutine);
        }
        effectCoroutine = StartCoroutine(EffectComplete());
    }

    /// <summary>
    /// 리미트 업 연출
    /// </summary>
    /// <returns></returns>
    IEnumerator EffectComplete()
    {
        // Waits about effectDuration seconds by frame time; 0.5 at 60 fps is roughly 30 frames. It
        // then restores scale and rotation, hides the particle and clears the handle.
        for (float time = effectDuration; time > 0; time -= Time.deltaTime)
        {
            yield return Yielders.EndOfFrame;
        }

        itemBackAni.transform.localScale = Vector3.one;
        itemBackAni.transform.localEulerAngles = Vector3.zero;
        itemBackParticle.gameObject.SetActive(false);
        effectCoroutine = null;
    }
}
