/*
 * Maps Firebase mail items onto MailList.Data and adds read-side helpers: a preview reward, expiry
 * as Unix milliseconds, claimable mail filtered against a time the caller passes, the earliest
 * expiry, and rank text taken from the rank field or from a number range in the title.
 * IsRankingReward relies on GetRankText, while Claimable and EarliestExpiration rely on
 * GetExpiresAt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Builds the same MailList.Data shape used by the normal mailbox from
/// ranking reward mail items.
/// </summary>
public static class RankRewardMailPresentation
{
    public static MailList.Data Convert(FirebaseMailManager.MailItem mail)
    {
        if (mail == null)
            return null;
        return new MailList.Data
        {
            inDate = mail.mailId,
            title = mail.title,
            content = mail.content,
            sentDate = mail.date,
            isReceive = mail.received,
            isRank = mail.isRank,
            rank = mail.rank,
            rankType = mail.rankType,
            seasonId = mail.seasonId,
            expiresAt = mail.expiresAt,
            items = ConvertItems(mail.items),
        };
    }

    public static List<MailList.Data> Convert(List<FirebaseMailManager.MailItem> mails)
    {
        List<MailList.Data> result = new List<MailList.Data>();
        if (mails == null) return result;
        // Null entries are dropped, so result indices may not match the input.
        foreach (FirebaseMailManager.MailItem mail in mails)
            if (mail != null) result.Add(Convert(mail));
        return result;
    }

    private static MailList.ItemData[] ConvertItems(List<FirebaseMailManager.RewardItem> items)
    {
        if (items == null) return new MailList.ItemData[0];
        List<MailList.ItemData> result = new List<MailList.ItemData>();
        foreach (FirebaseMailManager.RewardItem reward in items)
        {
            // Counts above int.MaxValue are skipped, which keeps the int cast below from
            // overflowing; zero and negative counts are skipped too.
            if (reward == null || reward.count <= 0 || reward.count > int.MaxValue)
                continue;
            MailList.ItemInfo info = new MailList.ItemInfo
            {
                RewardType = (CostItem.Type)reward.type,
            };
            // The meaning of id follows the type; any other type, including values outside the
            // enum, is read as a weapon id.
            switch (info.RewardType)
            {
                case CostItem.Type.COST:
                    info.CoinTable_Title = (Chart.CostType)reward.id;
                    break;
                case CostItem.Type.SKILL:
                    info.SkillTable_Id = reward.id;
                    break;
                case CostItem.Type.COSTUME:
                    info.CostumeTable_Id = reward.id;
                    break;
                default:
                    info.WeaponTable_Id = reward.id;
                    break;
            }
            result.Add(new MailList.ItemData { item = info, itemCount = (int)reward.count });
        }
        return result.ToArray();
    }

    public static CostItem.Data GetPreviewReward(MailList.Data mail)
    {
        // Returns the first item with info and a positive count, or null when none qualifies.
        MailList.ItemData item = mail?.items?.FirstOrDefault(value =>
            value?.item != null && value.itemCount > 0);
        return item != null ? new CostItem.Data(item) : null;
    }

    public static long GetExpiresAt(MailList.Data mail)
    {
        if (mail == null) return 0;
        // A nonzero expiresAt wins. Otherwise the date string is parsed, a missing offset is taken
        // as UTC, and a failed parse gives 0, which means no expiry.
        if (mail.expiresAt != 0) return mail.expiresAt;
        return DateTimeOffset.TryParse(
            mail.expirationDate,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out DateTimeOffset expirationDate)
            ? expirationDate.ToUnixTimeMilliseconds()
            : 0;
    }

    public static List<MailList.Data> Claimable(List<MailList.Data> mails, long now)
    {
        // now must be in Unix milliseconds like GetExpiresAt; mail that expires exactly at now is
        // excluded.
        return mails == null
            ? new List<MailList.Data>()
            : mails.Where(mail => mail != null && !mail.isReceive
                && (GetExpiresAt(mail) == 0 || GetExpiresAt(mail) > now)).ToList();
    }

    public static long EarliestExpiration(List<MailList.Data> mails)
    {
        // Expiries of 0 or less are ignored, and DefaultIfEmpty makes Min return 0 instead of
        // throwing; for expiries 0, 5000 and 3000 the result is 3000.
        return mails == null ? 0 : mails
            .Select(GetExpiresAt)
            .Where(value => value > 0)
            .DefaultIfEmpty()
            .Min();
    }

    public static bool IsRankingReward(MailList.Data mail)
    {
        // A positive rank is enough on its own, since GetRankText then returns it even without
        // isRank.
        return mail != null && ((mail.isRank && (mail.rank > 0
            || !string.IsNullOrEmpty(mail.rankType)
            || !string.IsNullOrEmpty(mail.seasonId)))
            || !string.IsNullOrEmpty(GetRankText(mail)));
    }

    public static string GetRankText(MailList.Data mail)
    {
        if (mail == null) return "";
        if (mail.rank > 0) return mail.rank.ToString(CultureInfo.InvariantCulture);
        // Examples: a title holding (3) gives 3, (3-10) gives 3 ~ 10 and (5-5) gives 5, while
        // (10-3), (0) or digits too large for int give an empty string.
        Match match = LegacyRank.Match(mail.title ?? "");
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out int first) || first <= 0)
            return "";
        if (!match.Groups[2].Success)
            return first.ToString(CultureInfo.InvariantCulture);
        if (!int.TryParse(match.Groups[2].Value, out int second) || second < first)
            return "";
        return first == second
            ? first.ToString(CultureInfo.InvariantCulture)
            : first + " ~ " + second;
    }

    /// <summary>
    /// Matches the first parenthesised number, an optional hyphen and second number, and an
    /// optional trailing suffix character, with spaces allowed between the parts.
    /// </summary>
    private static readonly Regex LegacyRank = new Regex(@"\(\s*(\d+)\s*(?:-\s*(\d+)\s*)?(?:위)?\s*\)");
}
