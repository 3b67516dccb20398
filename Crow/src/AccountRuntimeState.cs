/*
 * Clears the previous account's in-memory state on logout or account switch by calling a reset on
 * each manager whose singleton exists, so it can run whether or not a manager has been created.
 */
using UnityEngine;

public static class AccountRuntimeState
{
    // 로그아웃·계정 전환 시 이전 계정의 in-memory 상태와 캐시/정적 값을 초기화한다.
    public static void Reset()
    {
        if (BattleManager.HasInstance)
            BattleManager.Instance.StopForAccountReset();
        if (MissionManager.HasInstance)
            MissionManager.Instance.ResetForAccountSwitch();
        if (AlertManager.HasInstance)
            AlertManager.Instance.ResetForAccountSwitch();
        if (BackendManager.HasInstance)
            BackendManager.Instance.ResetAccountViewState();
        if (FirebaseMailManager.HasInstance)
            FirebaseMailManager.Instance.ResetForAccountSwitch();
        if (ADManager.HasInstance)
            ADManager.Instance.ResetForAccountSwitch();
        if (GuideTooltipManager.HasInstance)
            GuideTooltipManager.Instance.ResetForAccountSwitch();
        if (StatusManager.HasInstance)
            StatusManager.Instance.ResetForAccountSwitch();
        // 사용자 데이터만 초기화한다
        if (DataManager.HasInstance)
            DataManager.Instance.ResetUserDatas();
        // buffFinish is assigned directly, because GameManager's reset goes through no reset
        // method.
        if (GameManager.HasInstance)
            GameManager.Instance.buffFinish = false;
    }
}
