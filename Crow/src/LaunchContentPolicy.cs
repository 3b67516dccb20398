/*
 * Decides which content and shop entries the launch build allows. Scout content needs app review
 * mode off and lock info from DataManager. Stage auto-move content and its two shop entries follow
 * IsStageAutoMoveEnabled.
 */
using static Chart;

/// <summary>First-release content locks.</summary>
public static class LaunchContentPolicy
{
    /// <summary>
    /// Because this is true, every non-Scout category and every shop id is enabled.
    /// </summary>
    public static bool IsStageAutoMoveEnabled => true;

    public static bool IsContentEnabled(ContentsCategory category, ContentsSubCategory subCategory)
    {
        if (category == ContentsCategory.Scout)
        {
            return !AppReviewMode.IsEnabled && DataManager.HasInstance && DataManager.Instance.GetContentsLockInfo(category, subCategory) != null;
        }
        return IsStageAutoMoveEnabled || category != ContentsCategory.Stage || subCategory != ContentsSubCategory.StageMoveAuto;
    }

    public static bool IsShopEnabled(int shopTableId) => IsStageAutoMoveEnabled || !IsStageAutoMoveShop(shopTableId);

    /// <summary>Shop entries that belong to the stage auto-move feature.</summary>
    public static bool IsStageAutoMoveShop(int shopTableId) => shopTableId == 1110 || shopTableId == 1111;
}
