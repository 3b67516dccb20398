/*
 * Keeps owned avatars as three parallel arrays, Ids, Limits and Levels, where one index refers to
 * the same avatar in all three. It also keeps the equipped avatar's id and limit. Create sizes the
 * arrays from DataManager's avatar ids. The other methods find an avatar by Array.IndexOf on Ids,
 * then read or change Levels or Limits at that index, and most changes are saved right away
 * through SaveData.
 */
using System;
using Crow;
using Newtonsoft.Json;
using UnityEngine;

namespace User
{
    public class AvatarData : UserData
    {
        /// <summary>
        /// 캐릭터 장착 정보
        /// </summary>
        public int EquipmentId;

        /// <summary>
        /// 장착 캐릭터 승급
        /// </summary>
        public int EquipmentLimit;

        public int[] Ids;
        public int[] Limits;
        public int[] Levels;

        public override UserData Create(string name)
        {
            tableName = name;

            int[] ids = Singleton<DataManager>.Instance.GetAvatarIds();

            Ids = new int[ids.Length];
            Limits = new int[ids.Length];
            Levels = new int[ids.Length];

            int defaultAvatar = (int)Singleton<DataManager>.Instance.GetConstValue("Default_Avatar");

            for (int i = 0; i < ids.Length; i++)
            {
                Ids[i] = ids[i];
                // Only index 0 starts owned, with limit and level 1, whichever id is the default
                // avatar; all others start at 0, which Unlock reads as not owned.
                Limits[i] = i == 0 ? 1 : 0;
                Levels[i] = i == 0 ? 1 : 0;

                // If no id equals Default_Avatar, EquipmentId keeps its default of 0.
                if (ids[i] == defaultAvatar)
                {
                    EquipmentId = ids[i];
                    EquipmentLimit = 1;
                }
            }
            return this;
        }

        public override Param GetParam()
        {
            Param param = new Param();
            
            param.Add("EquipmentId", EquipmentId);
            param.Add("EquipmentLimit", EquipmentLimit);

            param.Add("Ids", ExtensionMethods.ToPlainValues(Ids));
            param.Add("Limits", ExtensionMethods.ToPlainValues(Limits));
            param.Add("Levels", ExtensionMethods.ToPlainValues(Levels));

            return param;
        }

        public void Levelup(int id)
        {
            // An id not in Ids gives index -1, and Levels[-1] throws IndexOutOfRangeException;
            // LimitUp, GetLevel, GetLimit and SetLimitLevel look up the same way.
            int idx = Array.IndexOf(Ids, id);
            Levels[idx]++;

            SaveData();
        }

        public void LimitUp(int id)
        {
            int idx = Array.IndexOf(Ids, id);
            Limits[idx]++;
            
            SaveData();
        }

        public int GetLevel(int id)
        {
            int idx = Array.IndexOf(Ids, id);
            return Levels[idx];
        }

        public int GetLimit(int id)
        {
            int idx = Array.IndexOf(Ids, id);
            return Limits[idx];
        }

        public void Equip(int id, int limit)
        {
            EquipmentId = id;
            EquipmentLimit = limit;
            SaveData();
        }
        public void UnEquip()
        {
            // Unequipping stores -1 in both fields rather than 0.
            EquipmentId = -1;
            EquipmentLimit = -1;
            SaveData();
        }

        /// <summary>
        /// 캐릭터를 보유 상태로 만든다. 이미 보유(Level 또는 Limit이 0이 아님)하면 무시.
        /// </summary>
        public void Unlock(int id)
        {
            // Unlike the other lookups, this checks for null arrays and a missing id, and returns
            // without saving.
            if (Ids == null || Levels == null || Limits == null) return;

            int idx = Array.IndexOf(Ids, id);
            if (idx < 0 || idx >= Levels.Length || idx >= Limits.Length) return;
            if (Levels[idx] != 0 || Limits[idx] != 0) return; // 이미 보유

            Levels[idx] = 1;
            Limits[idx] = 1;
            SaveData();
        }

        /// <summary>
        /// 승급·레벨을 직접 설정한다.
        /// </summary>
        public void SetLimitLevel(int id, int limit, int level)
        {
            // Does not call SaveData, so the new values are not saved here.
            int idx = Array.IndexOf(Ids, id);
            Limits[idx] = limit;
            Levels[idx] = level;
        }
    }
}
