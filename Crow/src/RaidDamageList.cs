/*
 * Row type for the raid damage ranking: slot index, session, profile, total damage and alive flag.
 */
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

public class RaidDamageList : CustomList<RaidDamageList.Data>
{
    public class Data
    {
        public int idx;
        public string sessionId;
        public User.PlayerData playerData;
        public double damage;
        public bool isAlive;
    }
}
