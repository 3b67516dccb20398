/*
 * Row model for event shop lists: an id, a count and the EventShopInfo shown.
 */
using static Chart;

public class EventShopList : CustomList<EventShopList.Data>
{
    public class Data
    {
        public int id;
        public int count;
        public EventShopInfo info;
    }
}
