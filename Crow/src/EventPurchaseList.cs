/*
 * Event purchase list whose items are bound to chart purchase-info rows.
 */
using UnityEngine;
using UnityEngine.UI;

public class EventPurchaseList : CustomList<Chart.EventPurchaseInfo>
{
}
