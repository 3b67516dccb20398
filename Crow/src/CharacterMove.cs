/*
 * Moves a battle character on a 2D battle plane in two ways: by a frame-by-frame walk in Update,
 * or by DOTween tweens for knockback, crowd control and skill dashes. Move and MoveDirection
 * record a start point, a target and a speed as a fraction per second, then enable the component
 * so Update raises moveValue from 0 toward 1. Each walk step is held inside the background bounds
 * and around obstacles. Force, CrowdControl and Skill set IsLock, which ends any walk and blocks
 * new ones until a tween callback, CompleteCrowdControl, Resume or CancelGuildMovement clears it.
 * The component disables itself whenever no walk is running.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.Events;

public class CharacterMove : MonoBehaviour
{
    [SerializeField]
    private float defaultSpeed;

    [SerializeField]
    private float moveSpeed;

    private Vector2 currentFrom;        //이동 시작 위치.

    private Vector2 currentTarget;      //이동의 목표위치.

    /// <summary>
    /// Fraction of the current walk already covered. Awake sets it to 1 so IsMoving reads false
    /// before the first Move.
    /// </summary>
    private float moveValue; //1을 넘어가면 이동종료.

    public bool IsLock { get; private set; }                //이동 제어.

    public bool IsMoving { get { return moveValue < 1; } } //이동상태. cc경직시 경직이 풀린 이후에도 m_MoveValue가 1보다 작음으로 이동한다. 따라서 경직 풀린 이후에도 이동할 위치값이 있다고 판단하기 위함.

    [SerializeField]
    private Character character;                  //해당 오브젝트의 unitcharacter

    private float currentMoveSpeed;

    [SerializeField]
    private bool isDebug;

    /// <summary>
    /// Holds a single callback; a new one replaces the old. It is invoked once when a walk ends in
    /// Update and then cleared.
    /// </summary>
    private UnityAction movingCompleteAction;

    /// <summary>
    /// Set true on the first walk step. It makes Idle and the completion callback run once per
    /// finished walk, not every time Update reaches the finished branch.
    /// </summary>
    private bool moving;

    //목표위치를 해당 포지션으로.
    public void Move(Vector2 target)
    {
        if (character == null || !character.IsAlive || IsLock)
            return;

        var position = BattlePlane.ToPlane(transform.position);
        // Returning here leaves any walk already in progress untouched.
        if (target == position) return;

        currentFrom = position;
        moveValue = 0;
        currentTarget = target;
        var dist = Vector2.Distance(position, target);
        // Turns world speed into a fraction per second, so every walk keeps the same world speed.
        // Example: moveSpeed 3 and dist 6 give 0.5 per second, so the walk takes 2 seconds.
        currentMoveSpeed = dist > 0 ? moveSpeed / dist : 0;
        enabled = true;
    }

    //타겟(위치를 기반으로) 상대적으로 이동
    public void MoveDirection(Vector2 direction)
    {
        if (character == null || !character.IsAlive || IsLock)
            return;

        if (direction.Equals(Vector2.zero))
            return;

        var position = BattlePlane.ToPlane(transform.position);
        currentFrom = position;
        moveValue = 0;
        // direction is not normalized, so its length scales the walk. Example: (0.5, 0) targets 1
        // unit to the right.
        currentTarget = position + (direction * 2);
        var dist = Vector2.Distance(position, currentTarget);
        currentMoveSpeed = dist > 0 ? moveSpeed / dist : 0;
        enabled = true;
    }

    private void Awake()
    {
        // Starts finished and disabled; only Move or MoveDirection turn Update on.
        moveValue = 1;
        enabled = false;
    }

    public void AddMovingCompleteAction(UnityAction action)
    {
        movingCompleteAction = action;
    }

    protected virtual void Update()
    {
        // A lock or an attack state ends the walk at once. Idle and the completion callback are
        // skipped here, so the callback stays stored.
        if (character == null || !character.IsAlive || IsLock || character.state == Character.State.ATTACK)
        {
            moveValue = 1;
            enabled = false;
            return;
        }



        if (moveValue < 1)
        {
            moveValue += Time.deltaTime * currentMoveSpeed;
            var position = BattlePlane.ToPlane(transform.position);

            // The step is measured from the actual position, not the previous lerp point. Distance
            // lost on an axis that was zeroed in an earlier frame is therefore added back once
            // that axis is free again.
            var diffValue = Vector2.Lerp(currentFrom, currentTarget, moveValue) - position;

            if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.background != null)
            {
                // Each axis is checked separately, so a step that would leave the bound rectangle
                // loses only that axis and the character can slide along the edge.
                if (diffValue.x < 0 && Singleton<BattleManager>.Instance.background.bound.x > position.x + diffValue.x)
                    diffValue.x = 0;
                if (diffValue.x > 0 && Singleton<BattleManager>.Instance.background.bound.x + Singleton<BattleManager>.Instance.background.bound.width < position.x + diffValue.x)
                    diffValue.x = 0;
                if (diffValue.y < 0 && Singleton<BattleManager>.Instance.background.bound.y > position.y + diffValue.y)
                    diffValue.y = 0;
                if (diffValue.y > 0 && Singleton<BattleManager>.Instance.background.bound.y + Singleton<BattleManager>.Instance.background.bound.height < position.y + diffValue.y)
                    diffValue.y = 0;

                // The obstacle check runs after the bound clamp and gets the already clamped step.
                diffValue = Singleton<BattleManager>.Instance.background.ConstrainObstacleMove(position, diffValue);
            }

            transform.position += BattlePlane.ToWorldDelta(diffValue);

            moving = true;

            character.Move();

            // Facing changes only when the walk has a horizontal part; a purely vertical walk
            // keeps the current facing.
            if (currentFrom.x != currentTarget.x)
            {
                if (currentFrom.x < currentTarget.x)
                    character.Right();
                else
                    character.Left();
            }
        }
        else
        {
            // moveValue can overshoot past 1 on the last step, so it is snapped back to exactly 1.
            moveValue = 1;
            //이동 도중 실행된 이동.
            //콜백 실행.
            if (moving)
            {
                moving = false;
                character.Idle();
                if (movingCompleteAction != null)
                    movingCompleteAction();

                movingCompleteAction = null;
            }

            enabled = false;
        }
    }

    /// <summary>
    /// Resets every kind of movement: it drops the pending callback, kills both tweens, ends any
    /// walk and clears the lock without calling Idle.
    /// </summary>
    public void CancelGuildMovement()
    {
        movingCompleteAction = null;
        skillMoveActive = false;
        forceTweener?.Kill();
        forceTweener = null;
        yTweener?.Kill();
        yTweener = null;
        moveValue = 1f;
        moving = false;
        IsLock = false;
        enabled = false;
    }

    /// <summary>
    /// The component stays enabled. On the next Update the finished branch runs, so a walk that had
    /// started still calls Idle and invokes its completion callback.
    /// </summary>
    public void Stop()
    {
        moveValue = 1;
        character.Idle();
    }

    //CC해제 이후의 불필요한 트랜스폼 이동을 막는다.
    public void Resume()
    {
        IsLock = false;
    }

    /// <summary>
    /// Restarts the interpolation from the current position toward the target already stored, using
    /// the speed already stored.
    /// </summary>
    private void MoveReset()
    {
        currentFrom = BattlePlane.ToPlane(transform.position);
        moveValue = 0;
    }

    /// <summary>
    /// skillMoveActive is set only by Skill(Vector2, UnityAction), so this stops only that dash.
    /// Its callback is not invoked.
    /// </summary>
    public void CancelSkillMove()
    {
        if (!skillMoveActive)
        {
            return; // 이미 종료됨
        }
        skillMoveActive = false;
        forceTweener?.Kill();
        forceTweener = null;
        IsLock = false;
    }

    /// <summary>
    /// Same as CancelSkillMove, but IsLock is left as it is because every caller sets it again
    /// right after.
    /// </summary>
    private void ReleaseSkillMoveTween()
    {
        if (!skillMoveActive)
        {
            return;
        }
        skillMoveActive = false;
        forceTweener?.Kill();
        forceTweener = null;
    }

    /// <summary>
    /// The force tween is killed, but the jump tween is only paused.
    /// </summary>
    private void KillTweener()
    {
        forceTweener?.Kill();
        yTweener?.Pause();
    }

    public void Dead()
    {
        moveValue = 1;
        enabled = false;
    }






    [SerializeField]
    private Transform jumpTransform;

    private Tweener forceTweener;
    private Tweener yTweener;
    private bool skillMoveActive = false;

    /// <summary>
    /// Knockback. It moves the transform along the given angle and distance, and makes
    /// jumpTransform rise and fall over the same duration.
    /// </summary>
    public void Force(float force, float angle)
    {
        if (Singleton<CustomSceneManager>.Instance.state != CustomSceneManager.State.None)
            return;

        if (character == null || !character.IsAlive)
            return;

        ReleaseSkillMoveTween();
        forceTweener?.Kill();
        // Kill(true) completes the tween and runs its OnComplete. When that was the rising half,
        // OnComplete assigns a new falling tween to yTweener, and the check below completes that
        // one too, so jumpTransform is back at its base height before the new jump starts.
        var previousYTweener = yTweener;
        yTweener?.Kill(true);
        if (yTweener != previousYTweener)
            yTweener?.Kill(true);
        IsLock = true;
        moveValue = 1;
        float waitTime = Character.forcePerDuration;
        // Example: force 5 with a forcePerDuration of 0.1 gives 0.5 seconds, so the rise and the
        // fall each take 0.25 seconds.
        float duration = Mathf.Abs(force) * waitTime;
        forceTweener = transform.DOMove(BattlePlane.RadianToWorldDelta(angle, force), duration).SetRelative().SetEase(Ease.OutCirc);
        // 하늘 위로 점프
        yTweener = jumpTransform.DOLocalMoveY(force * 0.2f, duration * 0.5f)
            .SetRelative().SetEase(Ease.OutCirc).OnComplete(() =>
            {
                // The fall, and the unlock at its end, run only while a BattleManager instance
                // exists.
                if(Singleton<BattleManager>.HasInstance)
                {
                    yTweener = jumpTransform.DOLocalMoveY(-force * 0.2f, duration * 0.5f)
                        .SetRelative().SetEase(Ease.InCirc).OnComplete(() =>
                        {
                            if(Singleton<BattleManager>.HasInstance)
                                IsLock = false;
                        });
                }
            });
    }

    /// <summary>
    /// Shifts the position at once by speed along the angle toward target, once per call. The lock
    /// stays until CompleteCrowdControl or Resume.
    /// </summary>
    public void CrowdControl(Vector2 target, float speed)
    {
        if (character == null || !character.IsAlive)
            return;

        ReleaseSkillMoveTween();
        IsLock = true;
        moveValue = 1;

        var angle = Util.GetAngle(BattlePlane.ToPlane(transform.position), target);
        transform.position += BattlePlane.AngleToWorldDelta(angle, speed);
    }

    public void CompleteCrowdControl()
    {
        IsLock = false;
    }

    /// <summary>
    /// angle is in degrees and is converted below. The end point is worked out on the plane and
    /// then turned back into a world position.
    /// </summary>
    public void Skill(float angle, float distance)
    {
        if (Singleton<CustomSceneManager>.Instance.state != CustomSceneManager.State.None)
            return;

        if (character == null || !character.IsAlive)
            return;

        ReleaseSkillMoveTween();
        IsLock = true;
        moveValue = 1;
        float waitTime = Character.skillForcePerDuration;
        float duration = Mathf.Abs(distance) * waitTime;
        angle = angle * Mathf.Deg2Rad;
        var endPos = BattlePlane.ToPlane(transform.position) + new Vector2(Mathf.Cos(angle) * distance, Mathf.Sin(angle) * distance);
        var endPosWolrd = BattlePlane.SetPlane(transform.position, endPos);

        if (endPos.x > BattlePlane.ToPlane(transform.position).x)
            character.Right();
        else
            character.Left();

        if (Singleton<BattleManager>.HasInstance)
        {
            // On every tween frame: if the battle is over, unlock and stop. If the end point is
            // within 0.01, unlock and stop. If the character has left the bounds, replace the
            // tween with one toward the nearest point inside them.
            forceTweener = transform.DOMove(endPosWolrd, duration).SetRelative(false).SetEase(Ease.Linear).OnUpdate(() =>
            {
                if (Singleton<BattleManager>.HasInstance == false || Singleton<BattleManager>.Instance.isBattle == false)
                {
                    IsLock = false;
                    KillTweener();
                    return;
                }

                if (Vector2.Distance(endPos, BattlePlane.ToPlane(transform.position)) < 0.01f)
                {
                    if (forceTweener != null)
                    {
                        IsLock = false;
                        KillTweener();
                    }

                }
                else if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.background.bound.Contains(BattlePlane.ToPlane(transform.position)) == false)
                {
                    forceTweener.Kill();
                    var newPos = BattlePlane.Clamp(Singleton<BattleManager>.Instance.background.bound, BattlePlane.ToPlane(transform.position));
                    // Keeps the same seconds per unit for the shorter distance. Example: 2 units
                    // back to the edge at 0.05 per unit gives 0.1 seconds.
                    duration = Mathf.Abs(Vector2.Distance(BattlePlane.ToPlane(transform.position), newPos)) * waitTime;
                    forceTweener = transform.DOMove(BattlePlane.SetPlane(transform.position, newPos), duration).SetRelative(false).SetEase(Ease.Linear).OnComplete(() =>
                    {
                        if (Singleton<BattleManager>.HasInstance)
                        {
                            IsLock = false;
                            KillTweener();
                        }
                    }); ;
                }
            });
        }
        else
        {
            // With no BattleManager the dash plays through and then the transform is put back at
            // its starting position.
            var startPosition = transform.position;
            forceTweener = transform.DOMove(endPosWolrd, duration).SetRelative(false).SetEase(Ease.Linear).OnComplete(() =>
            {
                IsLock = false;
                KillTweener();
                transform.position = startPosition;
            });
        }
    }
    /// <summary>
    /// Dash toward a plane target that always ends by invoking callback, whether it arrives, is
    /// clamped to the bounds or is aborted because the scene state or the battle changed.
    /// </summary>
    public void Skill(Vector2 target, UnityAction callback)
    {
        if (character == null || !character.IsAlive)
            return;

        ReleaseSkillMoveTween();
        IsLock = true;
        skillMoveActive = true;
        moveValue = 1;

        var distance = Vector2.Distance(BattlePlane.ToPlane(transform.position), target);
        // Fixed rate of 0.045 seconds per unit. Example: 10 units take 0.45 seconds.
        float duration = Mathf.Abs(distance) * 0.045f;
        if (target.x > BattlePlane.ToPlane(transform.position).x)
            character.Right();
        else
            character.Left();

        if (Singleton<BattleManager>.HasInstance)
        {
            forceTweener = transform.DOMove(BattlePlane.SetPlane(transform.position, target), duration).SetRelative(false).SetEase(Ease.Linear).OnUpdate(() =>
            {
                if (Singleton<CustomSceneManager>.Instance.state != CustomSceneManager.State.None ||
                    Singleton<BattleManager>.HasInstance == false || Singleton<BattleManager>.Instance.isBattle == false)
                {
                    IsLock = false;
                    forceTweener.Kill();
                    skillMoveActive = false;
                    callback?.Invoke();
                    return;
                }

                if (Vector2.Distance(target, BattlePlane.ToPlane(transform.position)) < 0.01f)
                {
                    if (forceTweener != null)
                    {
                        IsLock = false;
                        forceTweener.Kill();
                        skillMoveActive = false;
                        callback?.Invoke();
                    }
                }
                else if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.background.bound.Contains(BattlePlane.ToPlane(transform.position)) == false)
                {
                    forceTweener.Kill();
                    var newPos = BattlePlane.Clamp(Singleton<BattleManager>.Instance.background.bound, BattlePlane.ToPlane(transform.position));
                    duration = Mathf.Abs(Vector2.Distance(BattlePlane.ToPlane(transform.position), newPos)) * Character.skillForcePerDuration;
                    forceTweener = transform.DOMove(BattlePlane.SetPlane(transform.position, newPos), duration).SetRelative(false).SetEase(Ease.Linear).OnComplete(() =>
                    {
                        if (Singleton<BattleManager>.HasInstance)
                        {
                            IsLock = false;
                            forceTweener.Kill();
                            skillMoveActive = false;
                            callback?.Invoke();
                        }
                    }); ;
                }
            });
        }
        else
        {
            // With no BattleManager this runs on the first tween update, so the tween is killed
            // after one frame and callback is invoked then.
            forceTweener = transform.DOMove(BattlePlane.SetPlane(transform.position, target), duration).SetRelative(false).SetEase(Ease.Linear).OnUpdate(() =>
            {
                IsLock = false;
                forceTweener.Kill();
                skillMoveActive = false;
                callback?.Invoke();
            });
        }
    }

    public void SetSpeed(float speed)
    {
        // Example: speed 10 with the default rate 0.3 gives moveSpeed 3, which Move and
        // MoveDirection use for later walks.
        moveSpeed = speed * testSpeedRate;
    }
    [SerializeField]
    private float testSpeedRate = 0.3f;
}
