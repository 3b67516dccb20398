/*
 * Per-buff values that BuffListItem draws: stat and value, level, experience progress and timer
 * fields.
 */
using System;
using static Chart;

public class BuffList : CustomList<BuffList.Data>
{
    public class Data
    {
        public int id;
        public Stat statType;
        public double statValue;

        public int level;

        public int currentExp;
        public int needExp;

        public int remainTime;
        public DateTime endTime;
    }
}
