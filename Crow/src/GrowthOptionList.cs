/*
 * Builds and shows growth option slots. Data holds one slot: it is copied from an OptionData or
 * rolled from a GrowthOptionInfo, first for a grade and then for a value inside that grade's
 * bounds. GrowthOptionListItem.SetData turns a Data into UI. An empty slot (Stat.None) shows
 * placeholder text, plus an unlock requirement when it is closed. A filled slot shows its grade
 * colour, lock state and value range, read from the "JobPossesionGacha" chart. PressComplete
 * passes the action on to DataManager.CompleteLevelup.
 */
using static Chart;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using User;

public class GrowthOptionList : CustomList<GrowthOptionList.Data>
{
    public class Data
    {
        /// <summary>
        /// Slot index. SetData uses it only to look up the unlock requirement of a closed empty
        /// slot.
        /// </summary>
        public int idx;
        public int grade;
        public Chart.Stat stat;
        public double value;
        public bool isLock;
        /// <summary>
        /// SetData reads this only when stat is Stat.None.
        /// </summary>
        public bool isClose;
        public string range;
        
        public Data() { }

        /// <summary>
        /// Copies stat, grade, value and lock from the option. idx and isClose keep their defaults,
        /// so the caller sets them afterwards.
        /// </summary>
        public Data(OptionData option)
        {
            stat = option.id;
            grade = option.grade;
            value= option.value;
            isLock= option.isLock;
        }

        /// <summary>
        /// Grades are tried from highest to lowest, each with its percent divided by openSlot. The
        /// first hit wins, and grade 1 is used when none hits.
        /// </summary>
        public Data(Chart.GrowthOptionInfo info, int openSlot = 1)
        {
            // The loop variable shadows this field, which is why the hit writes this.grade. For
            // example, with three percents, indices 2, 1 and 0 try grades 3, 2 and 1 in that
            // order.
            grade = 1;
            for (var grade = info.Possesion_Value_Percent.Length - 1; grade >= 0; grade--)
            {
                if (Rand.Percent(info.Possesion_Value_Percent[grade] / openSlot))
                {
                    this.grade = grade + 1;
                    break;
                }
            }

            // After the loop this is the field grade. Grade g draws between Possesion_Value[g-1]
            // and Possesion_Value[g]; the last grade has no upper entry and uses its fixed value.
            if (info.Possesion_Value.Length > grade)
                value = UnityEngine.Random.Range(info.Possesion_Value[grade - 1], info.Possesion_Value[grade]);
            else
                value = info.Possesion_Value[grade - 1];
        }
    }
}

public class GrowthOptionListItem : ListItem<GrowthOptionList.Data>
{
    [SerializeField] Text gradeText;

    [SerializeField] StatAbilityListItem statItem;
    [SerializeField] Image frameSprite;
    [SerializeField] Text statText;
    [SerializeField] Text statValText;
    [SerializeField] Text rangeText;
    [SerializeField] GameObject statLockObj;
    [SerializeField] GameObject closeObj;
    [SerializeField] Text closeText;

    [SerializeField] Image listFrame;
    [SerializeField] Color frameColorDefault;
    [SerializeField] Color frameColorLock;
    const string rangeFormat = "({0}%~{1}%)";

    public override void SetData(GrowthOptionList.Data data)
    {
        base.SetData(data);

        // Built on both paths but passed to statItem only for a filled slot.
        var statData = new StatAbilityList.Data();
        statData.type = data.stat;
        statData.value = data.value;


        // Stat.None marks an empty slot. A closed slot also shows the unlock requirement for its
        // index.
        if(data.stat == Stat.None)
        {
            if (statValText != null)
                statValText.text = "";
            if (data.isClose)
            {
                if (closeObj != null)
                    closeObj.SetActive(true);
                if(closeText!=null)
                    closeText.text = string.Format(TextManager.Get("Growth/Job_Possesion/Unlock/JobStage_Step"), Singleton<DataManager>.Instance.NeedUnlockOptionSlot(data.idx));

                    
            }
            else
            {
                if(closeObj!=null)
                    closeObj.SetActive(false);
            }
            // Text, colours, lock icon, frame, grade label and range are all reset here. Without
            // this, values from an earlier SetData on this item would stay visible on an empty
            // slot.
            statText.text = TextManager.Get("Growth/Job_Possesion/Option/Info");
            if (frameSprite != null)
                frameSprite.color = Color.white;
            statText.color = Color.white;
            if(statLockObj!=null)
                statLockObj.SetActive(false);
            if (listFrame != null)
                listFrame.color = frameColorDefault;

            if (gradeText != null)
                gradeText.gameObject.SetActive(false);

            if (rangeText != null)
                rangeText.text = "";
        }
        else
        {
            // Only a filled slot updates statItem. An empty slot leaves whatever it last showed.
            statItem.SetData(statData);
            if (closeObj != null)
                closeObj.SetActive(false);

            // One grade lookup supplies both the colour for the frame, stat text and label and the
            // label's text.
            var gradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(data.grade);
            if (frameSprite != null)
                frameSprite.color = gradeInfo.color;
            statText.color = gradeInfo.color;
            if(statLockObj!=null)
                statLockObj.SetActive(data.isLock);

            if (listFrame != null)
                listFrame.color = data.isLock ? frameColorLock : frameColorDefault;

            if (gradeText != null)
            {
                gradeText.gameObject.SetActive(true);
                gradeText.text = gradeInfo.text;
                gradeText.color = gradeInfo.color;
            }


            if (rangeText != null)
            {
                // The chart row whose PossesionList equals this slot's stat. Its Possesion_Value
                // supplies the range bounds.
                var statInfo = DataManager.Instance.GetChart<GrowthOptionTable>("JobPossesionGacha").rows.SingleOrDefault(x => x.PossesionList == data.stat);
                // Same bounds as the roll. With values [1,3,5], grade 2 shows "(3%~5%)" and grade
                // 3 shows "(5%~5%)".
                rangeText.text = string.Format(rangeFormat, statInfo.Possesion_Value[data.grade - 1], statInfo.Possesion_Value.Length > data.grade ? statInfo.Possesion_Value[data.grade] : statInfo.Possesion_Value.Last());
            }
        }
    }

    public void PressComplete()
    {
        // Only forwards to DataManager. The item keeps no state of its own for this.
        DataManager.Instance.CompleteLevelup();
    }
}
