/*
 * Holds one potential option line of a knight part. It is built either from a saved option, with
 * potenId found by part type and stat in the KnightPartsPoten chart, or by a fresh random roll of
 * grade and value from a GrowthOptionInfo row.
 */
using System;
using System.Linq;
using static Chart;
using Newtonsoft.Json;
using UnityEngine;
using User;

public class KnightPartsPotenList : CustomList<KnightPartsPotenList.Data>
{
    public class Data
    {
        public int potenId;     // 부품 파일의 idx Key값만 따온 데이터
        
        public int idx;         // 장비에 부여 된 옵션 idx값
        public int grade;       // 옵션 부여시 생성 된 등급
        public Chart.Stat stat;       // 옵션 부여시 생성 된 스탯
        public double value;     // 옵션 부여시 생성 된 수치

        public bool isLock;
        public bool isClose;

        public string range;
        
        public Data()
        {

        }

        public Data(User.OptionData option, KnightPartsType type)
        {
            // Requires exactly one chart row with this part type and stat: with none, reading the
            // id of the null result throws, and SingleOrDefault throws on duplicates.
            potenId = Singleton<DataManager>.Instance.GetChart<KnightPartsPotenTable>("KnightPartsPoten").rows.Where(x => x.Parts_Type == type && x.PossesionList == option.id).SingleOrDefault().KnightPartsPotenTable_Id;
            stat = option.id;
            grade = option.grade;
            value = option.value;
            
            isLock = option.isLock;
        }

        public Data(GrowthOptionInfo info, int openSlot = 1)
        {
            grade = 1;
            // Tries grades from highest to lowest, passing each grade's percent divided by
            // openSlot to Rand.Percent, and keeps the first that succeeds; grade stays 1 if none
            // does. With openSlot 2, a 30 percent entry is tested as 15.
            for (int i = info.Possesion_Value_Percent.Length - 1; i >= 0; i--)
            {
                if (Rand.Percent(info.Possesion_Value_Percent[i] / openSlot))
                {
                    grade = i + 1;
                    break;
                }
            }

            // The value is a random float from this grade's bound to the next, e.g. bounds [1, 3,
            // 6] and grade 2 give a value between 3 and 6; the top grade has no next bound and
            // takes its own bound exactly.
            if (info.Possesion_Value.Length > grade)
            {
                value = UnityEngine.Random.Range((float)info.Possesion_Value[grade - 1], (float)info.Possesion_Value[grade]);
            }
            else
            {
                value = info.Possesion_Value[grade - 1];
            }
        }
    }
}
