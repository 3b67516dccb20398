using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using Spine.Unity;
using System.Linq;

public class PopupAvatarLimitup : Popup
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
    // 리미트 업 버튼
    [SerializeField] private ButtonUtil limitButton;
    // 리미트 업 조건 목표 달성 여부
    [SerializeField] private Text conditionText;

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

        var offset = data.limit == 0 || data.limit == 1 ? 0 : data.limit - 1;

        // 장비 무기 ID 없으면 0 으로 설정해서 출력
        var type = DataManager.Instance.GetEquipData(EquipmentList.Type.Weapon);
        character.SetSkin(type != null ? type.id : 0, data.id, data.limit);

        nameText.text = TextManager.Get(data.infos[offset].Avatar_Title);

        // The highest limit step comes from the last info row, not from the row at the current
        // offset.
        int maxLimitStep = data.infos.Last().Upgrade_Step;

        currentLevelText.text = data.limit.ToString();

        // Capped at the highest step, so limit 5 with a maximum of 5 shows 5 as the next step.
        nextLevelText.text = (data.limit + 1) <= maxLimitStep ? (data.limit + 1).ToString() : maxLimitStep.ToString();

        maxLevelText.text = "Max Lv." + data.infos.Last().Upgrade_Step.ToString();

        statList.UpdateList(data.GetCurrentStatData());

        // Below the level cap, the button is enabled and labelled level-up; ClickLimitUp sends the
        // player back to the level-up popup.
        if (data.level < data.infos[offset].Limit_Upgrade_Level)
        {
            // 초월 불가 요건
            limitButton.Enable();
            limitButton.SetText(TextManager.Get("Bag/Avatar/Levelup/Btn/Levelup"));
            conditionText.text = TextManager.Get("Skill/Limit/Btn/Complete");
            return;
        }

        // The next row's unlock mission decides whether the limit-up is allowed.
        if (data.infos.Length > offset + 1)
        {
            // 초월 가능 요건 충족 있음
            if (DataManager.Instance.IsClearMission(data.infos[offset + 1].Avatar_Unlock_Mission, data.infos[offset + 1].Avatar_Unlock_Mission_Id, data.infos[offset + 1].Avatar_Unlock_MIssion_Value))
            {
                limitButton.Enable();
                limitButton.SetText(TextManager.Get("Bag/Avatar/Levelup/Btn/Limit"));
                conditionText.text = TextManager.Get("Bag/Avatar/Levelup/Info/Max_Levelup");
            }
            else
            {
                // 초월 불가 요건 충족 없음
                var count = DataManager.Instance.GetMissionCount(data.infos[offset + 1].Avatar_Unlock_Mission, data.infos[offset + 1].Avatar_Unlock_Mission_Id, data.infos[offset + 1].Avatar_Unlock_MIssion_Value);
                // Fills the mission description with current progress and target, for example 3 of
                // 10.
                conditionText.text = string.Format(TextManager.Get(data.infos[offset + 1].Avatar_Mission_Desc), (count).ToCurrencyString(), (data.infos[offset + 1].Avatar_Unlock_MIssion_Value).ToCurrencyString());
                limitButton.Disable();
                limitButton.SetText(TextManager.Get("Bag/Avatar/Levelup/Btn/Limit"));
            }

            return;
        }

        // 최종 초월 조건 충족
        limitButton.Disable();
        limitButton.SetText(TextManager.Get("Bag/Avatar/Levelup/Btn/Max_Level"));
        conditionText.text = TextManager.Get("Max Limit");
    }

    /// <summary>
    /// 리미트 업 클릭
    /// </summary>
    public void ClickLimitUp()
    {
        // Limit 0 and 1 both use infos[0]; higher limits use limit - 1.
        var offset = data.limit == 0 || data.limit == 1 ? 0 : data.limit - 1;

        if (data.level < data.infos[offset].Limit_Upgrade_Level)
        {
            Close();
            PopupManager.Instance.Open<PopupAvatarLevelup>(x => { x.SetData(data); });
            return;
        }

        // All conditions are checked again here instead of relying on the button state set in
        // SetData.
        if (offset + 1 < data.infos.Length && DataManager.Instance.IsClearMission(data.infos[offset + 1].Avatar_Unlock_Mission, data.infos[offset + 1].Avatar_Unlock_Mission_Id, data.infos[offset + 1].Avatar_Unlock_MIssion_Value) && data.level >= data.infos[offset].Limit_Upgrade_Level)
        {

            // SetData replaces the data field, so the log below records the id and limit after the
            // limit-up.
            SetData(DataManager.Instance.LimitupAvatar(data.id));

            // 리미트 업 연출
            PlayEffect();

            // 장비 -> 시그/무기 UI 유저 데이터 변경 즉시 반영
            UIManager.Instance.RefreshPopup<MainPopupEquipment>();

            // 파베 로깅
            FirebaseManager.Instance.Log("log_avatar_acsen",
                new FirebaseManager.LogParam("idx", data.id.ToString()),
                new FirebaseManager.LogParam("after_lv", data.limit.ToString()));

            // 유저 데이터 변경으로 종합 전투력 스탯 변경
            StatusManager.Instance.UpdateBattleScore();

            // UI 레드닷
            UIManager.Instance.UpdateAlertEquip();
        }
    }

    /// <summary>
    /// 리미트 업 연출 초기화
    /// </summary>
    private void InitEffect()
    {
        // 리미트 업 연출
        itemBackAni.Play(itemBackKeyInit);
        itemBackParticle.gameObject.SetActive(false);
    }

    /// <summary>
    /// 리미트 업 연출 시작
    /// </summary>
    private void PlayEffect()
    {
        // 아이템 획득 동일 연출 사용
        itemBackAni.Play(itemBackKey);
        itemBackParticle.gameObject.SetActive(true);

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
        // Waits effectDuration in frame time. A duration of 0 or less resets immediately.
        for (float time = effectDuration; time > 0; time -= Time.deltaTime)
        {
            yield return Yielders.EndOfFrame;
        }

        // Restores the scale and rotation the animation may have left changed.
        itemBackAni.transform.localScale = Vector3.one;
        itemBackAni.transform.localEulerAngles = Vector3.zero;
        itemBackParticle.gameObject.SetActive(false);
        effectCoroutine = null;
    }
}
