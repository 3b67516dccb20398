/*
 * List of growth option chart rows shown by OptionRateListItem.
 */
using UnityEngine;

public class OptionRateList : CustomList<Chart.GrowthOptionInfo>
{
    
}
