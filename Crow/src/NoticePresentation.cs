/*
 * Text helpers for notices: builds whitespace-collapsed, length-capped summaries and checks
 * whether two notice items carry the same reward version.
 */
using System.Text;

public static class NoticePresentation
{
    public static string LocalizedSummary(string summary, string content, int maxLength = 100)
    {
        string source = string.IsNullOrWhiteSpace(summary) ? content : summary;
        // The chosen key is localized first, then passed as content with a null summary so Summary
        // uses it.
        return Summary(null, TextManager.Get(source), maxLength);
    }

    public static bool SameRewardVersion(FirebaseNoticeManager.NoticeItem expected, FirebaseNoticeManager.NoticeItem current)
    {
        // Both items must have a reward, and a match needs the same notice id, reward type, id,
        // count and date range.
        return expected != null
            && current != null
            && expected.noticeId == current.noticeId
            && expected.hasReward
            && current.hasReward
            && expected.reward != null
            && current.reward != null
            && expected.reward.type == current.reward.type
            && expected.reward.id == current.reward.id
            && expected.reward.count == current.reward.count
            && expected.startDate == current.startDate
            && expected.endDate == current.endDate;
    }

    public static string Summary(string summary, string content, int maxLength = 100)
    {
        string source = string.IsNullOrWhiteSpace(summary) ? content : summary;
        if (string.IsNullOrWhiteSpace(source) || maxLength < 1)
        {
            return string.Empty;
        }

        var normalized = new StringBuilder();
        var needsSpace = false;
        var value = source.Trim();
        for (int i = 0; i < value.Length; i++)
        {
            var character = value[i];
            if (char.IsWhiteSpace(character))
            {
                // Whitespace only marks a pending space, so any run collapses to one space and
                // none is added before the first character.
                needsSpace = normalized.Length > 0;
                continue;
            }

            if (needsSpace)
            {
                normalized.Append(' ');
            }

            normalized.Append(character);
            needsSpace = false;
        }

        if (normalized.Length <= maxLength)
        {
            return normalized.ToString();
        }

        // Example: maxLength 5 on "ab cd ef" keeps "ab cd" and returns "ab cd…". If the last kept
        // char is a high surrogate, the cut moves back one so the pair is not split.
        int cut = maxLength;
        if (char.IsHighSurrogate(normalized[cut - 1]))
        {
            cut--;
        }

        // The ellipsis is added after the cut, so the result can be one character longer than
        // maxLength.
        return normalized.ToString(0, cut).TrimEnd() + "…";
    }
}
