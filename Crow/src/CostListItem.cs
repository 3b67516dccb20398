/// <summary>
/// List item for CostItem.Data that adds nothing to ListItem.
/// </summary>
public class CostListItem : ListItem<CostItem.Data>
{
}
