/*
 * Binds the generic custom list to reward history entries for display.
 */
using User;

public class RewardHistoryList : CustomList<RewardHistoryInfo>
{
}
