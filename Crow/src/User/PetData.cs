using System;
using System.Linq;
using static Chart;

namespace User
{
	/// <summary>
	/// Spirit (pet) levels, stored in the "FlameData" table. Id and Level are parallel arrays in
	/// SpiritStat chart order; level 0 means the pet is not bought yet. EquipmentId is the equipped
	/// pet, 0 when none is equipped.
	/// </summary>
	public class PetData : UserData
	{
		public int[] Id;
		public int[] Level;
		public int EquipmentId;

		public override UserData Create(string name)
		{
			tableName = name;

			// Without a DataManager instance the arrays stay null.
			if (Singleton<DataManager>.HasInstance)
			{
				int[] ids = Singleton<DataManager>.Instance.GetChart<PetTable>("SpiritStat").rows.Select(x => x.Spirit_Id).ToArray();
				Id = ids.Length.CreateInitializedIntArray(0);
				Level = ids.Length.CreateInitializedIntArray(0);

				for (int i = 0; i < ids.Length; ++i)
					Id.SetIntArrayValue(i, ids[i]);
			}

			return this;
		}

		public void Levelup(int id)
		{
			++Level[Array.IndexOf(Id, id)];

			SaveData(false, true);
		}

		/// <summary>
		/// An unknown id, such as EquipmentId 0 when nothing is equipped, returns 0.
		/// </summary>
		public int GetLevel(int id)
		{
			int index = Array.IndexOf(Id, id);
			return index < 0 ? 0 : Level[index];
		}

		public void SetLevel(int id, int level)
		{
			Level[Array.IndexOf(Id, id)] = level;
		}
	}
}
