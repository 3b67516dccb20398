/*
 * Two user-data tables keep parallel arrays of growth ids and levels, one for the growth-level
 * list and one for the growth-high list. Create takes the ids from DataManager and starts every
 * level at zero. RegistData hands both columns to DataManager, and GetParam adds a column only
 * when DataManager's IsChangeUserData returns true for it. Levelup, GetLevel and SetLevel find the
 * level slot by the id's position in Id, so both arrays must keep the same length and order.
 */
using System;
using static Chart;

namespace User
{
	public class GrowthLevelData : UserData
	{
		#region Field

		/// <summary>
		/// Parallel to Level: Level[i] is the level of the growth entry whose id is Id[i].
		/// </summary>
		public int[] Id;
		public int[] Level;

		#endregion //Field

		#region Function

		public override UserData Create(string name)
		{
			this.tableName = name;
			// With no DataManager instance, Id and Level keep whatever values they already had.
			if (Singleton<DataManager>.HasInstance)
			{
				int[] ids = Singleton<DataManager>.Instance.GetGrowthLevelIds();
				// Both arrays take the id count, so three ids give Id and Level of length 3, with
				// every level starting at 0.
				this.Id = ExtensionMethods.CreateInitializedIntArray(ids.Length, 0);
				this.Level = ExtensionMethods.CreateInitializedIntArray(ids.Length, 0);
				for (int i = 0; i < ids.Length; i++)
				{
					this.Id.SetIntArrayValue(i, ids[i]);
				}
			}

			// Registers the current arrays as the baseline that GetParam compares against.
			return this;
		}

		public override void RegistData()
		{
			Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Id", this.Id.ToPlainValues());
			Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Level", this.Level.ToPlainValues());
		}

		public override Param GetParam()
		{
			Param param = new Param();
			// Each column is checked on its own, so the result holds zero, one or both columns.
			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "Id", this.Id.ToPlainValues()))
				param.Add("Id", this.Id.ToPlainValues());
			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "Level", this.Level.ToPlainValues()))
				param.Add("Level", this.Level.ToPlainValues());
			return param;
		}

		#endregion //Function

		#region Get/Set
		public void Levelup(Stat stat)
		{
			int id = Singleton<DataManager>.Instance.GetGrowthLevelId(stat);
			// Array.IndexOf returns -1 for an id missing from Id, and Level[-1] throws
			// IndexOutOfRangeException.
			this.Level[Array.IndexOf(this.Id, id)]++;
			// The new level is saved right after the increment.
			this.SaveData(false, true);
		}
		public void Levelup(Stat stat, int count)
		{
			int id = Singleton<DataManager>.Instance.GetGrowthLevelId(stat);
			this.Level[Array.IndexOf(this.Id, id)] += count;
			this.SaveData(false, true);
		}
		public int GetLevel(int id)
		{
			return this.Level[Array.IndexOf(this.Id, id)];
		}
		public void SetLevel(int id, int level)
		{
			// Unlike Levelup, this setter does not call SaveData.
			this.Level[Array.IndexOf(this.Id, id)] = level;
		}
		#endregion //Get/Set
	}

	/// <summary>
	/// Same layout as GrowthLevelData, but its ids come from GetGrowthHighIds and GetGrowthHighId.
	/// </summary>
	public class GrowthHighData : UserData
	{
		#region Field

		public int[] Id;
		public int[] Level;

		#endregion //Field

		#region Function

		public override UserData Create(string name)
		{
			this.tableName = name;
			if (Singleton<DataManager>.HasInstance)
			{
				int[] ids = Singleton<DataManager>.Instance.GetGrowthHighIds();
				this.Id = ExtensionMethods.CreateInitializedIntArray(ids.Length, 0);
				this.Level = ExtensionMethods.CreateInitializedIntArray(ids.Length, 0);
				for (int i = 0; i < ids.Length; i++)
				{
					this.Id.SetIntArrayValue(i, ids[i]);
				}
			}

			return this;
		}

		public override void RegistData()
		{
			Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Id", this.Id.ToPlainValues());
			Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Level", this.Level.ToPlainValues());
		}

		public override Param GetParam()
		{
			Param param = new Param();
			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "Id", this.Id.ToPlainValues()))
				param.Add("Id", this.Id.ToPlainValues());
			if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "Level", this.Level.ToPlainValues()))
				param.Add("Level", this.Level.ToPlainValues());
			return param;
		}

		#endregion //Function

		#region Get/Set
		public void Levelup(Stat stat)
		{
			int id = Singleton<DataManager>.Instance.GetGrowthHighId(stat);
			this.Level[Array.IndexOf(this.Id, id)]++;
			this.SaveData(false, true);
		}
		public void Levelup(Stat stat, int count)
		{
			int id = Singleton<DataManager>.Instance.GetGrowthHighId(stat);
			// count is added unchecked, so a negative count lowers the level.
			this.Level[Array.IndexOf(this.Id, id)] += count;
			this.SaveData(false, true);
		}
		public int GetLevel(int id)
		{
			return this.Level[Array.IndexOf(this.Id, id)];

		}
		public void SetLevel(int id, int level)
		{
			this.Level[Array.IndexOf(this.Id, id)] = level;
		}
		#endregion //Get/Set
	}
}
