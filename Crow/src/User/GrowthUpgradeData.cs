/*
 * Keeps one level per growth upgrade id in two parallel arrays. Create fills Id from the
 * DataManager's upgrade id list. Levelup and SetLevel find a slot with Array.IndexOf on Id and
 * change the matching Level entry. GetParam sends an array only when its plain values differ from
 * the snapshot that RegistData stored. Levelup and Reset end in SaveData(false, true); SetLevel
 * leaves saving to the caller.
 */
using static Chart;
using LitJson;
using System;
using System.Linq;

namespace User
{
    /// <summary>
    /// Id and Level are parallel arrays of equal length. Level[i] is the level of upgrade Id[i].
    /// </summary>
    public class GrowthUpgradeData : UserData
    {
        public int[] Id;
        public int[] Level;

        public override UserData Create(string name)
        {
            tableName = name;

            // Without a DataManager instance, both arrays stay null.
            if (Singleton<DataManager>.HasInstance)
            {
                int[] ids = Singleton<DataManager>.Instance.GetGrowthUpgradeIds();
                Id = ExtensionMethods.CreateInitializedIntArray(ids.Length, 0);
                Level = ExtensionMethods.CreateInitializedIntArray(ids.Length, 0);

                // Only Id receives the chart ids here, so a new save starts every upgrade at the 0
                // that was passed when Level was created.
                for (int i = 0; i < ids.Length; i++)
                {
                    Id.SetIntArrayValue(i, ids[i]);
                }
            }

            return this;
        }
        public override void RegistData()
        {
            // These snapshots are what GetParam compares against. A later change to Id or Level is
            // sent only if its plain values differ from them.
            Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Id", Id.ToPlainValues());
            Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Level", Level.ToPlainValues());
        }

        public override Param GetParam()
        {
            Param originParam = new Param();
            if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "Id", Id.ToPlainValues()))
            {
                originParam.Add("Id", Id.ToPlainValues());
            }
            if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "Level", Level.ToPlainValues()))
            {
                originParam.Add("Level", Level.ToPlainValues());
            }
            return originParam;
        }

        public void Levelup(Stat stat)
        {
            int growthUpgradeId = Singleton<DataManager>.Instance.GetGrowthUpgradeId(stat);
            // An id missing from Id gives index -1, and the array indexer throws.
            Level[Array.IndexOf(Id, growthUpgradeId)]++;
            SaveData(false, true);
        }

        public void Levelup(Stat stat, int count)
        {
            int growthUpgradeId = Singleton<DataManager>.Instance.GetGrowthUpgradeId(stat);
            // count is added as given, so a negative count lowers the level.
            Level[Array.IndexOf(Id, growthUpgradeId)] += count;
            SaveData(false, true);
        }

        public int GetLevel(int id)
        {
            // An unknown id throws here too, instead of returning 0.
            return Level[Array.IndexOf(Id, id)];
        }

        public int GetTotalLevel()
        {
            // LINQ Sum throws on a null array, so this fails after a Create that ran without a
            // DataManager.
            return Level.Sum(x => x);
        }

        /// <summary>
        /// Levels go to 0; ids are kept.
        /// </summary>
        public void Reset()
        {
            for(int i = 0; i < Level.Length; i++)
            {
                Level[i] = 0;
            }
            SaveData(false, true);
        }


        /// <summary>
        /// Unlike Levelup, this does not call SaveData.
        /// </summary>
        public void SetLevel(int id, int level)
        {
            Level[Array.IndexOf(Id, id)] = level;
        }
    }
}
