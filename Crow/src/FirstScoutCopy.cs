/*
 * Provides the localized UI text for the scout patrol feature. Each property and formatting method
 * passes five hand-written translations to L, which picks one using the current TextManager
 * locale. Formatted entries fill their placeholders only after the language has been chosen.
 * Place, Clue and Finding choose between the moon and moss destinations with one bool.
 */
using System;
using System.Globalization;

internal static class FirstScoutCopy
{
    /// <summary>
    /// Arguments are positional in the order ko, en, ja, zh, pt, so callers must keep that order.
    /// KOR, JP, TW and PT map to their own argument. Any other locale value falls back to the
    /// English text.
    /// </summary>
    internal static string L(string ko, string en, string ja, string zh, string pt)
    {
        switch (Singleton<TextManager>.Instance.locale)
        {
        case Locale.KOR:
            return ko;
        case Locale.JP:
            return ja;
        case Locale.TW:
            return zh;
        case Locale.PT:
            return pt;
        default:
            return en;
        }
    }

    internal static string Title
    {
        get { return L("깜냥정찰대", "Scout Patrol", "偵察隊", "偵察隊", "Patrulha"); }
    }

    internal static string ReturnNotificationBody
    {
        get
        {
            return L(
                "정찰대가 돌아왔다냥! 정찰 지도에서 보상을 받아 달라냥.",
                "Your scouts are back! Claim your reward on the scout map.",
                "偵察隊が帰ってきたにゃ！偵察地図で報酬を受け取ってにゃ。",
                "偵察隊回來了喵！快到偵察地圖領取獎勵吧。",
                "Sua patrulha voltou! Resgate a recompensa no mapa da patrulha.");
        }
    }

    internal static string Map
    {
        get { return L("정찰 지도", "Scout map", "偵察地図", "偵察地圖", "Mapa"); }
    }

    internal static string Report
    {
        get { return L("정찰 보고서", "Scout report", "偵察報告", "偵察報告", "Relatório"); }
    }

    internal static string ScoutExperienceName
    {
        get { return L("정찰 EXP", "Scout EXP", "偵察EXP", "偵察經驗值", "EXP de patrulha"); }
    }

    internal static string Duration
    {
        get
        {
            return L(
                "파견 시간 · 짧을수록 시간당 보상이 높아요",
                "Duration · Shorter patrols earn more per hour",
                "派遣時間 · 短いほど時間あたりの報酬が多いよ",
                "派遣時間 · 時間越短，每小時獎勵越多",
                "Duração · Patrulhas curtas rendem mais por hora");
        }
    }

    /// <summary>
    /// The reward bonus shown is level minus one. For example, level 3 prints "Rewards +2%" and
    /// level 1 prints "+0%". xp is inserted as given, so the caller formats it.
    /// </summary>
    internal static string ScoutStatus(int level, string xp)
    {
        return string.Format(
            L("정찰 Lv.{0}   ·   {1}   ·   보상 +{2}%", "Scout Lv.{0}   ·   {1}   ·   Rewards +{2}%",
                "偵察 Lv.{0}   ·   {1}   ·   報酬 +{2}%", "偵察 Lv.{0}   ·   {1}   ·   獎勵 +{2}%",
                "Patrulha Nv.{0}   ·   {1}   ·   Recompensas +{2}%"),
            level, xp, level - 1);
    }

    /// <summary>
    /// The unit word changes with the locale, while the number is always placed in the {0} slot.
    /// </summary>
    internal static string TimeOption(int hours)
    {
        return string.Format(L("{0}시간", "{0} h", "{0}時間", "{0} 小時", "{0} h"), hours);
    }

    /// <summary>
    /// readyAt is a Unix time in milliseconds. It is converted into the given zone before
    /// formatting, so the printed time and the zzz offset agree. A zone at +09:00 prints
    /// "(UTC+09:00)". The invariant culture keeps digits and separators the same on every device
    /// locale. The quoted parts of the format are literal text.
    /// </summary>
    internal static string ExpectedReturn(long readyAt, TimeZoneInfo timeZone)
    {
        DateTimeOffset returnTime = TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds(readyAt), timeZone);
        return L("귀환 예정", "Expected return", "帰還予定", "預計歸隊", "Retorno previsto")
            + "  "
            + returnTime.ToString(
                "MM/dd HH:mm:ss '(UTC'zzz')'", CultureInfo.InvariantCulture);
    }

    internal static string ReturnReward
    {
        get { return L("정찰 보상", "Scout rewards", "偵察報酬", "偵察獎勵", "Recompensas da patrulha"); }
    }

    internal static string ClaimReward
    {
        get
        {
            return L(
                "귀환 보상 받기",
                "Claim patrol reward",
                "帰還報酬を受け取る",
                "領取歸隊獎勵",
                "Receber recompensa");
        }
    }

    internal static string ClaimFailed
    {
        get
        {
            return L(
                "보상을 아직 받지 못했다냥. 다시 눌러 달라냥!",
                "Your reward is ready. Tap to try again.",
                "報酬はまだ受け取っていないにゃ。もう一度押してにゃ！",
                "獎勵還沒領取喵，再點一次吧！",
                "A recompensa está pronta. Toque para tentar de novo.");
        }
    }

    internal static string Saving
    {
        get { return L("보상 저장 중…", "Saving reward…", "報酬を保存中…", "正在儲存獎勵…", "Salvando recompensa…"); }
    }

    internal static string ClockWait
    {
        get { return L("시간 확인 중…", "Checking time…", "時刻を確認中…", "確認時間中…", "Verificando a hora…"); }
    }

    /// <summary>
    /// A true flag selects the moonlit warehouse and false selects the mossy watchpost. Clue and
    /// Finding take the same flag, so passing one value keeps the place, clue and finding texts
    /// paired for the same destination.
    /// </summary>
    internal static string Place(bool moon)
    {
        return moon
        ? L("달빛 창고", "Moonlit Warehouse", "月明かりの倉庫", "月光倉庫", "Armazém do Luar")
        : L("이끼 초소", "Mossy Watchpost", "苔むす番所", "苔蘚哨站", "Posto do Musgo");
    }

    internal static string Clue(bool moon)
    {
        return moon
        ? L(
            "찢어진 생선 자루 옆에 발자국이 있어요. 따라갈까요?",
            "Paw prints lead away from a torn fish sack. Follow them?",
            "破れた魚袋の横に足跡が。追ってみる？",
            "破魚袋旁有腳印，要跟上去嗎？",
            "Há pegadas junto ao saco de peixe rasgado. Vamos seguir?")
        : L(
            "초소 문 너머에서 작은 방울 소리가 들려요. 가 볼까요?",
            "A tiny bell rings behind the gate. Take a look?",
            "門の向こうで鈴の音が。見に行く？",
            "哨門後傳來鈴聲，要去看看嗎？",
            "Um sininho toca atrás do portão. Vamos investigar?");
    }

    internal static string Finding(bool moon)
    {
        return moon
        ? L("지붕 위에서 생선 자루를 되찾았다냥!", "Found the missing fish sack on the roof, meow!",
            "屋根の上で魚の袋を見つけたにゃ！", "在屋頂找回魚袋了喵！", "Achei o saco de peixes no telhado, miau!")
        : L("초소의 방울을 고치고 돌아왔다냥!", "Fixed the watchpost bell and made it home, meow!",
            "見張り台の鈴を直して帰ったにゃ！", "修好哨站的鈴鐺，回來了喵！", "Consertei o sino do posto e voltei, miau!");
    }

    internal static string Close
    {
        get { return L("지도 접기", "Close map", "地図を閉じる", "收起地圖", "Fechar mapa"); }
    }
}
