/*
 * Confirms leaving a dungeon. ClickExit logs a dungeon result event, then sends the player to the
 * normal stage at the index DataManager reports and closes. ClickRetry restarts through
 * BattleManager.Retry.
 */
using System;
using UnityEngine;
using Crow.Guild;

public class PopupDungeonExit : Popup
{
    public override void Open()
    {
        base.Open();
    }
    public void ClickExit()
    {
        //Dungeon Result 로그 전송 - 나가기
        Debug.Log("DataManager.Instance.GetDungeonTableId(BattleManager.Instance.type) : "+ Singleton<BattleManager>.Instance.type.ToString() + " | " + Singleton<DataManager>.Instance.GetDungeonTableId(Singleton<BattleManager>.Instance.type));
        // The log is built before GoStage is called, so the battle type and currentStage are read
        // for the dungeon being left; "result" is sent as a fixed value.
        Singleton<FirebaseManager>.Instance.Log("log_dg_result", new FirebaseManager.LogParam("idx", Singleton<DataManager>.Instance.GetDungeonTableId(Singleton<BattleManager>.Instance.type).ToString()), 
        new FirebaseManager.LogParam("stage", Singleton<BattleManager>.Instance.currentStage.ToString()), new FirebaseManager.LogParam("result", "4"));

        Singleton<BattleManager>.Instance.GoStage(BattleManager.Type.Normal, Singleton<DataManager>.Instance.GetNormalStageIdx());
        Close();
    }
    public void ClickRetry()
    {
        // Retry is called before Close.
        Singleton<BattleManager>.Instance.Retry();
        Close();
    }
}
