/*
 * Containers for parsed notices: one holds an array of rows, the other a single row.
 */
using UnityEngine;

namespace BackendCustom
{
    public class NoticeListData
    {
        public NoticeData[] rows;
    }
    public class NoticeOneData
    {
        public NoticeData row;
    }
}
