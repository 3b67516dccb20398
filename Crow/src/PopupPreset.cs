/*
 * Lets the player pick a skill preset and a growth option preset, either for one battle type or
 * for the arena attack or defense side. SetType or SetArenaSide must run before ApplyPreset,
 * because they load the saved set numbers and decide which store ApplyPreset writes to. Tab clicks
 * only change the selection and the list shown; nothing is saved until ApplyPreset runs.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PopupPreset : Popup
{
    [SerializeField]
    private TabButtonParent skillTab;
    [SerializeField]
    private SkillList skillList;

    [SerializeField]
    private TabButtonParent optionTab;
    [SerializeField]
    private GrowthOptionList optionList;

    private BattleManager.Type type;

    private bool arena;
    private bool arenaDefense;
    private System.Action arenaApplied;

    private int currentSkillSet, currentOptionSet;

    /// <summary>
    /// Tab handlers only record the chosen set number and reload the matching list.
    /// </summary>
    void Start()
    {
        skillTab.SetClickEvent(x => {
            currentSkillSet = x;
            skillList.UpdateList(Singleton<DataManager>.Instance.GetCurrentSkillDatas(x));
        });

        optionTab.SetClickEvent(x => {
            currentOptionSet = x;
            optionList.UpdateList(Singleton<DataManager>.Instance.GetOptionDatas(currentOptionSet));
        });
    }
    public override void Open() {
        base.Open();
    }

    /// <summary>
    /// Arena mode: reads the saved set numbers for the given side from the user SkillData and
    /// JobData tables, selects those tabs and fills both lists directly.
    /// </summary>
    public void SetArenaSide(bool defense, System.Action onApplied = null) {
        arena = true;
        arenaDefense = defense;
        arenaApplied = onApplied;

        var skillData = Singleton<DataManager>.Instance.GetTable<User.SkillData>("SkillData");
        var growthData = Singleton<DataManager>.Instance.GetTable<User.GrowthOptionData>("JobData");
        
        currentSkillSet = skillData.GetArenaPresetNum(defense);
        skillTab.ClickSkip(currentSkillSet);
        skillList.UpdateList(Singleton<DataManager>.Instance.GetCurrentSkillDatas(currentSkillSet));

        currentOptionSet = growthData.GetArenaPresetNum(defense);
        optionTab.ClickSkip(currentOptionSet);
        optionList.UpdateList(Singleton<DataManager>.Instance.GetOptionDatas(currentOptionSet));
    }

    /// <summary>
    /// Clears arena mode so ApplyPreset saves per battle type, and drops any earlier arena
    /// callback.
    /// </summary>
    public void SetType(BattleManager.Type type) {
        this.type = type;
        arena = false;
        arenaApplied = null;

        currentSkillSet = Singleton<DataManager>.Instance.GetSkillSetNum(type);
        skillTab.ClickSkip(currentSkillSet);
        skillList.UpdateList(Singleton<DataManager>.Instance.GetCurrentSkillDatas(currentSkillSet));

        currentOptionSet = Singleton<DataManager>.Instance.GetOptionSetNum(type);
        optionTab.ClickSkip(currentOptionSet);
        optionList.UpdateList(Singleton<DataManager>.Instance.GetOptionDatas(currentOptionSet));
    }

    public void ApplyPreset() {
        if (arena) {
            Singleton<DataManager>.Instance.GetTable<User.SkillData>("SkillData").SetArenaPresetNum(arenaDefense, currentSkillSet);
            Singleton<DataManager>.Instance.GetTable<User.GrowthOptionData>("JobData").SetArenaPresetNum(arenaDefense, currentOptionSet);

            // The callback is copied before Close and invoked after it, so it runs once the popup
            // has closed.
            System.Action action = arenaApplied;
            Close();

            action?.Invoke();
            return;
        }

        Singleton<DataManager>.Instance.SetSkillSetNum(type, currentSkillSet);
        Singleton<DataManager>.Instance.SetOptionSetNum(type, currentOptionSet);
        Close();
    }
}
