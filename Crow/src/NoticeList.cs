/*
 * List of notice entries shown by NoticeListItem.
 */
using UnityEngine;

public class NoticeList : CustomList<BackendCustom.NoticeData>
{
}
