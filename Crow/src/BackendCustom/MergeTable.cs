/*
 * Declares plain data holders for backend rows: rank lists and rewards, server descriptions,
 * probability tables, summon results and mail posts. Nearly every row field is a Data wrapper, so
 * a consumer reads the value it needs from S, N, BOOL or NULL, as NoticeData does with S. The only
 * logic is ServerInfo.ToString, which builds a short identifying line.
 */
using System.Text;
using static MailList;

namespace BackendCustom
{
    /// <summary>
    /// Holds one field value with a slot per kind: S and N as strings, BOOL and NULL as flags.
    /// Nothing here checks which slot is filled, so the reader must know which one applies.
    /// </summary>
    public class Data
    {
        public string   S;
        public bool     NULL;
        public string   N;
        public bool     BOOL;
    }

    public class ListData
    {
        /// <summary>
        /// Starts as null until assigned, so readers must check it before iterating.
        /// </summary>
        public Data[] L = null;
    }

    public class DictionaryData
    {
        public Data[] M = null;
    }

    public class PostData
    {
        public MailList.Data[] postList;
    }

    public class PostItemData
    {
        public ItemData[] postItems;
    }

    /// <summary>
    /// A jagged array with one inner array of items per post, unlike PostItemData, which keeps a
    /// single flat array.
    /// </summary>
    public class PostItemsData
    {
        public ItemData[][] postItems;
    }

    /// <summary>
    /// Holds one row of a ranking response. Every column is a Data wrapper except playerData, which
    /// holds a User.PlayerData object.
    /// </summary>
    public class RankData
    {
        public Data gamerIndate;
        public Data nickname;
        public Data BattleScore;
        public Data DefenseRank;
        public Data FactoryRank;
        public Data IdleRank;
        public Data PartsRank;
        public Data PvPRank;
        public Data index;
        public Data rank;
        public Data score;
        public Data GuestNickname;
        public User.PlayerData playerData;
    }

    public class RankListData
    {
        public RankData[]   rows;
        public int          totalCount;
    }
    
    public class RankRewardData
    {
        public int  startRank;
        public int  endRank;
        /// <summary>
        /// A reward whose cost type is never assigned counts as Gem.
        /// </summary>
        public Chart.CostType    costType = Chart.CostType.Gem;
        public double   rewardItemCount;
        public string    rewardChartName;
    }

    public class RankRewardListData
    {
        public RankRewardData[]   rows;
    }
    
    public class RankUUID
    {
        public enum Type
        {
            BattleScore,
            IdleRank,
        }

        /// <summary>
        /// Identifiers grouped by ranking type and region suffix, with a parallel _DEV set. They
        /// are private consts, so only code inside RankUUID can read them.
        /// </summary>
        const string BattleScore = "f3c334f0-066a-11ed-8a17-bde602a280e8";

        const string BattleScore_KR = "39143900-2cdb-11ed-9fa0-df10766cff46";
        const string BattleScore_CN = "18e11ea0-2cdb-11ed-aae5-7f4078f57c77";
        const string BattleScore_PT = "27703b40-2cdb-11ed-9fa0-df10766cff46";
        const string BattleScore_EN = "f7af31e0-2cda-11ed-aae5-7f4078f57c77";

        const string BattleScore_KR_DEV = "60b9ede0-2d1e-11ed-b352-49ddc476a8ec";
        const string BattleScore_CN_DEV = "81de4610-2d1e-11ed-b352-49ddc476a8ec";
        const string BattleScore_PT_DEV = "533f0060-2d1e-11ed-b352-49ddc476a8ec";
        const string BattleScore_EN_DEV = "6ebb4970-2d1e-11ed-b352-49ddc476a8ec";
        
        const string IdleRank_KR = "";
        const string IdleRank_CN = "";
        const string IdleRank_PT = "03977910-44a3-11ed-a6f5-9118577b4fb9";
        const string IdleRank_EN = "";
        
        const string IdleRank_KR_DEV = "455af710-44a7-11ed-ba1b-bbbdcdf2b416";
        const string IdleRank_CN_DEV = "2372d9b0-44a7-11ed-9387-052870a3eb2b";
        const string IdleRank_PT_DEV = "03977910-44a3-11ed-a6f5-9118577b4fb9";
        const string IdleRank_EN_DEV = "34ae9fc0-44a7-11ed-9387-052870a3eb2b";
    }
    
    /// <summary>
    /// Marked serializable so formatters that honour the attribute can store instances.
    /// </summary>
    [System.Serializable]
    public class ServerInfo
    {
        public string   serverName;
        public bool     isLive;
        public Locale   locale;
        public int      server;
        
        /// <summary>
        /// battleScoreRank, idleRank and chat are free strings that ToString leaves out.
        /// </summary>
        public string   battleScoreRank;
        public string   idleRank;
        public string   chat;
        public OSPlatform platform;

        public string   randomFriendUUID;
        public string   matchCardIndate;
        
        /// <summary>
        /// Builds the summary from server, serverName, locale and platform only. For example,
        /// server 2 named "Alpha" gives "idx : 2 | name : Alpha | locale : … | platform : …".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append( "idx : ");
            sb.Append( server );
            sb.Append(" | name : ");
            sb.Append( serverName );
            sb.Append( " | locale : ");
            sb.Append( locale );
            sb.Append( " | platform : ");
            sb.Append( platform.ToString() );
            
            return sb.ToString();
        }
    }

    public class ProbabilityInfo
    {
        public Data probabilityName;
        public Data probabilityExplain;
        public Data selectedProbabilityFileId;
        public Data old;
    }

    public class ProbabilityTable
    {
        public ProbabilityInfo[] rows;
    }

    public class SummonResultInfo
    {
        public Data Weapon_Id;
        public Data Core_Id;
        public Data Skill_Id;
        public Data Ring_Id;
        public Data Costume_Id;
        public Data FactoryWeapon_Id;
        public Data FactoryCore_Id;
        public Data Grade_Percent;
        public Data Artifact_Id;
    }
    
    public class SummonResultTable
    {
        public SummonResultInfo[] elements;
    }
}
