using static Chart;

namespace User
{
	/// <summary>
	/// Summon progress of one summon type. count is the total number of summons, currentCount the
	/// exp not yet spent on level rewards, receiveLevel the highest reward step claimed. The ad
	/// fields hold today's ad summons, all ad summons ever, and the last ad time (ToAll text).
	/// </summary>
	public class GachaInfo
	{
		public int level = 1;
		public double count;
		public double currentCount;
		public int receiveLevel;
		public int adsCount;
		public int adsTotalCount;
		public string adsPlayTime;
	}

	/// <summary>
	/// One GachaInfo field per summon type, so each is stored as its own column.
	/// </summary>
	public class GachaData : UserData
	{
		public GachaInfo Weapon = new GachaInfo();
		public GachaInfo Core = new GachaInfo();
		public GachaInfo Skill = new GachaInfo();
		public GachaInfo Ring = new GachaInfo();
		public GachaInfo Costume = new GachaInfo();
		public GachaInfo Artifact = new GachaInfo();

		/// <summary>
		/// Returns the stored object itself, so changes made through it are saved with the table.
		/// A type without a summon returns null.
		/// </summary>
		public GachaInfo GetInfo(GachaType type)
		{
			switch (type)
			{
				case GachaType.Weapon: return Weapon;
				case GachaType.Core: return Core;
				case GachaType.Skill: return Skill;
				case GachaType.Ring: return Ring;
				case GachaType.Costume: return Costume;
				case GachaType.Artifact: return Artifact;
			}
			return null;
		}

		/// <summary>
		/// Each summoned item counts once toward the total and as one exp.
		/// </summary>
		public void Gacha(GachaType type, int count)
		{
			var info = GetInfo(type);
			info.count += count;
			info.currentCount += count;

			SaveData();
		}

		/// <summary>
		/// An ad summon also counts one ad for today and in total, and stamps the ad time.
		/// </summary>
		public void GachaAds(GachaType type, int count)
		{
			var info = GetInfo(type);
			info.adsCount++;
			info.adsTotalCount++;
			info.adsPlayTime = Singleton<ACManager>.Instance.dateTimeUtc.ToAll();

			Gacha(type, count);
		}

		/// <summary>
		/// Does not save; the caller saves after the claim.
		/// </summary>
		public void Levelup(GachaType type)
		{
			GetInfo(type).level++;
		}

		/// <summary>
		/// Pays the exp of the claimed step. The step claimed is the one after the current level,
		/// so receiveLevel becomes level + 1. Does not save.
		/// </summary>
		public void ReceiveReward(GachaType type, double exp)
		{
			var info = GetInfo(type);
			info.currentCount -= exp;
			info.receiveLevel = info.level + 1;
		}
	}
}
