/*
 * Draws one mission row and handles its two buttons. SetData shows progress and chooses between a
 * go button (mission unfinished) and a reward button (mission finished, disabled once claimed).
 * ClickGo sends the player to where the mission is played. ClickReward records the claim in user
 * data, opens the reward popup, logs it, and then refreshes PopupNewMission so this row is redrawn
 * with its claimed state.
 */
using UnityEngine;
using UnityEngine.UI;

public class NewMissionListItem : ListItem<NewMissionList.Data>
{
    [SerializeField] Text titleText;                        // 제목
    [SerializeField] Image progressImage;                   // 진행도 이미지
    [SerializeField] Text progressText;                     // 0/100
    [SerializeField] CostItem rewardItem;                   // 보상 아이템
    [SerializeField] GameObject rewardReceives;             // 보상 획득 시 비활성화, 아닐시 보상 획득 버튼 활성화
    [SerializeField] GameObject goButton;                   // 이동 버튼
    [SerializeField] ButtonUtil rewardButton;               // 보상 획득 버튼

    public override void SetData(NewMissionList.Data data)
    {
        base.SetData(data);

        titleText.text = TextManager.Get(data.info.Mission_Desc);
        // Fill ratio example: current 30 of Mission_Value 100 gives 0.3. Overshooting, such as 150
        // of 100, gives 1.5, which Image.fillAmount clamps to 1.
        progressImage.fillAmount = (float)(data.current / data.info.Mission_Value);
        progressText.text = data.current.ToString() + " / " + data.info.Mission_Value.ToString();
        rewardItem.SetData(new CostItem.Data(data.info));
        rewardReceives.SetActive(data.receive);

        //미션을 클리어 하지 않은 경우 이동 버튼 활성화
        if(data.current < data.info.Mission_Value)
        {
            goButton.SetActive(true);
            rewardButton.gameObject.SetActive(false);
        }
        else
        {
            goButton.SetActive(false);
            rewardButton.gameObject.SetActive(true);

            if(data.receive == true)
            {
                rewardButton.Disable();
            }
            else
            {
                rewardButton.Enable();
            }
        }
    }

    public void ClickGo()
    {
        // Mission_Clear missions have no destination to go to, so a click on them does nothing.
        if (data.info.Mission_Type == Chart.MissionType.Mission_Clear)
            return;

        //Mission타입에 따른 이벤트 호출
        Singleton<MissionManager>.Instance.GoMission(data.info.Mission_Type, data.info.Mission_Id);
    }

    public void ClickReward()
    {
        // count is fixed at 1 and only feeds the analytics log below.
        var count = 1;

        //보상 획득 처리 (일 퀘스트 1회 추가)
        Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.NewMission_Clear_Count, 1, data.info.Date, true);

        //미션 보상 수령 저장
        var userData = Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData");
        // Claim state lives in two parallel arrays: the receive flag sits at the same index as the
        // mission id in NewMissionIds.
        userData.NewMissionReceives[System.Array.IndexOf(userData.NewMissionIds, data.id)] = true;

        //보상 주기
        var rewardData = new CostItem.Data(data.info);
        Singleton<PopupManager>.Instance.Open<PopupReward>(_ => _.SetData(rewardData));

        //파이어 베이스 로그 전송
        var rewardLog = Util.GetFBRewardLog(new System.Collections.Generic.List<CostItem.Data> { rewardData });
        Singleton<FirebaseManager>.Instance.Log("log_mission", new FirebaseManager.LogParam("type", "NewMission"),
                                                               new FirebaseManager.LogParam("idx", data.id.ToString()),
                                                               new FirebaseManager.LogParam("count", count.ToString()),
                                                               new FirebaseManager.LogParam("slot", data.info.Date.ToString()),
                                                               new FirebaseManager.LogParam("reward_type", rewardLog.types),
                                                               new FirebaseManager.LogParam("before_quan", rewardLog.before),
                                                               new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                                                               new FirebaseManager.LogParam("after_quan", rewardLog.after));

        //Mission 팝업 갱신
        Singleton<PopupManager>.Instance.UpdatePopup<PopupNewMission>();
    }
}
