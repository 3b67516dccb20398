/*
 * Fills the popup shown after a raid step is cleared. It splits the damage records into the local
 * user's row, matched by nickname, and all other rows. It titles the popup with the cleared step
 * and shows that step's rewards for the selected chapter, along with the total damage. It also
 * logs the result, including the local share of the damage, to Firebase, and counts one clear
 * mission. Closing the popup returns to the main scene.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class PopupRaidResult : Popup
{
    [SerializeField] private Text title;

    [SerializeField] private CostList rewardList;
    [SerializeField] private RaidDamageListItem myDamageItem;
    [SerializeField] private RaidDamageList damageList;
    [SerializeField] private Text totalDamageText;

    public override void Open()
    {
        //레이드 특정 Step 클리어한 보상을 받는 팝업임
    }

    public void SetData(RaidDamageList.Data[] datas, int clearStep)
    {
        //자신의 데미지 정보
        var myRaidData = datas.SingleOrDefault(x => x.playerData != null && x.playerData.nickname == Singleton<FirebaseAuthManager>.Instance.Nickname);
        // myRaidData is null when no record matches the local nickname, and SingleOrDefault throws
        // if more than one matches.
        myDamageItem.SetData(myRaidData);
        
        //자신을 제외한 다른 유저의 데미지 정보
        var datalist = datas.ToList();
        // Null entries are left in the list; only entries whose nickname matches the local user
        // are removed.
        datalist.RemoveAll(x => x != null && x.playerData != null && x.playerData.nickname == Singleton<FirebaseAuthManager>.Instance.Nickname);
        damageList.UpdateList(datalist);
        
        title.text = new StringBuilder().AppendFormat(TextManager.Get("RaidKnight/Result/Title"), clearStep).ToString();


        // Finds the single stage-table row for the selected chapter and the cleared step, then
        // takes the rewards actually granted from it.
        var datas2 = Singleton<DataManager>.Instance.GetChart<Chart.RaidStageTable>("RaidKnightStage").rows
            .SingleOrDefault(x => x.Chapter_Info == Singleton<GameManager>.Instance.CurrentSelectRaidChapter && x.Step == clearStep).GetActuallyRewardDatas();
        rewardList.UpdateList(datas2);

        // The total is the sum of every record's damage, the local user's included, and it is
        // shown in red.
        totalDamageText.text = new StringBuilder(TextManager.Get("RaidKnight/Battle/Dmg")).Append(" ").AppendFormat("<color=#ff0000>{0}</color>", datas.Sum(x => x.damage).ToCurrencyString()).ToString();

        var fbrl = Util.GetFBRewardLog(datas2);
        // The logged stage comes from the battle manager's currentStep, not from clearStep.
        // rec_now is the local share rounded to two decimals; 2500 out of 10000 logs "25%".
        Singleton<FirebaseManager>.Instance.Log("log_dg_result", new FirebaseManager.LogParam("idx", "RaidKnightStage")
            , new FirebaseManager.LogParam("type", Singleton<GameManager>.Instance.CurrentSelectRaidChapter.ToString())
            , new FirebaseManager.LogParam("stage", Singleton<RaidBattleManager>.Instance.currentStep.ToString())
            , new FirebaseManager.LogParam("result", "1")
            , new FirebaseManager.LogParam("rec_now", $"{Math.Round(((myRaidData != null ? myRaidData.damage : 0) / datas.Sum(x=>x.damage)) * 100, 2)}%")
            , new FirebaseManager.LogParam("count", Singleton<RaidBattleManager>.Instance.currentSceneTime.ToString())
            , new FirebaseManager.LogParam("reward_type", fbrl.types)
            , new FirebaseManager.LogParam("before_quan", fbrl.before)
            , new FirebaseManager.LogParam("reward_quan", fbrl.amount)
            , new FirebaseManager.LogParam("after_quan", fbrl.after));

        //미션
        Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Raid_Knight_Clear_Count, (double)1);
    }

    /// <summary>
    /// After the base close, the scene always changes to Main.
    /// </summary>
    public override void Close()
    {
        base.Close();
        Singleton<CustomSceneManager>.Instance.GoScene(CustomSceneManager.Scene.Main);
    }
}
