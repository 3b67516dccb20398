/*
 * A CustomList over Chart.ShopInfo entries that adds no members of its own.
 */
using UnityEngine;
using UnityEngine.UI;

public class TimeEventList : CustomList<Chart.ShopInfo>
{

}
