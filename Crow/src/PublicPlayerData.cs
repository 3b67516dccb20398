/*
 * Carries a player's nickname, level and power, built either from the running managers or from
 * JSON, and written back to a Param under the same three field names.
 */
using LitJson;

/// <summary>
/// 공용 플레이어 데이터 
/// </summary>
public class PublicPlayerData
{
    public string nickName;
    public int level;
    public double power;

    /// <summary>
    /// Level and power are copied once at construction and do not follow later changes.
    /// </summary>
    public PublicPlayerData()
    {
        this.nickName = Singleton<BackendManager>.Instance.nickName;
        this.level = Singleton<DataManager>.Instance.GetPlayerLevel();
        this.power = Singleton<StatusManager>.Instance.BattleScore.Value;
    }

    public PublicPlayerData(JsonData json)
    {
        this.nickName = Util.JField(json, "nickName").JS();
        this.level = Util.JField(json, "level").JInt(0);
        this.power = Util.JField(json, "power").JDouble(0d);

    }

    public Param GetParam()
    {
        Param param = new Param();

        param.Add("nickName", nickName);
        param.Add("level", level);
        param.Add("power", power);

        return param;
    }
}
