/*
 * Keeps each artifact's level and count in three parallel arrays built from the distinct ids of
 * the "Artifact" chart. Every accessor finds its slot with Array.IndexOf on Id and reads or writes
 * that position in Level or Count, so an id not in Id gives index -1 and the access throws.
 * Levelup and Charge save at once, while SetLevel, SetCount and Use only change memory.
 */
using System;
using System.Linq;
using static Chart;
using LitJson;

namespace User
{
	public class ArtifactData : UserData
	{ 
		public double[] Count;
		public int[] Id;
		public int[] Level;

		public override UserData Create(string name)
		{
			tableName = name;

			if (Singleton<DataManager>.HasInstance)
			{
				// Distinct keeps one slot per id even when several chart rows share it; without a
				// DataManager instance the arrays are not created here.
				int[] ids = Singleton<DataManager>.Instance.GetChart<ArtifactTable>("Artifact").rows.Select(x => x.ArtifactTable_Id).Distinct().ToArray();
				Id = ids.Length.CreateInitializedIntArray(0);
				Level = ids.Length.CreateInitializedIntArray(0);
				Count = ids.Length.CreateInitializedDoubleArray(0);

				for (int i = 0; i < ids.Length; ++i)
					Id.SetIntArrayValue(i, ids[i]);
			}

			return this;
		}

		public override Param GetParam()
		{
			Param param = new Param();
			param.Add("Id", Id.ToPlainValues());
			param.Add("Level", Level.ToPlainValues());
			param.Add("Count", Count.ToPlainValues());

			return param;
		}

		public void Levelup(int id)
		{
			++Level[Array.IndexOf(Id, id)];

			SaveData(false, true);
		}

		public int GetLevel(int id)
		{
			return Level[Array.IndexOf(Id, id)];
		}

		public double GetCount(int id)
		{
			return Count[Array.IndexOf(Id, id)];
		}

		public void SetCount(int id, double amount)
		{
			Count[Array.IndexOf(Id, id)] = amount;
		}

		public bool Use(int id, double val)
		{
			// Check and subtraction use the same slot, so for a count of 5, Use(id, 3) leaves 2
			// and returns true, and Use(id, 6) changes nothing and returns false.
			if (Count[Array.IndexOf(Id, id)] >= val)
			{
				Count[Array.IndexOf(Id, id)] -= val;
				return true;
			}

			return false;
		}

		public void Charge(int id, double count)
		{
			Count[Array.IndexOf(Id, id)] += WholeAmount.Floor(count);

			SaveData(false, true);
		}

		public void SetLevel(int id, int level)
		{
			Level[Array.IndexOf(Id, id)] = level;
		}
	}
}
