/*
 * A CustomList specialization holding EventMinigameInfo entries.
 */
using static Chart;

public class EventMinigameBlockList : CustomList<EventMinigameInfo>
{
}
