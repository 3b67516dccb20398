/*
 * Supplies the surprise box reward popup's texts, preferring the localized text table and falling
 * back to built-in strings for four keys. Get treats an empty lookup, or one that echoes the key
 * back, as missing. It then picks the built-in text for the current locale.
 */
using UnityEngine;

public static class SurpriseBoxRewardText
{
    public const string History = "Popup/SurpriseBox/Reward/List/Desc/History";
    public const string Elapsed = "Popup/SurpriseBox/Reward/List/Desc/Elapsed";
    public const string CurrentGold = "Popup/SurpriseBox/Reward/List/Amount/CurrentGold";
    public const string Total = "Popup/SurpriseBox/Reward/List/Amount/Total";

    /// <summary>
    /// Returns the table text when it is found. Otherwise it returns a built-in string for the four
    /// known keys, or the raw lookup result for any other key.
    /// </summary>
    public static string Get(string key)
    {
        string value = TextManager.Get(key);
        if (!string.IsNullOrEmpty(value) && value != key)
        {
            return value;
        }

        // Without a TextManager instance the fallback uses English. Any locale other than the four
        // listed also gets the English default branch.
        Locale locale = Singleton<TextManager>.HasInstance ? Singleton<TextManager>.Instance.locale : Locale.EN;
        switch (key)
        {
            case History:
                switch (locale)
                {
                    case Locale.KOR: return "이번 접속 중 직전 확인 이후의 자동 획득 내역입니다.\n창을 열면 다음 집계가 시작됩니다.\n이미 받은 보상은 유지되며, 재접속 시 내역이 초기화됩니다.";
                    case Locale.JP: return "今回のログイン中、前回確認後に自動獲得した報酬です。\n画面を開くと次の集計が始まります。\n獲得済みの報酬は保持され、再ログインで履歴がリセットされます。";
                    case Locale.TW: return "顯示本次登入期間，上次查看後自動獲得的獎勵。\n開啟視窗後即開始下一次統計。\n已獲得的獎勵會保留，重新登入將重設紀錄。";
                    case Locale.PT: return "Resgate automático desde a última consulta nesta sessão.\nAbrir esta janela inicia uma nova contagem.\nOs prêmios são mantidos. O histórico é zerado ao entrar novamente.";
                    default: return "Auto-collected rewards since your last check this session.\nOpening this window starts a new tally.\nRewards are kept. History resets when you log in again.";
                }
            case Elapsed:
                switch (locale)
                {
                    // The count texts keep a {0} slot on the second line for the caller to fill
                    // with the time or amount.
                    case Locale.KOR: return "집계 시간\n{0}";
                    case Locale.JP: return "集計時間\n{0}";
                    case Locale.TW: return "統計時間\n{0}";
                    case Locale.PT: return "Tempo contabilizado\n{0}";
                    default: return "Time counted\n{0}";
                }
            case CurrentGold:
                switch (locale)
                {
                    case Locale.KOR: return "현재 상자당 골드\n{0}";
                    case Locale.JP: return "現在の1箱あたりのゴールド\n{0}";
                    case Locale.TW: return "目前每箱金幣\n{0}";
                    case Locale.PT: return "Ouro atual por baú\n{0}";
                    default: return "Current gold per chest\n{0}";
                }
            case Total:
                switch (locale)
                {
                    case Locale.KOR: return "누적 획득\n{0}";
                    case Locale.JP: return "獲得合計\n{0}";
                    case Locale.TW: return "累計獲得\n{0}";
                    case Locale.PT: return "Total recebido\n{0}";
                    default: return "Total received\n{0}";
                }
            default:
                // An unknown key returns what TextManager.Get gave back, which may be empty or the
                // key itself.
                return value;
        }
    }
}
