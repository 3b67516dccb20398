/*
 * Drives a menu button's locked or unlocked look from content-lock table data. CheckLock asks the
 * launch policy and DataManager which state applies, shows the button or the lock object, writes
 * the unlock-condition label and then calls CheckUnlock. CheckUnlock spots a locked-to-unlocked
 * transition, queues an unlock popup with ContentLockManager and plays a local unlock animation or
 * particle. Click reuses the info cached by the last CheckLock, so SetData or SetSubCategory must
 * run before it. Show and Hide tween the icon's position and alpha, and TryGetScreenPosition finds
 * the icon on screen for other UI.
 */
using System.Collections;
using System.Collections.Generic;
using static Chart;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class ChartContentsLock : MonoBehaviour
{
    /// <summary>
    /// Row cached by the last CheckLock that reached the table lookup; it is null before then or
    /// when no row exists, and in that case Click does nothing.
    /// </summary>
    ContentsLockInfo info;
    [SerializeField] GameObject button;
    [SerializeField] GameObject lockObj;
    [SerializeField] Image icon;
    [SerializeField] Sprite sprite;
    [SerializeField] ContentsCategory category;
    [SerializeField] ContentsSubCategory subCategory;
    [SerializeField] Text text;
    /// <summary>
    /// Chooses the shorter Main/Skill_Slot text keys over the popup text keys for the condition
    /// label.
    /// </summary>
    [SerializeField] bool isSimpleMessage = false;
    /// <summary>
    /// Shows lockObj for locked content even when the row's Lock_Show is false.
    /// </summary>
    [SerializeField] bool ignoreLockShow = false;
    /// <summary>
    /// Stops this lock from being queued with ContentLockManager on unlock; the local unlock
    /// animation and particle still play.
    /// </summary>
    [SerializeField] bool noUnlockPopup = false;
    [SerializeField] bool selfUnlockEffect = false;
    [SerializeField] UI2DSpriteAnimation unlockAni;
    /// <summary>
    /// Seconds used for both waits in the unlock coroutines: the delay before the particle appears
    /// and how long the particle stays on.
    /// </summary>
    [SerializeField] float unlockParticleDelay = 2f;
    [SerializeField] GameObject unlockParticle;
    /// <summary>
    /// tweener1 drives rt's position and tweener2 the icon alpha; both are killed before new tweens
    /// start, so two tweens never write the same property.
    /// </summary>
    Tweener tweener1;
    Tweener tweener2;
    [SerializeField] RectTransform rt;
    /// <summary>
    /// Prefers the sprite currently on icon and falls back to the serialized sprite only when no
    /// icon is assigned, so the result can be null if the icon has no sprite.
    /// </summary>
    public Sprite GetSprite()
    {
        if (icon != null)
        {
            return icon.sprite;
        }
        else
        {
            return sprite;
        }
    }

    public ContentsLockInfo GetInfo()
    {
        if (info != null)
        {
            return info;
        }
        return null;
    }

    /// <summary>
    /// Picks a target rect in this order: icon, then the first Image under button (inactive ones
    /// included) whose sprite is the serialized sprite, then button's RectTransform, then this
    /// object's; it returns false with zero when that target or its root canvas is inactive.
    /// </summary>
    public bool TryGetScreenPosition(out Vector2 screenPosition)
    {
        RectTransform targetRect = null;

        if (icon != null)
        {
            targetRect = icon.rectTransform;
        }

        if (targetRect == null && button != null && sprite != null)
        {
            Image[] images = button.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                if (images[i].sprite != sprite)
                {
                    continue;
                }

                targetRect = images[i].rectTransform;
                break;
            }
        }

        if (targetRect == null && button != null)
        {
            targetRect = button.transform as RectTransform;
        }

        if (targetRect == null)
        {
            targetRect = transform as RectTransform;
        }

        if (targetRect == null || !targetRect.gameObject.activeInHierarchy)
        {
            screenPosition = Vector2.zero;
            return false;
        }

        // The root canvas is used because its render mode and camera decide how a world point maps
        // to screen pixels.
        Canvas canvas = targetRect.GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            canvas = canvas.rootCanvas;
        }

        if (canvas == null || !canvas.gameObject.activeInHierarchy)
        {
            screenPosition = Vector2.zero;
            return false;
        }

        // Overlay canvases map without a camera, so null is passed; Screen Space Camera and World
        // Space canvases use their world camera.
        Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera
            : null;
        // The rect's centre is converted rather than its pivot, so the result is the visual middle
        // even when the pivot is off-centre.
        Vector3 worldPoint = targetRect.TransformPoint(targetRect.rect.center);
        screenPosition = RectTransformUtility.WorldToScreenPoint(camera, worldPoint);
        return true;
    }

    /// <summary>
    /// button의 anchoredPosition x값 반환
    /// </summary>
    public float GetAnchoredPositionX()
    {
        // Requires button to be assigned and to have a RectTransform; otherwise the cast throws.
        return ((RectTransform)button.transform).anchoredPosition.x;
    }

    /// <summary>
    /// Locking 버튼의 show 여부
    /// </summary>
    public void ShowButton(bool show)
    {
        if (button != null)
        {
            button.SetActive(show);
        }
    }

    #region Data 바인딩
    /// <summary>
    /// Rebind only stores the keys and changes nothing on screen until CheckLock runs, unlike
    /// SetData and SetSubCategory.
    /// </summary>
    public void Rebind(ContentsCategory category, ContentsSubCategory sub)
    {
        this.category = category;
        this.subCategory = sub;
    }
    public void Rebind(ContentsCategory category)
    {
        this.category = category;
    }
    public void SetSubCategory(ContentsSubCategory sub)
    {
        subCategory = sub;
        CheckLock();
    }
    public void SetData(ContentsCategory category, ContentsSubCategory sub)
    {
        this.category = category;
        this.subCategory = sub;
        CheckLock();        
    }

    public ContentsCategory GetCategory()
    {
        return category;
    }
    #endregion

    /// <summary>
    /// True while the content counts as locked; CheckUnlock reads the previous value before
    /// overwriting it, which is how the moment of unlocking is detected.
    /// </summary>
    public bool isLock { get; private set; }

    /// <summary>
    /// When button is this same GameObject, it stays active if either the button or the lock should
    /// show, and only its Button interactability follows buttonActive, so a lock-only state still
    /// renders but does not respond as a button.
    /// </summary>
    void SetVisualState(bool buttonActive, bool lockActive)
    {
        if (button != null)
        {
            if (button == gameObject)
            {
                button.SetActive(buttonActive || lockActive);

                var btn = button.GetComponent<UnityEngine.UI.Button>();
                if (btn != null)
                {
                    btn.interactable = buttonActive;
                }
            }
            else
            {                
                button.SetActive(buttonActive);
            }
        }

        // lock object는 명확히 별도 참조일 때만 컨트롤
        if (lockObj != null)
        {
            lockObj.SetActive(lockActive);
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. A disabled launch policy hides
    /// everything, and so does an inactive NewMission event. A row with Lock_Type shows only the
    /// lock, and a global switch that is off unlocks. A dungeon lock hides without touching isLock,
    /// and inactive content hides. Otherwise the row's Open_Type decides, and with no row the
    /// button shows unlocked.
    /// </summary>
    public void CheckLock()
    {
        if (!LaunchContentPolicy.IsContentEnabled(category, subCategory))
        {
            SetVisualState(false, false);
            isLock = true;
            return;
        }

        if (category == ContentsCategory.Event && subCategory == ContentsSubCategory.NewMission && !Singleton<DataManager>.Instance.IsNewMissionActive())
        {
            SetVisualState(false, false);
            isLock = true;
            return;
        }

        // Looked up before the global switch check, so rows with Lock_Type stay locked even when
        // content locking is off.
        info = Singleton<DataManager>.Instance.GetContentsLockInfo(category, subCategory);

        if (info != null && info.Lock_Type == true)
        {
            SetVisualState(false, info.Lock_Show || ignoreLockShow);
            CheckUnlock(true);
            return;
        }

        if (!Singleton<PopupManager>.Instance.isContentsLock)
        {
            SetVisualState(true, false);
            isLock = false;
            return;
        }

        // isLock keeps whatever value it had before this call on this path.
        if (Singleton<DataManager>.Instance.IsDungeonLockActive(category, subCategory))
        {
            SetVisualState(false, false);
            return;
        }

        if (!Singleton<DataManager>.Instance.IsActiveContents(category, subCategory))
        {
            SetVisualState(false, false);
            isLock = true;
            return;
        }

        if (info != null)
        {
            // Open_Value is passed to IsUnlock as the condition value and is also formatted into
            // the label, so a Level row with Open_Value 20 is checked with 20 and shows 20 in the
            // text.
            bool isUnlock = Singleton<DataManager>.Instance.IsUnlock(info.Open_Type, info.Open_Value);
            switch (info.Open_Type)
            {
                case ContentsLockType.Guide:
                    // Each condition case sets the visuals before calling CheckUnlock, because
                    // CheckUnlock reads button.activeSelf to decide whether the unlock effects
                    // should run.
                    if (!isUnlock)
                    {
                        SetVisualState(false, info.Lock_Show || ignoreLockShow);
                        CheckUnlock(true);
                    }
                    else
                    {
                        SetVisualState(true, false);
                        CheckUnlock(false);
                    }

                    // The label is written whether or not the condition is met.
                    if (text != null)
                    {
                        text.text = isSimpleMessage
                            ? string.Format(TextManager.Get("Main/Skill_Slot/Unlock/Desc/GuideMission"),
                                info.Open_Value)
                            : string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/GuideMission"),
                                info.Open_Value);
                    }
                    break;

                case ContentsLockType.Level:
                    if (!isUnlock)
                    {
                        SetVisualState(false, info.Lock_Show || ignoreLockShow);
                        CheckUnlock(true);
                    }
                    else
                    {
                        SetVisualState(true, false);
                        CheckUnlock(false);
                    }

                    if (text != null)
                    {
                        text.text = isSimpleMessage
                            ? string.Format(TextManager.Get("Main/Skill_Slot/Unlock/Desc/Account_Level"),
                                info.Open_Value)
                            : string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/Account_Level"),
                                info.Open_Value);
                    }
                    break;

                case ContentsLockType.Stage:
                    if (!isUnlock)
                    {
                        SetVisualState(false, info.Lock_Show || ignoreLockShow);
                        CheckUnlock(true);
                    }
                    else
                    {
                        SetVisualState(true, false);
                        CheckUnlock(false);
                    }

                    if (text != null)
                    {
                        text.text = isSimpleMessage
                            ? string.Format(TextManager.Get("Main/Skill_Slot/Unlock/Desc/Stage"), info.Open_Value)
                            : string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/Stage"), info.Open_Value);
                    }
                    break;
                case ContentsLockType.ChapterClear:
                    if (!isUnlock)
                    {
                        SetVisualState(false, info.Lock_Show || ignoreLockShow);
                        CheckUnlock(true);
                    }
                    else
                    {
                        SetVisualState(true, false);
                        CheckUnlock(false);
                    }

                    if (text != null)
                    {
                        text.text = isSimpleMessage
                            ? string.Format(TextManager.Get("Main/Skill_Slot/Unlock/Desc/ChapterClear"), info.Open_Value)
                            : string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/ChapterClear"),
                                info.Open_Value);
                    }
                    break;
                // Lock_Type is always false when this branch runs, since a true value returned
                // earlier, so it shows the button and reports the content as unlocked.
                default:
                    SetVisualState(!info.Lock_Type, info.Lock_Type);
                    if (info.Lock_Type)
                    {
                        if (text != null)
                        {
                            text.text = TextManager.Get(info.ContentsLockTable_Desc);
                        }
                    }

                    CheckUnlock(info.Lock_Type);
                    break;
            }
        }
        else
        {
            SetVisualState(true, false);
            isLock = false;
        }
    }

    /// <summary>
    /// Unlock effects fire only on a transition: contentsLock is false, isLock is still true from
    /// an earlier call and the button is active. For example, a CheckLock at level 10 for a
    /// level-20 row sets isLock true; a later call at level 20 activates the button, queues the
    /// popup and plays the effect, then clears isLock so later calls do nothing. isLock starts
    /// false, so content that is already unlocked on the first check never triggers them.
    /// </summary>
    void CheckUnlock(bool contentsLock)
    {
        if (contentsLock == false && isLock == true && button != null && button.activeSelf)
        {
            // info is non-null here because every caller is inside a branch where a row was found.
            if (info.Unlock_Popup && !noUnlockPopup)
            {
                Singleton<ContentLockManager>.Instance.AddUnlockContents(this);
            }
        }

        if (contentsLock == false && isLock == true && button != null && button.activeSelf)
        {
            if (unlockAni != null || unlockParticle != null)
            {
                PlaySelfUnlock();
            }
        }

        // On non-Live servers, an Event whose date check passes is treated as unlocked regardless
        // of contentsLock; isLock is assigned last so the checks above see the old value.
        if (Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live &&
            (category == ContentsCategory.Event && Singleton<DataManager>.Instance.IsEventDate(subCategory) == true))
        {
            isLock = false;
        }
        else
        {
            isLock = contentsLock;
        }
    }

    /// <summary>
    /// With an animation, the particle is hidden first and DelayUnlockParticle turns it on after
    /// unlockParticleDelay; without one, the particle plays alone for that delay.
    /// </summary>
    void PlaySelfUnlock()
    {
        if (unlockAni != null)
        {
            unlockAni.gameObject.SetActive(true);
            unlockAni.Play();

            if (unlockParticle != null)
            {
                unlockParticle.SetActive(false);
            }

            StartCoroutine(DelayUnlockParticle());
        }
        else if (unlockParticle != null)
        {
            StartCoroutine(PlayUnlockParticle());
        }
    }

    IEnumerator PlayUnlockParticle()
    {
        unlockParticle.SetActive(true);
        yield return Yielders.Get(unlockParticleDelay);
        if (unlockAni != null)
        {
            unlockAni.gameObject.SetActive(false);
        }

        unlockParticle.SetActive(false);
    }

    /// <summary>
    /// Started only when unlockAni is set; with the default delay of 2 and a particle present, the
    /// particle shows from 2 s to 4 s and the animation object is hidden at 4 s.
    /// </summary>
    IEnumerator DelayUnlockParticle()
    {
        yield return Yielders.Get(unlockParticleDelay);
        if (unlockParticle != null)
        {
            unlockParticle.SetActive(true);
            yield return Yielders.Get(unlockParticleDelay);
            unlockParticle.SetActive(false);
        }

        unlockAni.gameObject.SetActive(false);
    }

    #region 클릭으로 인한 Lock 팝업 처리
    /// <summary>
    /// Message priority is the Lock_Type description, then the dungeon-lock text when the row is
    /// dungeon-locked during a non-Normal battle, then a message chosen by Open_Type. ChapterClear
    /// has no case here, so it shows the table description rather than the chapter text that
    /// CheckLock writes.
    /// </summary>
    public void Click()
    {
        if (info != null)
        {
            if (info.Lock_Type)
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get(info.ContentsLockTable_Desc));
            }
            else if(info.Dungeon_Lock && Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.type != BattleManager.Type.Normal)
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/DungeonLock"));
            }
            else
            {
                switch (info.Open_Type)
                {
                    case ContentsLockType.Guide:
                        Singleton<PopupManager>.Instance.SimpleMessage(string.Format(
                            TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/GuideMission"), info.Open_Value));
                        break;
                    case ContentsLockType.Level:
                        Singleton<PopupManager>.Instance.SimpleMessage(string.Format(
                            TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/Account_Level"), info.Open_Value));
                        break;
                    case ContentsLockType.Stage:
                        Singleton<PopupManager>.Instance.SimpleMessage(string.Format(
                            TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/Stage"), info.Open_Value));
                        break;
                    default:
                        Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get(info.ContentsLockTable_Desc));
                        break;
                }
            }
        }
    }
    #endregion

    /// <summary>
    /// Repeats only the global-switch and IsActiveContents steps of CheckLock, without the policy,
    /// event or table checks and without changing any visuals.
    /// </summary>
    public bool IsActive()
    {
        if (!Singleton<PopupManager>.Instance.isContentsLock)
        {
            return true;
        }

        return Singleton<DataManager>.Instance.IsActiveContents(category, subCategory);
    }

    /// <summary>
    /// Restarts from startPosition on every call, moving rt to onPosition and fading the icon alpha
    /// from fadeColor's alpha to 1 over duration; icon and rt must be assigned.
    /// </summary>
    public void Show(Vector2 startPosition, Vector2 onPosition, Color fadeColor, float duration)
    {
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }

        tweener1?.Kill();
        tweener2?.Kill();

        icon.gameObject.SetActive(true);
        rt.anchoredPosition = startPosition;
        tweener1 = DOTween.To(() => rt.anchoredPosition, x => rt.anchoredPosition = x, onPosition, duration);

        // 색을 페이드 아웃 색으로 시작
        icon.color = fadeColor;

        // 알파값을 1로 되돌리는 애니메이션
        tweener2 = DOTween.ToAlpha(() => icon.color, x => icon.color = x, 1.0f, duration);
    }

    /// <summary>
    /// Fades from the icon's current alpha to 0 and deactivates the icon only when the fade
    /// completes; a Show that kills tweener2 first cancels that callback, so the icon stays active.
    /// </summary>
    public void Hide(Vector2 startPosition, Vector2 offPosition, float duration)
    {
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }

        tweener1?.Kill();
        tweener2?.Kill();

        icon.gameObject.SetActive(true);
        rt.anchoredPosition = startPosition;
        tweener1 = DOTween.To(() => rt.anchoredPosition, x => rt.anchoredPosition = x, offPosition, duration);
        tweener2 = DOTween.ToAlpha(() => icon.color, x => icon.color = x, 0, duration)
            .OnComplete(() => icon.gameObject.SetActive(false));
    }

    public void ShowLock()
    {
        if (lockObj != null)
        {
            lockObj.SetActive(true);
        }
    }

    public void SetPosition(Vector2 pos)
    {
        if (rt != null)
        {
            rt.anchoredPosition = pos;
        }
    }

    public Vector2 GetAnchoredPosition()
    {
        if (rt != null)
        {
            return rt.anchoredPosition;
        }

        return Vector2.zero;
    }
}
