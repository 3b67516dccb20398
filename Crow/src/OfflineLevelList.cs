/*
 * List of offline reward chart rows; the nested Data has no fields and ignores its constructor
 * argument.
 */
using UnityEngine;

public class OfflineLevelList : CustomList<Chart.OfflineRewardInfo>
{
    public class Data
    {
        public Data()
        {
        }

        public Data(Chart.OfflineRewardInfo info)
        {
            
        }
    }
}
