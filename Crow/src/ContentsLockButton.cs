/*
 * Shows or hides a lock overlay based on one constant threshold. CheckLock reads the value for
 * constKey once, asks DataManager whether the guide-mission or account-level condition is met,
 * keeps this object active only while it is not, and labels it with the threshold. SetDungeonLock
 * first runs that guide-mission check and, if the object ends up hidden, lets the dungeon's own
 * level requirement decide instead. Click shows the matching text as a popup.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 컨텐츠 잠김 상태에서 보여지는 잠금 버튼에 부착하여 버튼 클릭 시 잠금 해제가 필요한 레벨의 문구를 출력하는 기능을 한다.
/// </summary>
public class ContentsLockButton : MonoBehaviour
{
    /// <summary>
    /// 컨텐츠 잠금 해제 레벨 관련 상수키값
    /// </summary>
    [SerializeField] string constKey;
    
    /// <summary>
    /// 컨텐츠 잠금해제 레벨을 미션 클리어 갯수로 표시할지 여부
    /// </summary>
    [SerializeField] bool isGuideMissionUnlock = false;
    /// <summary>
    /// 레벨 텍스트
    /// </summary>
    [SerializeField] Text text;

    /// <summary>
    /// 0 means not loaded yet; CheckLock reads the constant then and keeps it until SetData or
    /// SetDungeonLock resets it, so a constant whose value is 0 is re-read on every check.
    /// </summary>
    int unlockVal;

    public bool isOnlyNormalStageType = false;

    /// <summary>
    /// Set by SetDungeonLock so that OnEnable skips CheckLock, which would otherwise replace the
    /// dungeon state and text with the guide-mission ones.
    /// </summary>
    bool isDungeon = false;

    /// <summary>
    /// 던전 레벨 조건으로 잠겼을 때 표시하는 문구. 그 외에는 null.
    /// </summary>
    string dungeonLockDesc;

    /// <summary>
    /// data 바인딩
    /// </summary>
    public void SetData(string constKey, bool isGuideMission)
    {
        isDungeon = false;
        this.constKey = constKey;
        isGuideMissionUnlock = isGuideMission;
        unlockVal = 0;
        CheckLock();
    }

    public void SetDungeonLock(BattleManager.Type dungeonType)
    {
        isDungeon = true;
        dungeonLockDesc = null;
        constKey = "Gate_Unlock_GuideMission";
        isGuideMissionUnlock = true;
        unlockVal = 0;
        CheckLock();
        
        // Reached when the guide-mission check left the object hidden; the dungeon level then
        // decides visibility, and dungeonLockDesc is kept for Click even if the object stays
        // hidden.
        if (!gameObject.activeSelf)
        {
            var table = Singleton<DataManager>.Instance.GetChart<Chart.DungeonTable>("Dungeon");
            // SingleOrDefault throws if more than one row shares the same Reference_Data.
            var dungeonInfo = table.rows.SingleOrDefault(x => x.Reference_Data == dungeonType);
            gameObject.SetActive(!Singleton<DataManager>.Instance.IsDungeonLevelUnlocked(dungeonInfo));
            
            dungeonLockDesc = string.Format(TextManager.Get(dungeonInfo.Unlock_Desc), dungeonInfo.Unlock_Level);
            if (text != null)
            {
                text.text = dungeonLockDesc;
            }            
        }
    }

    #region Unity

    void OnEnable()
    {
        if (!isDungeon)
        {
            CheckLock();
        }
    }    

    #endregion

    #region 언락 로직

    public void CheckLock()
    {
        if (!Singleton<PopupManager>.Instance.isContentsLock)
        {
            gameObject.SetActive(false);
            return;
        }
        
        if (unlockVal == 0)
        {
            unlockVal = (int)Singleton<DataManager>.Instance.GetConstValue(constKey);
        }

        // During a non-Normal battle, an object flagged isOnlyNormalStageType is always shown with
        // the fixed message whatever the unlock state, and text must be assigned on this path.
        if (isOnlyNormalStageType && Singleton<BattleManager>.HasInstance &&
            Singleton<BattleManager>.Instance.type != BattleManager.Type.Normal) // adventure만 입장 가능한 경우.
        {
            gameObject.SetActive(true);
            text.text = string.Format("can not enter in dungeon");
        }
        else
        {
            Chart.ContentsLockType contentType = isGuideMissionUnlock ? Chart.ContentsLockType.Guide : Chart.ContentsLockType.Level;
            gameObject.SetActive(!Singleton<DataManager>.Instance.IsUnlock(contentType, unlockVal));

            if (text != null)
            {
                text.text = string.Format(isGuideMissionUnlock ? TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/GuideMission") : TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/Account_Level"), unlockVal);
            }
        }
    }


    /// <summary>
    /// 클릭에 의해서 발생하는 Simple Popup
    /// </summary>
    public void Click()
    {
        if (isOnlyNormalStageType && Singleton<BattleManager>.HasInstance &&
            Singleton<BattleManager>.Instance.type != BattleManager.Type.Normal) // adventure만 입장 가능한 경우.
        {
            Singleton<PopupManager>.Instance.SimpleMessage("can not enter in dungeon");
        }
        else if (isDungeon && dungeonLockDesc != null)
        {
            Singleton<PopupManager>.Instance.SimpleMessage(dungeonLockDesc);
        }
        else
        {
            // Falls back to the same threshold message that CheckLock writes.
            Singleton<PopupManager>.Instance.SimpleMessage(string.Format(isGuideMissionUnlock ? TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/GuideMission") : TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/Account_Level"), unlockVal));    
        }        
    }

    #endregion
}
