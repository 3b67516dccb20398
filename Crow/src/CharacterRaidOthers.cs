/// <summary>
/// 자기 자신을 제외한 다른 유저들의 캐릭터들.
/// </summary>
public class CharacterRaidOthers : CharacterPlayer
{
    /// <summary>
    /// Init clears this to an empty string; it is set again only by SetPlayerData.
    /// </summary>
    public string sessionId;
    User.PlayerData playerData;

    public override void Init()
    {
        base.Init();
        sessionId = "";
        playerData = null;
    } 

    /// <summary>
    /// Calls Init first, so any earlier session and player data are cleared before the new values
    /// and skin are applied.
    /// </summary>
    public void SetPlayerData(string sessionId, User.PlayerData playerData)
    {
        Init();
        this.sessionId = sessionId;
        this.playerData = playerData;
        skeletonAnimation.SetSkin(playerData);
    }

    public void Attack(CharacterAttack.Data data)
    {
        
    }

    public void Skill(int id)
    {
        
    }
    
    public void Damage(double damage)
    {
        
    }
}
