/*
 * Drives one battle skill button. SetData subscribes to the skill's currentCool stream to draw a
 * radial cooldown fill and a remaining-time label; the subscription is rebuilt on enable and
 * released on disable or destroy. Down checks the battle state. It then either fires the skill at
 * once or records where the touch started. Update follows that touch, slows time and previews the
 * aim while dragging, then fires the skill on release and restores the time scale. CancelDrag
 * clears a press that is interrupted by disabling the object.
 */
using UnityEngine;
using UnityEngine.UI;
using UniRx;

public class SkillButton : MonoBehaviour
{
    [SerializeField] private Image icon;
    [SerializeField] private Text coolRemainText;
    /// <summary>
    /// Touch positions are in screen pixels, so this is how many pixels the finger must move from
    /// its start before the press counts as a drag.
    /// </summary>
    [SerializeField] private float dragDistance = 1f;

    private CharacterSkill skill;
    private System.IDisposable disposable;

    private Vector2 startPosition, lastPosition;
    /// <summary>
    /// Set in Down to the last current touch, on the assumption that the finger that just pressed
    /// the button is the newest touch.
    /// </summary>
    private int touchIdx;
    private bool isPress;
    private bool isDrag;

    // 쿨타임 배지는 1/10초 단위로만 바뀌므로, 같은 텍스트면 텍스트 할당을 건너뛴다(프레임당 문자열 GC 제거).
    private int shownCoolTenths = int.MinValue;

    public void SetData(CharacterSkill skill)
    {
        this.skill = skill;
        Bind();
    }

    /// <summary>
    /// Disposes the old subscription before making a new one, so repeated SetData calls never leave
    /// two streams writing the same icon. Resetting the cache makes the first value always write
    /// the label.
    /// </summary>
    private void Bind()
    {
        disposable?.Dispose();
        disposable = null;
        shownCoolTenths = int.MinValue;

        if (skill == null)
        {
            return;
        }

        // The closure uses this local, so it keeps dividing by the cool of the skill it subscribed
        // to.
        var boundSkill = skill;
        disposable = boundSkill.currentCool.Subscribe(x =>
        {
            if (coolRemainText == null)
            {
                return;
            }

            // Fill is remaining time over total cool: 3 seconds left of a 10-second cool gives
            // 0.3.
            icon.fillAmount = x / boundSkill.attackData.cool;

            // 표시 문자열이 바뀌는 경계에서만 갱신 (0.1초 버킷).
            int tenths = x > 0f ? Mathf.RoundToInt(x * 10f) : -1;
            // For example, 2.34 and 2.31 both round to 23, so the second value skips the write.
            // Every value of 0 or less maps to -1, so the ready text is written only once.
            if (tenths == shownCoolTenths)
            {
                return;
            }
            shownCoolTenths = tenths;
            coolRemainText.text = x.ToCoolTimeText();
        });
    }

    private void OnEnable()
    {
        // Only rebinds when OnDisable dropped the subscription; the skill reference survives a
        // disable.
        if (skill != null && disposable == null)
        {
            Bind();
        }
    }

    private void OnDisable()
    {
        // Runs before the dispose so that a drag interrupted by disabling still restores the time
        // scale and hides the indicator.
        CancelDrag();
        disposable?.Dispose();
        disposable = null;
    }

    private void OnDestroy()
    {
        disposable?.Dispose();
        disposable = null;
    }

    private void CancelDrag()
    {
        if (!isPress)
        {
            return;
        }

        var wasDrag = isDrag;
        isPress = false;
        isDrag = false;

        // Time is slowed and the indicator shown only once a drag has started, so a plain press
        // only needs its flags cleared.
        if (!wasDrag)
        {
            return;
        }

        Time.timeScale = 1f;
        if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.skillIndicator != null)
        {
            Singleton<BattleManager>.Instance.skillIndicator.Hide();
        }
    }

    public void Down()
    {
        if (!Singleton<BattleManager>.HasInstance
            || skill == null) return;

        // The checks run in this order: auto play blocks input, and the skill guide allows a press
        // even when isBattle is false.
        if (Singleton<GameManager>.Instance.isAuto) return;

        if (!Singleton<MissionManager>.Instance.IsSkillGuide()
            && !Singleton<BattleManager>.Instance.isBattle) return;

        if (Singleton<BattleManager>.Instance.GetPlayerCharacter().isSkill) return;

        if (skill.attackData == null) return;

        if (skill.state != CharacterSkill.State.Ready) return;

        var isGuide = Singleton<MissionManager>.Instance.IsSkillGuide();

        // During the skill guide a drag skill fires straight away without aim, and the battle is
        // unpaused first.
        if (skill.dragType == CharacterSkill.DragType.None || isGuide)
        {
            if (isGuide)
            {
                Singleton<BattleManager>.Instance.PauseBattle(false);
            }

            Singleton<BattleManager>.Instance.Skill(skill.attackData.id);
        }
        else
        {
            touchIdx = Input.touchCount - 1;
            startPosition = Input.GetTouch(touchIdx).position;
            isPress = true;
            isDrag = false;
        }
    }

    public void Up()
    {

    }

    private void Update()
    {
        if (isPress)
        {
            // For Point drags the range is drag length times skillDistanceRate, so a 200 px drag
            // at rate 0.01 gives 2. Other drag types use the skill's fixed range. Angle and range
            // come from lastPosition as stored on the previous frame.
            var range = skill.dragType == CharacterSkill.DragType.Point ? Vector2.Distance(startPosition, lastPosition) * Singleton<GameManager>.Instance.skillDistanceRate : skill.attackData.range;
            var angle = Util.GetAngle(startPosition, lastPosition);

            // The press counts as held while a touch still exists at touchIdx. When the touch
            // count drops to touchIdx or below, it is treated as a release.
            if (Input.touchCount > touchIdx)
            {
                lastPosition = Input.GetTouch(touchIdx).position;

                if (!isDrag && Vector2.Distance(startPosition, lastPosition) > dragDistance)
                {
                    isDrag = true;
                }

                if (isDrag)
                {
                    // Reapplied on every drag frame. It is set back to 1 on release below or in
                    // CancelDrag.
                    Time.timeScale = 0.1f;
                    Singleton<BattleManager>.Instance.DragSkillButton(skill, angle, range);
                }
            }
            else
            {
                if (Singleton<MissionManager>.Instance.IsSkillGuide())
                {
                    Singleton<BattleManager>.Instance.PauseBattle(false);
                }

                isPress = false;

                // A drag fires with the aimed angle and range; a release without a drag fires with
                // no aim.
                if (isDrag)
                {
                    Singleton<BattleManager>.Instance.Skill(skill.attackData.id, angle, range);
                    isDrag = false;
                }
                else
                {
                    Singleton<BattleManager>.Instance.Skill(skill.attackData.id);
                }

                Time.timeScale = 1f;
            }
        }
    }
}
