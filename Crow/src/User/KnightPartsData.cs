/*
 * Keeps a player's knight parts: per-table-row open counts, unopened box counts for the three part
 * types, the owned parts as parallel lists, their potential options and equip presets. It is built
 * either empty from the KnightParts chart by Create or from saved JSON by the constructor, and
 * GetDatas turns the parallel lists into a cached list of KnightPartsList.Data objects that most
 * other methods read and change. Mutating methods update both the cache and the parallel lists,
 * then call SaveData. GetParam sends only the fields that IsChangeUserData flags against the
 * values registered by RegistData, and GetStat totals one stat over the parts in the active
 * preset.
 */
using static Chart;
using LitJson;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace User
{
  public class KnightPartsData : UserData
  {
    /// <summary>
    /// Distinct KnightPartsTable_Id values from the chart, parallel to Count: Count[i] is how many
    /// parts of row Ids[i] have been opened, and it drives the generated unique ids.
    /// </summary>
    public int[] Ids;
    public int[] Count;
    /// <summary>
    /// Unopened boxes per part type, raised by Charge and lowered by OpenBox.
    /// </summary>
    public int HasCountHelmet;
    public int HasCountArmor;
    public int HasCountGuntlet;
    /// <summary>
    /// HasIds, HasSourceIds, HasLevels, HasBonusSkillValue and HasLocks are parallel, one entry per
    /// owned part at the same index, so every add, remove or reorder must touch all five together.
    /// </summary>
    public List<int> HasIds;
    public List<int> HasSourceIds;
    public List<int> HasLevels;
    public List<double> HasBonusSkillValue;
    public List<bool> HasLocks;
    /// <summary>
    /// Potential options keyed by owned part id rather than by list index, so Sort does not need to
    /// reorder it.
    /// </summary>
    public Dictionary<int, OptionData[]> HasPotential;
    /// <summary>
    /// Preset[p][slot] holds an owned part id, or 0 for an empty slot; the slot is the part type
    /// minus one.
    /// </summary>
    public int[][] Preset;
    /// <summary>
    /// One-based number of the active preset; every preset lookup subtracts one from it.
    /// </summary>
    public int PresetNumber;
    /// <summary>
    /// Cache of owned parts built lazily by GetDatas; null until then.
    /// </summary>
    private List<KnightPartsList.Data> datas;

    public override UserData Create(string name)
    {
      this.tableName = name;
      Debug.Log("KnightPartsData.Create   " + name + " | " + Singleton<DataManager>.Instance.GetChart<KnightPartsTable>("KnightParts"));
      List<int> tableIds = new List<int>();
      // Distinct guards against the chart listing one id on several rows, which would otherwise
      // give duplicate Ids entries.
      foreach (int partsId in Singleton<DataManager>.Instance.GetChart<KnightPartsTable>("KnightParts").rows.Select(x => x.KnightPartsTable_Id).Distinct())
        tableIds.Add(partsId);
      int[] array = tableIds.ToArray();
      this.Ids = ExtensionMethods.CreateInitializedIntArray(array.Length, 0);
      for (int index = 0; index < array.Length; ++index)
        ExtensionMethods.SetIntArrayValue(this.Ids, index, array[index]);
      // Count starts at zero for every id, so the first generated unique id for each type ends in
      // 1.
      this.Count = ExtensionMethods.CreateInitializedIntArray(array.Length, 0);
      this.HasIds = new List<int>();
      this.HasSourceIds = new List<int>();
      this.HasLevels = new List<int>();
      this.HasBonusSkillValue = new List<double>();
      this.HasLocks = new List<bool>();
      this.HasPotential = new Dictionary<int, OptionData[]>();
      // Three presets of three slots each, all empty, with preset 1 active.
      this.Preset = new int[3][];
      this.PresetNumber = 1;
      for (int index = 0; index < this.Preset.Length; ++index)
        this.Preset[index] = ExtensionMethods.CreateInitializedIntArray(3, 0);
      return this;
    }

    public KnightPartsData()
    {
    }

    public KnightPartsData(JsonData json, string tableName)
    {
      this.tableName = tableName;
      // A missing key falls back to an empty array or list, so later code never meets a null
      // collection.
      this.Ids = Util.AddJsonData(this.Ids, json, "Ids") ?? ExtensionMethods.CreateInitializedIntArray(0, 0);
      this.Count = Util.AddJsonData(this.Count, json, "Count") ?? ExtensionMethods.CreateInitializedIntArray(0, 0);
      JsonData helmetCountJson = Util.JField(json, "HasCountHelmet");
      JsonData armorCountJson = Util.JField(json, "HasCountArmor");
      JsonData guntletCountJson = Util.JField(json, "HasCountGuntlet");
      // Box counts are parsed with the invariant culture and default to 0 when the key is absent.
      this.HasCountHelmet = helmetCountJson != null ? int.Parse(Util.JN(helmetCountJson), CultureInfo.InvariantCulture) : 0;
      this.HasCountArmor = armorCountJson != null ? int.Parse(Util.JN(armorCountJson), CultureInfo.InvariantCulture) : 0;
      this.HasCountGuntlet = guntletCountJson != null ? int.Parse(Util.JN(guntletCountJson), CultureInfo.InvariantCulture) : 0;
      this.HasIds = Util.AddJsonData(this.HasIds, json, "HasIds") ?? new List<int>();
      this.HasSourceIds = Util.AddJsonData(this.HasSourceIds, json, "HasSourceIds") ?? new List<int>();
      this.HasLevels = Util.AddJsonData(this.HasLevels, json, "HasLevels") ?? new List<int>();
      this.HasBonusSkillValue = Util.AddJsonData(this.HasBonusSkillValue, json, "HasBonusSkillValue") ?? new List<double>();
      this.HasLocks = Util.AddJsonData(this.HasLocks, json, "HasLocks") ?? new List<bool>();
      this.HasPotential = new Dictionary<int, OptionData[]>();
      // Potentials are read only when the helmet key is present; the helmet, armor and guntlet
      // groups are then read under the same group names that GetParam writes.
      if (json.ContainsKey("PotentialIdsHelmet"))
      {
        this.HasPotential = ExtensionMethods.AddJsonData(this.HasPotential, "Helmet", json);
        this.HasPotential = ExtensionMethods.AddJsonData(this.HasPotential, "Armor", json);
        this.HasPotential = ExtensionMethods.AddJsonData(this.HasPotential, "Guntlet", json);
      }
      JsonData presetJson = Util.JField(json, "Preset");
      if (presetJson != null)
      {
        JsonData presets = Util.JList(presetJson);
        // Loads however many presets and slots the JSON has instead of forcing the 3 by 3 shape.
        this.Preset = new int[presets.Count][];
        for (int presetIndex = 0; presetIndex < this.Preset.Length; ++presetIndex)
        {
          JsonData slots = Util.JList(presets[presetIndex]);
          this.Preset[presetIndex] = ExtensionMethods.CreateInitializedIntArray(slots.Count, 0);
          for (int slotIndex = 0; slotIndex < this.Preset[presetIndex].Length; ++slotIndex)
          {
            ExtensionMethods.SetIntArrayValue(this.Preset[presetIndex], slotIndex, int.Parse(Util.JN(slots[slotIndex]), CultureInfo.InvariantCulture));
            // HasIds is loaded above, so this can clear any preset slot whose id is not owned; for
            // example a saved slot of 30000004 with no such HasIds entry becomes 0.
            if (this.Preset[presetIndex][slotIndex] > 0 && !this.HasIds.Contains(this.Preset[presetIndex][slotIndex]))
              ExtensionMethods.SetIntArrayValue(this.Preset[presetIndex], slotIndex, 0);
          }
        }
      }
      else
      {
        // With no saved presets, the same three empty three-slot presets as Create are used.
        this.Preset = new int[3][];
        for (int index = 0; index < this.Preset.Length; ++index)
          this.Preset[index] = ExtensionMethods.CreateInitializedIntArray(3, 0);
      }
      JsonData presetNumberJson = Util.JField(json, "PresetNumber");
      this.PresetNumber = presetNumberJson != null ? int.Parse(Util.JN(presetNumberJson), CultureInfo.InvariantCulture) : 1;
      // Registering at the end makes the values just loaded the baseline GetParam compares
      // against.
      this.RegistData();
    }

    public override void RegistData()
    {
      // Each field is registered under the same key that the constructor reads and GetParam
      // writes.
      Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Ids", ExtensionMethods.ToPlainValues(this.Ids));
      Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Count", ExtensionMethods.ToPlainValues(this.Count));
      Singleton<DataManager>.Instance.RegistUserData(this.tableName, "HasCountHelmet", this.HasCountHelmet);
      Singleton<DataManager>.Instance.RegistUserData(this.tableName, "HasCountArmor", this.HasCountArmor);
      Singleton<DataManager>.Instance.RegistUserData(this.tableName, "HasCountGuntlet", this.HasCountGuntlet);
      Singleton<DataManager>.Instance.RegistUserData(this.tableName, "HasIds", ExtensionMethods.ToPlainValues(this.HasIds));
      Singleton<DataManager>.Instance.RegistUserData(this.tableName, "HasSourceIds", ExtensionMethods.ToPlainValues(this.HasSourceIds));
      Singleton<DataManager>.Instance.RegistUserData(this.tableName, "HasLevels", ExtensionMethods.ToPlainValues(this.HasLevels));
      Singleton<DataManager>.Instance.RegistUserData(this.tableName, "HasBonusSkillValue", ExtensionMethods.ToPlainValues(this.HasBonusSkillValue));
      Singleton<DataManager>.Instance.RegistUserData(this.tableName, "HasLocks", ExtensionMethods.ToPlainValues(this.HasLocks));
      Singleton<DataManager>.Instance.RegistUserData(this.tableName, "HasPotential", ExtensionMethods.ToPlainValues(this.HasPotential));
      Singleton<DataManager>.Instance.RegistUserData(this.tableName, "Preset", ExtensionMethods.ToPlainValues(this.Preset));
      Singleton<DataManager>.Instance.RegistUserData(this.tableName, "PresetNumber", this.PresetNumber);
    }

    public override Param GetParam()
    {
      Param param = new Param();
      // Each field is added only when IsChangeUserData returns true for its current plain value
      // under the key used by RegistData.
      if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "Ids", ExtensionMethods.ToPlainValues(this.Ids)))
        param.Add("Ids", ExtensionMethods.ToPlainValues(this.Ids));
      if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "Count", ExtensionMethods.ToPlainValues(this.Count)))
        param.Add("Count", ExtensionMethods.ToPlainValues(this.Count));
      if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "HasCountHelmet", this.HasCountHelmet))
        param.Add("HasCountHelmet", this.HasCountHelmet);
      if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "HasCountArmor", this.HasCountArmor))
        param.Add("HasCountArmor", this.HasCountArmor);
      if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "HasCountGuntlet", this.HasCountGuntlet))
        param.Add("HasCountGuntlet", this.HasCountGuntlet);
      if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "HasIds", ExtensionMethods.ToPlainValues(this.HasIds)))
        param.Add("HasIds", ExtensionMethods.ToPlainValues(this.HasIds));
      if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "HasSourceIds", ExtensionMethods.ToPlainValues(this.HasSourceIds)))
        param.Add("HasSourceIds", ExtensionMethods.ToPlainValues(this.HasSourceIds));
      if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "HasLevels", ExtensionMethods.ToPlainValues(this.HasLevels)))
        param.Add("HasLevels", ExtensionMethods.ToPlainValues(this.HasLevels));
      if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "HasLocks", ExtensionMethods.ToPlainValues(this.HasLocks)))
        param.Add("HasLocks", ExtensionMethods.ToPlainValues(this.HasLocks));
      if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "HasBonusSkillValue", ExtensionMethods.ToPlainValues(this.HasBonusSkillValue)))
        param.Add("HasBonusSkillValue", ExtensionMethods.ToPlainValues(this.HasBonusSkillValue));
      if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "Preset", ExtensionMethods.ToPlainValues(this.Preset)))
        param.Add("Preset", ExtensionMethods.ToPlainValues(this.Preset));
      if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "PresetNumber", this.PresetNumber))
        param.Add("PresetNumber", this.PresetNumber);
      // Potentials are sent through AddParam per part type, as parallel arrays of part ids and
      // their potenDatas taken from the cached datas list.
      if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "HasPotential", ExtensionMethods.ToPlainValues(this.HasPotential)))
      {
        KnightPartsList.Data[] helmetParts = this.datas.Where(x => x.info.Parts_Type == KnightPartsType.Helmet).ToArray();
        param = ExtensionMethods.AddParam(param, "Helmet", helmetParts.Select(x => x.id).ToArray(), helmetParts.Select(x => x.potenDatas).ToArray());
        KnightPartsList.Data[] armorParts = this.datas.Where(x => x.info.Parts_Type == KnightPartsType.Armor).ToArray();
        param = ExtensionMethods.AddParam(param, "Armor", armorParts.Select(x => x.id).ToArray(), armorParts.Select(x => x.potenDatas).ToArray());
        KnightPartsList.Data[] guntletParts = this.datas.Where(x => x.info.Parts_Type == KnightPartsType.Guntlet).ToArray();
        param = ExtensionMethods.AddParam(param, "Guntlet", guntletParts.Select(x => x.id).ToArray(), guntletParts.Select(x => x.potenDatas).ToArray());
      }
      return param;
    }

    public void Levelup(KnightPartsList.Data data)
    {
      // Expects data.id to be in HasIds; the level is raised in both the stored list and the
      // passed object so they stay equal.
      int index = this.HasIds.IndexOf(data.id);
      this.HasLevels[index] = this.HasLevels[index] + 1;
      ++data.level;
      this.SaveData(false, true);
    }

    /// <summary>
    /// Builds the id for a newly opened part: the first digit of the first chart row of this type,
    /// times 10,000,000, plus the number already opened of that type, plus one. For example, first
    /// row id 2001 and 5 opened gives 2 * 10000000 + 5 + 1 = 20000006.
    /// </summary>
    private int GetUniqueId(KnightPartsType type)
    {
      KnightPartsInfo[] array = Singleton<DataManager>.Instance.GetChart<KnightPartsTable>("KnightParts").rows.Where(x => x.Parts_Type == type).ToArray();
      int openedCount = 0;
      for (int index = 0; index < array.Length; ++index)
        openedCount += this.Count[Array.IndexOf(this.Ids, array[index].KnightPartsTable_Id)];
      // Requires at least one chart row of the type, since First throws on an empty array.
      int idPrefix = int.Parse(array.First().KnightPartsTable_Id.ToString().First().ToString());
      return idPrefix * 10000000 + openedCount + 1;
    }

    /// <summary>
    /// Same prefix scheme as GetUniqueId, but adds unopened boxes of the type to the opened count
    /// and adds no extra one; for example prefix 1, 3 opened and 2 boxes give 10000005.
    /// </summary>
    public int GetBoxUniqueId(KnightPartsType type)
    {
      KnightPartsInfo[] array = Singleton<DataManager>.Instance.GetChart<KnightPartsTable>("KnightParts").rows.Where(x => x.Parts_Type == type).ToArray();
      int boxCount = 0;
      switch (type)
      {
        case KnightPartsType.Helmet:
          boxCount = this.HasCountHelmet;
          break;
        case KnightPartsType.Armor:
          boxCount = this.HasCountArmor;
          break;
        case KnightPartsType.Guntlet:
          boxCount = this.HasCountGuntlet;
          break;
      }
      for (int index = 0; index < array.Length; ++index)
        boxCount += this.Count[Array.IndexOf(this.Ids, array[index].KnightPartsTable_Id)];
      int idPrefix = int.Parse(array.First().KnightPartsTable_Id.ToString().First().ToString());
      return idPrefix * 10000000 + boxCount;
    }

    public KnightPartsList.Data OpenBox(KnightPartsType type)
    {
      // Takes one box of the type first; with no box left the method returns null and nothing
      // changes.
      switch (type)
      {
        case KnightPartsType.Helmet:
          if (this.HasCountHelmet < 1)
            return null;
          --this.HasCountHelmet;
          break;
        case KnightPartsType.Armor:
          if (this.HasCountArmor < 1)
            return null;
          --this.HasCountArmor;
          break;
        case KnightPartsType.Guntlet:
          if (this.HasCountGuntlet < 1)
            return null;
          --this.HasCountGuntlet;
          break;
      }
      KnightPartsInfo[] array = Singleton<DataManager>.Instance.GetChart<KnightPartsTable>("KnightParts").rows.Where(x => x.Parts_Type == type).ToArray();
      int cumulativeWeight = 0;
      KnightPartsList.Data data = new KnightPartsList.Data();
      // Weighted pick: each row's Parts_Percent times 1000, floored, is a weight, and the first
      // row whose running total exceeds a roll in 0..99999 wins. Percents 60, 30, 10 give weights
      // 60000, 30000, 10000, so a roll of 75000 passes 60000 and stops at 90000 on the second row.
      // The percents need to sum to 100 for every roll to reach a row.
      int roll = UnityEngine.Random.Range(0, 100000);
      for (int rowIndex = 0; rowIndex < array.Length; ++rowIndex)
      {
        cumulativeWeight += UnityEngine.Mathf.FloorToInt(array[rowIndex].Parts_Percent * 1000f);
        if (cumulativeWeight > roll)
        {
          // Called before Count is raised below, so the id counts this part as the next one
          // opened.
          data.id = this.GetUniqueId(type);
          data.level = 1;
          data.info = array[rowIndex];
          // One equip flag per preset, all false for a new part.
          data.presetEquip = new bool[this.Preset.Length];
          int bonusCumulativeWeight = 0;
          int bonusRoll = UnityEngine.Random.Range(0, 100000);
          // The band is picked by the same weighted scheme; band b draws a value between
          // Bonus_Skill_Value[b] and [b+1], so that array needs one more entry than
          // Bonus_Skill_Percent.
          for (int bandIndex = 0; bandIndex < array[rowIndex].Bonus_Skill_Percent.Length; ++bandIndex)
          {
            bonusCumulativeWeight += UnityEngine.Mathf.FloorToInt(array[rowIndex].Bonus_Skill_Percent[bandIndex] * 1000f);
            if (bonusCumulativeWeight > bonusRoll)
            {
              PossesionListInfo possesionInfo = Singleton<DataManager>.Instance.GetPossesionInfo(data.info.Bonus_Skill);
              // Rounded to the stat's Data_Round digits when its possesion info exists, else to 2
              // digits.
              if (possesionInfo != null)
                data.bonusValue = Math.Round((double) UnityEngine.Random.Range(array[rowIndex].Bonus_Skill_Value[bandIndex], array[rowIndex].Bonus_Skill_Value[bandIndex + 1]), possesionInfo.Data_Round);
              else
                data.bonusValue = Math.Round((double) UnityEngine.Random.Range(array[rowIndex].Bonus_Skill_Value[bandIndex], array[rowIndex].Bonus_Skill_Value[bandIndex + 1]), 2);
              break;
            }
          }
          int slotCumulativeWeight = 0;
          int slotRoll = UnityEngine.Random.Range(0, 100000);
          for (int bandIndex = 0; bandIndex < array[rowIndex].KnightPartsPoten_Slot_Percent.Length; ++bandIndex)
          {
            slotCumulativeWeight += UnityEngine.Mathf.FloorToInt(array[rowIndex].KnightPartsPoten_Slot_Percent[bandIndex] * 1000f);
            if (slotCumulativeWeight > slotRoll)
            {
              // Band index b yields b + 1 empty potential slots, so band 0 gives one slot;
              // SetPotential then rolls them.
              data.potenDatas = new KnightPartsPotenList.Data[bandIndex + 1];
              for (int slotIndex = 0; slotIndex < data.potenDatas.Length; ++slotIndex)
                data.potenDatas[slotIndex] = new KnightPartsPotenList.Data();
              break;
            }
          }
          this.SetPotential(data);
          break;
        }
      }
      // Appends to all five parallel lists at once so they keep one index per part.
      this.HasIds.Add(data.id);
      this.HasSourceIds.Add(data.info.KnightPartsTable_Id);
      this.HasLevels.Add(data.level);
      this.HasBonusSkillValue.Add(data.bonusValue);
      this.HasLocks.Add(false);
      // Raising Count here is what makes the next GetUniqueId for this type one higher.
      int index = Array.IndexOf(this.Ids, data.info.KnightPartsTable_Id);
      this.Count[index] = this.Count[index] + 1;
      this.datas.Add(data);
      // Builds two comma-separated lists for the log event: the bonus stat type and value first,
      // then each potential slot's stat and value in slot order.
      StringBuilder statTypes = new StringBuilder();
      StringBuilder statValues = new StringBuilder();
      statTypes.Append(data.bonusStat.type.ToString());
      statValues.Append(data.bonusStat.value.ToString());
      for (int potenIndex = 0; potenIndex < data.potenDatas.Length; ++potenIndex)
      {
        statTypes.Append(", ");
        statTypes.Append(data.potenDatas[potenIndex].stat.ToString());
        statValues.Append(", ");
        statValues.Append(data.potenDatas[potenIndex].value.ToString());
      }
      Singleton<FirebaseManager>.Instance.Log("log_parts_open", new FirebaseManager.LogParam[5]{ new FirebaseManager.LogParam("idx", data.id.ToString()), new FirebaseManager.LogParam("grade", data.info.Parts_Grade.ToString()), new FirebaseManager.LogParam("slot", data.potenDatas.Length.ToString()), new FirebaseManager.LogParam("after_abil_idx", statTypes.ToString()), new FirebaseManager.LogParam("after_abil_val", statValues.ToString()) });
      this.SaveData(false, true);
      return data;
    }

    /// <summary>
    /// Rolls new options for the unlocked slots of a part without changing it; the result is
    /// returned in rolled and applied only by ApplyPotential, so a caller can look at it first.
    /// Returns false, leaving rolled null, when the part, its info, its slots, the chart or this
    /// type's rows are missing.
    /// </summary>
    public bool TryRollPotential(KnightPartsList.Data data, out KnightPartsPotenList.Data[] rolled)
    {
      rolled = null;
      if (data == null || data.info == null || data.potenDatas == null)
        return false;
      KnightPartsPotenTable chart = Singleton<DataManager>.Instance.GetChart<KnightPartsPotenTable>("KnightPartsPoten");
      if (chart == null || chart.rows == null)
        return false;
      KnightPartsPotenInfo[] array = chart.rows.Where(x => x.Parts_Type == data.info.Parts_Type).ToArray();
      if (array.Length == 0)
        return false;
      // The shallow clone keeps locked and null slots as the same objects, while rolled slots get
      // new objects only in the copy.
      KnightPartsPotenList.Data[] potenDatas = (KnightPartsPotenList.Data[]) data.potenDatas.Clone();
      for (int slotIndex = 0; slotIndex < potenDatas.Length; ++slotIndex)
      {
        if (potenDatas[slotIndex] != null && !potenDatas[slotIndex].isLock)
        {
          int cumulativeWeight = 0;
          int roll = UnityEngine.Random.Range(0, 100000);
          for (int rowIndex = 0; rowIndex < array.Length; ++rowIndex)
          {
            // First pick a potential row by Possesion_Percent, then, below, a value band of that
            // row by Possesion_Value_Percent, both with the 0..99999 roll.
            cumulativeWeight += UnityEngine.Mathf.FloorToInt(array[rowIndex].Possesion_Percent * 1000f);
            if (cumulativeWeight > roll)
            {
              float[] possesionValuePercent = array[rowIndex].Possesion_Value_Percent;
              double[] possesionValue = array[rowIndex].Possesion_Value;
              // Band b reads Possesion_Value[b] and [b+1], so this needs one more value than there
              // are band weights; otherwise the whole roll is dropped and false is returned.
              if (possesionValuePercent == null || possesionValue == null || possesionValue.Length < possesionValuePercent.Length + 1)
                return false;
              cumulativeWeight = 0;
              roll = UnityEngine.Random.Range(0, 100000);
              for (int bandIndex = 0; bandIndex < possesionValuePercent.Length; ++bandIndex)
              {
                cumulativeWeight += UnityEngine.Mathf.FloorToInt(possesionValuePercent[bandIndex] * 1000f);
                if (cumulativeWeight > roll)
                {
                  KnightPartsPotenList.Data rolledSlot = new KnightPartsPotenList.Data();
                  rolledSlot.potenId = array[rowIndex].KnightPartsPotenTable_Id;
                  rolledSlot.stat = array[rowIndex].PossesionList;
                  rolledSlot.value = Math.Round((double) UnityEngine.Random.Range((float) possesionValue[bandIndex], (float) possesionValue[bandIndex + 1]), array[rowIndex].Data_Round);
                  // Grade is the one-based band number, so band 0 is grade 1.
                  rolledSlot.grade = bandIndex + 1;
                  potenDatas[slotIndex] = rolledSlot;
                  break;
                }
              }
              break;
            }
          }
        }
      }
      rolled = potenDatas;
      return true;
    }

    /// <summary>
    /// Rolls and, only on success, commits the result; on failure the part keeps its old options
    /// and nothing is saved.
    /// </summary>
    public void SetPotential(KnightPartsList.Data data)
    {
      KnightPartsPotenList.Data[] rolled;
      if (!this.TryRollPotential(data, out rolled))
        return;
      this.ApplyPotential(data, rolled);
    }

    public void ApplyPotential(KnightPartsList.Data data, KnightPartsPotenList.Data[] rolled)
    {
      data.potenDatas = rolled;
      // The add-then-overwrite covers both a new part and one that already has options; the
      // OptionData array is rebuilt from the new slots so the stored copy matches data.potenDatas.
      if (!this.HasPotential.ContainsKey(data.id))
        this.HasPotential.Add(data.id, null);
      this.HasPotential[data.id] = new OptionData[data.potenDatas.Length];
      for (int index = 0; index < this.HasPotential[data.id].Length; ++index)
        this.HasPotential[data.id][index] = new OptionData(data.potenDatas[index]);
      this.SaveData(false, true);
    }

    public void ChangePresetNumber(int num)
    {
      this.PresetNumber = num;
      this.SaveData(false, true);
    }

    /// <summary>
    /// Toggles the part in the active preset's slot for its type (Parts_Type minus one, so types
    /// must start at 1). If the part already sits there it is removed and PlayerData gets zeros;
    /// otherwise it replaces the slot's old part, whose flag for this preset is cleared.
    /// </summary>
    public void Equip(KnightPartsList.Data data)
    {
      int id = this.Preset[this.PresetNumber - 1][(int) (data.info.Parts_Type - 1)];
      if (id == data.id)
      {
        this.Preset[this.PresetNumber - 1][(int) (data.info.Parts_Type - 1)] = 0;
        data.presetEquip[this.PresetNumber - 1] = false;
        Singleton<DataManager>.Instance.GetTable<PlayerData>("PlayerData").EquipKnightParts(0, 0, data.info.Parts_Type);
      }
      else
      {
        this.Preset[this.PresetNumber - 1][(int) (data.info.Parts_Type - 1)] = data.id;
        data.presetEquip[this.PresetNumber - 1] = true;
        if (id > 0 && this.datas.Exists(x => x.id == id))
          this.datas.SingleOrDefault(x => x.id == id).presetEquip[this.PresetNumber - 1] = false;
        Singleton<DataManager>.Instance.GetTable<PlayerData>("PlayerData").EquipKnightParts(data.info.KnightPartsTable_Id, data.level, data.info.Parts_Type);
      }
      this.SaveData(false, true);
    }

    /// <summary>
    /// Checks only the active preset, not the others.
    /// </summary>
    public bool IsEquip(KnightPartsList.Data data)
    {
      return this.Preset[this.PresetNumber - 1].Contains(data.id);
    }

    /// <summary>
    /// Counts the parts in the active preset that share data's set group, data itself included when
    /// equipped. It also clears to 0 any slot whose id is no longer in the cache, which changes
    /// Preset without calling SaveData.
    /// </summary>
    public int SetEffect(KnightPartsList.Data data)
    {
      int sameSetCount = 0;
      for (int index = 0; index < this.Preset[this.PresetNumber - 1].Length; ++index)
      {
        if (this.Preset[this.PresetNumber - 1][index] > 0)
        {
          if (!this.datas.Exists(x => x.id == this.Preset[this.PresetNumber - 1][index]))
            this.Preset[this.PresetNumber - 1][index] = 0;
          else if (this.datas.SingleOrDefault(x => x.id == this.Preset[this.PresetNumber - 1][index]).info.Set_Group_Id == data.info.Set_Group_Id)
            ++sameSetCount;
        }
      }
      return sameSetCount;
    }

    /// <summary>
    /// Returns the cache when present; otherwise rebuilds one object per HasIds index from the
    /// parallel lists, the chart row of its source id, its HasPotential entry and its presence in
    /// each preset.
    /// </summary>
    public List<KnightPartsList.Data> GetDatas()
    {
      if (this.datas != null)
        return this.datas;
      this.datas = new List<KnightPartsList.Data>();
      KnightPartsTable chart = Singleton<DataManager>.Instance.GetChart<KnightPartsTable>("KnightParts");
      for (int index = 0; index < this.HasIds.Count; ++index)
      {
        KnightPartsList.Data data = new KnightPartsList.Data();
        data.id = this.HasIds[index];
        data.level = this.HasLevels[index];
        data.info = chart.rows.SingleOrDefault(x => x.KnightPartsTable_Id == this.HasSourceIds[index]);
        data.isLock = this.HasLocks[index];
        data.bonusValue = this.HasBonusSkillValue[index];
        // Every owned id needs a HasPotential entry here, or the dictionary lookup throws.
        data.potenDatas = new KnightPartsPotenList.Data[this.HasPotential[data.id].Length];
        for (int potenIndex = 0; potenIndex < data.potenDatas.Length; ++potenIndex)
          data.potenDatas[potenIndex] = new KnightPartsPotenList.Data(this.HasPotential[data.id][potenIndex], data.info.Parts_Type);
        data.presetEquip = new bool[this.Preset.Length];
        for (int presetIndex = 0; presetIndex < data.presetEquip.Length; ++presetIndex)
          data.presetEquip[presetIndex] = this.Preset[presetIndex].Contains(data.id);
        this.datas.Add(data);
      }
      return this.datas;
    }

    /// <summary>
    /// Locked parts and parts in any preset are refused with null. Otherwise the entry is removed
    /// at the same index from all five parallel lists and from the potentials and cache, and the
    /// break reward is returned. Count is not lowered, so generated ids keep rising and are not
    /// reused.
    /// </summary>
    public CostItem.Data Break(KnightPartsList.Data data)
    {
      if (data.isLock || data.presetEquip.Contains(true))
        return null;
      int index = this.HasIds.IndexOf(data.id);
      this.HasIds.RemoveAt(index);
      this.HasSourceIds.RemoveAt(index);
      this.HasLevels.RemoveAt(index);
      this.HasBonusSkillValue.RemoveAt(index);
      this.HasLocks.RemoveAt(index);
      this.HasPotential.Remove(data.id);
      this.datas.Remove(data);
      return data.GetBreakReward();
    }

    public List<CostItem.Data> BreakAll(KnightPartsType type)
    {
      // Copied to an array first because Break removes items from datas while this loop runs.
      KnightPartsList.Data[] array = this.datas.Where(x => x.info.Parts_Type == type).ToArray();
      List<CostItem.Data> rewards = new List<CostItem.Data>();
      for (int index = 0; index < array.Length; ++index)
      {
        CostItem.Data reward = this.Break(array[index]);
        if (reward != null)
          rewards.Add(reward);
      }
      // Null when nothing was broken, for example when every part of the type is locked or
      // equipped; otherwise the rewards go through ExtensionMethods.Summary.
      if (rewards.Count <= 0)
        return null;
      return ExtensionMethods.Summary(rewards);
    }

    public void Charge(KnightPartsType type, int amount)
    {
      // Adds boxes one at a time so that each log entry gets its own box id; with prefix 1,
      // nothing opened and no boxes, amount 2 logs 10000001 and then 10000002.
      for (int index = 0; index < amount; ++index)
      {
        switch (type)
        {
          case KnightPartsType.Helmet:
            ++this.HasCountHelmet;
            break;
          case KnightPartsType.Armor:
            ++this.HasCountArmor;
            break;
          case KnightPartsType.Guntlet:
            ++this.HasCountGuntlet;
            break;
        }
        Singleton<FirebaseManager>.Instance.Log("log_parts_get", new FirebaseManager.LogParam[1]{ new FirebaseManager.LogParam("idx", this.GetBoxUniqueId(type).ToString()) });
      }
      this.SaveData(false, true);
    }

    /// <summary>
    /// Flips the lock on the object and mirrors it into HasLocks at the part's index.
    /// </summary>
    public void LockData(KnightPartsList.Data data)
    {
      data.isLock = !data.isLock;
      this.HasLocks[this.HasIds.IndexOf(data.id)] = data.isLock;
      this.SaveData(false, true);
    }

    /// <summary>
    /// Rewrites the stored options from data.potenDatas as the caller has already changed them; the
    /// indexer adds the key if it is missing.
    /// </summary>
    public void UpdatePotential(KnightPartsList.Data data)
    {
      this.HasPotential[data.id] = new OptionData[data.potenDatas.Length];
      for (int index = 0; index < this.HasPotential[data.id].Length; ++index)
        this.HasPotential[data.id][index] = new OptionData(data.potenDatas[index]);
      this.SaveData(false, true);
    }

    public void Sort()
    {
      // LINQ OrderBy is stable, so the last sort decides first: grade descending, then level
      // descending, then chart id ascending, then part id ascending.
      this.datas = this.datas.OrderBy(x => x.id).ToList();
      this.datas = this.datas.OrderBy(x => x.info.KnightPartsTable_Id).ToList();
      this.datas = this.datas.OrderByDescending(x => x.level).ToList();
      this.datas = this.datas.OrderByDescending(x => x.info.Parts_Grade).ToList();
      // The parallel lists are rebuilt in the new cache order so each index again matches;
      // HasPotential is keyed by id and needs no change.
      this.HasIds.Clear();
      this.HasSourceIds.Clear();
      this.HasLevels.Clear();
      this.HasBonusSkillValue.Clear();
      this.HasLocks.Clear();
      for (int index = 0; index < this.datas.Count; ++index)
      {
        this.HasIds.Add(this.datas[index].id);
        this.HasSourceIds.Add(this.datas[index].info.KnightPartsTable_Id);
        this.HasLevels.Add(this.datas[index].level);
        this.HasBonusSkillValue.Add(this.datas[index].bonusValue);
        this.HasLocks.Add(this.datas[index].isLock);
      }
      this.SaveData(false, true);
    }

    /// <summary>
    /// Sums one stat over the parts in the active preset: the equip skill scaled by level, the
    /// bonus value, the special skill, set bonuses, and potential slots. An active preset with
    /// every slot empty returns 0 at once.
    /// </summary>
    public double GetStat(Stat stat)
    {
      if (this.datas == null)
        this.GetDatas();
      int[] preset = this.Preset[this.PresetNumber - 1];
      bool anySlotFilled = false;
      for (int index = 0; index < preset.Length; ++index)
      {
        if (preset[index] > 0)
        {
          anySlotFilled = true;
          break;
        }
      }
      if (!anySlotFilled)
        return 0.0;
      double total = 0.0;
      for (int index = 0; index < this.datas.Count; ++index)
      {
        KnightPartsList.Data data = this.datas[index];
        if (KnightPartsData.ContainsKnightPart(preset, data.id))
        {
          KnightPartsInfo info = data.info;
          if (info.Equip_Skill == stat)
            total += info.Equip_Skill_Value * UnityEngine.Mathf.Pow(info.Equip_Skill_Rate_Value, (float) data.level);
        }
      }
      for (int index = 0; index < this.datas.Count; ++index)
      {
        KnightPartsList.Data data = this.datas[index];
        if (KnightPartsData.ContainsKnightPart(preset, data.id) && data.info.Bonus_Skill == stat)
          total += data.bonusValue;
      }
      for (int index = 0; index < this.datas.Count; ++index)
      {
        KnightPartsList.Data data = this.datas[index];
        if (KnightPartsData.ContainsKnightPart(preset, data.id) && data.info.Special_Skill == stat)
          total += data.info.Special_Skill_Value;
      }
      for (int index = 0; index < this.datas.Count; ++index)
      {
        KnightPartsList.Data data = this.datas[index];
        if (KnightPartsData.ContainsKnightPart(preset, data.id))
        {
          KnightPartsInfo info = data.info;
          int setGroupId = info.Set_Group_Id;
          // A set group is counted once, at its first equipped member in datas order, and that
          // member's Set_Skill arrays are used for the whole group.
          if (setGroupId > 0 && !KnightPartsData.HasEarlierEquippedSetGroup(this.datas, preset, index, setGroupId))
          {
            int equippedMembers = 0;
            for (int memberIndex = 0; memberIndex < this.datas.Count; ++memberIndex)
            {
              if (this.datas[memberIndex].info.Set_Group_Id == setGroupId && KnightPartsData.ContainsKnightPart(preset, this.datas[memberIndex].id))
                ++equippedMembers;
            }
            // Equipped members unlock that many set tiers, capped by the tier count. Only the
            // first unlocked tier with this stat adds its value: with 2 members and Set_Skill
            // [Atk, Def, Atk], Atk adds Set_Skill_Value[0] once.
            int unlockedCount = Math.Min(equippedMembers, info.Set_Skill.Length);
            for (int setIndex = 0; setIndex < unlockedCount; ++setIndex)
            {
              if (info.Set_Skill[setIndex] == stat)
              {
                total += info.Set_Skill_Value[setIndex];
                break;
              }
            }
          }
        }
      }
      for (int index = 0; index < this.datas.Count; ++index)
      {
        KnightPartsList.Data data = this.datas[index];
        if (KnightPartsData.ContainsKnightPart(preset, data.id))
        {
          // Every potential slot of an equipped part adds its value when its stat matches.
          for (int potenIndex = 0; potenIndex < data.potenDatas.Length; ++potenIndex)
          {
            if (data.potenDatas[potenIndex].stat == stat)
              total += data.potenDatas[potenIndex].value;
          }
        }
      }
      return total;
    }

    private static bool ContainsKnightPart(int[] preset, int partId)
    {
      for (int index = 0; index < preset.Length; ++index)
      {
        if (preset[index] == partId)
          return true;
      }
      return false;
    }

    /// <summary>
    /// True when a part before index endExclusive in the list is in the preset with the same set
    /// group; GetStat uses it so a group's set bonus is added only once.
    /// </summary>
    private static bool HasEarlierEquippedSetGroup(List<KnightPartsList.Data> parts, int[] preset, int endExclusive, int setGroupId)
    {
      for (int index = 0; index < endExclusive; ++index)
      {
        if (parts[index].info.Set_Group_Id == setGroupId && KnightPartsData.ContainsKnightPart(preset, parts[index].id))
          return true;
      }
      return false;
    }

    /// <summary>
    /// Returns the part of the given type that sits in the active preset, or null when none does;
    /// the cache is built first if needed.
    /// </summary>
    public KnightPartsList.Data GetEquipParts(KnightPartsType type)
    {
      if (this.datas == null)
        this.GetDatas();
      return this.datas.Exists(x =>
      {
        if (x.info.Parts_Type == type)
          return this.Preset[this.PresetNumber - 1].Contains(x.id);
        return false;
      }) ? this.datas.SingleOrDefault(x => x.info.Parts_Type == type && this.Preset[this.PresetNumber - 1].Contains(x.id)) : null;
    }
  }
}
