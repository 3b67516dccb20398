/*
 * Gives a UI button a press animation, enabled and disabled looks, a cost or price label, and
 * click events that can repeat while the button is held. A pointer down starts the press tween
 * and, when repeating is on, starts the ContinuePress coroutine. That coroutine and OnPointerUp
 * share isDown, pressId, repeatFiredThisPress, continuePressStarted and gestureCancelled. Together
 * these decide whether releasing the button fires one click, or whether repeats have already fired
 * and the release stays silent. completeCallback fires once per gesture: on release when no
 * coroutine was started, otherwise when the coroutine's loop ends.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.Events;

/// <summary>
/// 버튼 UI 처리
/// </summary>
public class ButtonUtil : MonoBehaviour, IPointerDownHandler, IPointerExitHandler, IPointerUpHandler
{
    /// <summary>
    /// True when OnPointerDown started ContinuePress for this press; the coroutine then owns the
    /// completeCallback call and OnPointerUp skips it.
    /// </summary>
    private bool continuePressStarted;
    /// <summary>
    /// Set by ContinuePress when a held press loses repeating or becomes disabled under
    /// callbackOnlyEnable; the release then fires no click.
    /// </summary>
    private bool gestureCancelled;

    [SerializeField] private Color enableTextColor = Color.white;
    [SerializeField] private Color disableTextColor = Color.grey;
    #region UI EVENT

    public bool enable => isEnable;

    public void AddCallback(UnityAction action)
    {
        callback.AddListener(action);
    }

    public void RemoveCallback(UnityAction action)
    {
        callback.RemoveListener(action);
    }

    /// <summary>
    /// Only the sprite, text colour and isEnable change; whether clicks still fire while disabled
    /// depends on callbackOnlyEnable in OnPointerUp.
    /// </summary>
    public void Enable()
    {
        isEnable = true;
        
        if (image != null)
        {
            image.sprite = enableSprite;
        }
        if (text != null)
        {
            text.color = enableTextColor;
        }
    }

    public void Disable()
    {
        isEnable = false;
        if (image != null)
        {
            image.sprite = disableSprite;
        }
        if (text != null)
        {
            text.color = disableTextColor;
        }
    }

    #endregion

    [Header("Tween")] 
    [SerializeField] private Type type = Type.SCALE;
    /// <summary>
    /// In SCALE mode defaultValue and downValue are per-axis factors on the Awake scale; in MOVING
    /// mode they are offsets added to the Awake local position.
    /// </summary>
    [SerializeField] private Vector3 defaultValue = Vector3.one;
    [SerializeField] private Vector3 downValue = new Vector3(0.9f, 0.9f, 1f);
    [SerializeField] private float duration = 0.25f;

    protected Tweener tweener;
    protected Vector3 defaultScale;
    protected Vector3 defaultPosition;

    /// <summary>
    /// Captures the rest pose before any tween runs, so later tweens are measured from this scale
    /// and position.
    /// </summary>
    private void Awake()
    {
        defaultScale = transform.localScale;
        defaultPosition = transform.localPosition;
    }

    private void OnEnable()
    {
        // Resets scale after a disable that may have killed a tween halfway; position is not reset
        // here.
        transform.localScale = defaultScale;
    }

    private void OnDisable()
    {
        if (tweener != null)
        {
            tweener.Kill();
        }
    }

    public void TweenDown()
    {
        // This checks the component's enabled flag, not isEnable, so disabled-looking buttons
        // still animate.
        if (!enabled || transform == null)
        {
            return;
        }

        // Kills the running tween so a press tween and a release tween never drive the transform
        // at the same time.
        if (tweener != null)
        {
            tweener.Kill();
        }

        switch (type)
        {
            case Type.SCALE:
                // Each axis is multiplied separately; a rest scale of (2,2,1) with downValue
                // (0.9,0.9,1) tweens to (1.8,1.8,1).
                var downScale = new Vector3(defaultScale.x * downValue.x, defaultScale.y * downValue.y, defaultScale.z * downValue.z);
                tweener = transform.DOScale(downScale, duration)
                    .OnComplete(() => { tweener = null; })
                    ;
                break;
            case Type.MOVING:
                tweener = transform.DOLocalMove(defaultPosition + downValue, duration)
                    .OnComplete(() => { tweener = null; })
                    ;
                break;
        }
    }

    #region EVENT

    [SerializeField] private Sprite enableSprite;
    [SerializeField] private Sprite disableSprite;
    [SerializeField] private Image image;
    [SerializeField] private Text text;
    [SerializeField] private CostItem cost;
    [SerializeField] private Text cashText;
    [SerializeField] private UnityEvent callback;
    [SerializeField] private UnityEvent<int> countCallback;
    [SerializeField] private UnityEvent completeCallback;
    [SerializeField] private bool callbackOnlyEnable;
    [SerializeField] private bool isEnable;
    [SerializeField] private float continueStartTime;
    [SerializeField] private string[] soundClips;
    
    public void SetCost(CostItem.Data costData)
    {
        if (cost != null)
        {
            cost.gameObject.SetActive(true);
            cost.SetData(costData);
        }
        if (cashText != null)
        {
            cashText.gameObject.SetActive(false);
        }
    }

    public void SetCash(string priceText)
    {
        if (cost != null)
        {
            cost.gameObject.SetActive(false);
        }
        if (cashText != null)
        {
            cashText.gameObject.SetActive(true);
            cashText.text = priceText;
        }
    }

    public void SetText(string text)
    {
        this.text.text = text;
    }

    public void SetCountEvent(UnityAction<int> registEvent)
    {
        // Replaces every listener with the one given, so repeated calls never stack count
        // handlers.
        if (countCallback == null )
        {
            countCallback = new UnityEvent<int>();
        }
        countCallback.RemoveAllListeners();
        countCallback.AddListener(registEvent);
    }

    #endregion

    /// <summary>
    /// One repeat stage: a fire happens each time more than time seconds of holding pass, and the
    /// stage advances once count is exceeded. callbackCount is both the number of callback
    /// invocations per fire and the value sent to countCallback.
    /// </summary>
    [System.Serializable]
    private class CountTime
    {
        public int count;
        public float time;
        public int callbackCount = 1;
        public CountTime()
        { }
        public CountTime(int count, float time)
        {
            this.count = count;
            this.time = time;
        }
    }
    [SerializeField]
    private CountTime[] countTimeDatas = new CountTime[]
    {
        new CountTime(5, 0.2f),
        new CountTime(50, 0.02f),
    };
    /// <summary>
    /// Turning this off during a hold stops the repeat loop and marks the gesture cancelled.
    /// </summary>
    private bool continuousPressEnabled = true;

    public void SetContinuousPress(bool value)
    {
        continuousPressEnabled = value;
    }

    private bool UsesContinuePress()
    {
        // Repeating needs at least one CountTime stage; with an empty array a press behaves as a
        // plain click.
        return continuousPressEnabled && countTimeDatas != null && countTimeDatas.Length > 0;
    }

    private void TweenUp()
    {
        if (!enabled || transform == null)
        {
            return;
        }

        if (tweener != null)
        {
            tweener.Kill();
        }

        switch (type)
        {
            case Type.SCALE:
                // With the default defaultValue of one on every axis, this returns exactly to the
                // Awake scale.
                var defaultScaleDestination = new Vector3(defaultScale.x * defaultValue.x, defaultScale.y * defaultValue.y, defaultScale.z * defaultValue.z);
                tweener = transform.DOScale(defaultScaleDestination, duration)
                    .OnComplete(() => { tweener = null; })
                ;
                break;
            case Type.MOVING:
                // The rest position is defaultPosition plus defaultValue, so a zero defaultValue
                // returns it to where Awake found it.
                tweener = transform.DOLocalMove(defaultPosition + defaultValue, duration)
                    .OnComplete(() => { tweener = null; })
                ;
                break;
        }
    }


    bool repeatFiredThisPress;
    bool isDown;
    /// <summary>
    /// Incremented on every press so a coroutine started by an earlier press sees a different id
    /// and stops.
    /// </summary>
    int pressId;
    public void OnPointerDown(PointerEventData pointerEventData)
    {
        // Extra fingers are ignored entirely, so isDown and the press counters keep their previous
        // values.
        if (Input.touchCount > 1)
        {
            return;
        }

        isDown = true;
        pressId++;
        repeatFiredThisPress = false;
        continuePressStarted = UsesContinuePress();
        gestureCancelled = false;

        if (continuePressStarted)
        {
            StartCoroutine(ContinuePress());
        }

        TweenDown();
    }

    /// <summary>
    /// Dragging off the button ends the press; the later pointer up finds isDown false and fires
    /// nothing, and the repeat loop exits.
    /// </summary>
    public void OnPointerExit(PointerEventData pointerEventData)
    {
        if (isDown)
        {
            TweenUp();
        }
        isDown = false;
    }

    public void OnPointerUp(PointerEventData pointerEventData)
    {
        if (isDown)
        {
            TweenUp();
            // A single click fires only if no repeat fired during this press, the gesture was not
            // cancelled, and the button is enabled or callbackOnlyEnable is off. A plain click
            // reports a count of 1 to countCallback.
            if (!repeatFiredThisPress && !gestureCancelled && (isEnable || !callbackOnlyEnable))
            {
                callback?.Invoke();
                countCallback?.Invoke(1);
                PlaySound();
            }
            // When the coroutine is running, it calls completeCallback itself after isDown turns
            // false.
            if (!continuePressStarted)
            {
                completeCallback?.Invoke();
            }
        }
        isDown = false;
    }

    private void PlaySound()
    {
        // Picks one named clip at random per click or repeat; with an empty array the generic
        // click sound plays.
        if (soundClips.Length > 0)
        {
            SoundManager.Instance.PlayEffect(soundClips[Random.Range(0, soundClips.Length)]);
        }
        else
        {
            SoundManager.Instance.PlayClick();
        }
    }


    IEnumerator ContinuePress()
    {
        // Captures the press id so the loop can tell when a newer press has replaced this one.
        int id = pressId;
        int count = 0;
        float downTime = 0f;
        int currentIdx = 0;
        // Repeating starts only after the delay given by Yielders.Get for continueStartTime; a
        // release before that leaves repeatFiredThisPress false, so the release gives a normal
        // click.
        yield return Yielders.Get(continueStartTime);
        // Repeating also requires isEnable even when callbackOnlyEnable is off; in that case
        // gestureCancelled stays false and the release still gives one click.
        while (id == pressId && isDown && isEnable && continuousPressEnabled)
        {
            if (isDown)
            {
                downTime += Time.deltaTime;
                // downTime resets after each fire, so at most one fire happens per frame and short
                // intervals are limited by the frame rate.
                if (downTime > countTimeDatas[currentIdx].time)
                {
                    repeatFiredThisPress = true;
                    countCallback?.Invoke(countTimeDatas[currentIdx].callbackCount);
                    for (int i = 0; i < countTimeDatas[currentIdx].callbackCount; i++)
                        callback?.Invoke();
                    PlaySound();
                    count++;
                    downTime = 0f;
                    // With the defaults, stage 0 fires every 0.2 s until count reaches 6 (6 > 5),
                    // then stage 1 fires every 0.02 s. The last stage never advances because no
                    // index follows it.
                    if (countTimeDatas[currentIdx].count < count && countTimeDatas.Length - 1 > currentIdx)
                    {
                        currentIdx++;
                        count = 0;
                    }
                }
            }
            yield return null;
        }
        // Cancels only when this same press is still held but lost repeating or, under
        // callbackOnlyEnable, became disabled.
        if (id == pressId && isDown && (!continuousPressEnabled || (callbackOnlyEnable && !isEnable)))
        {
            gestureCancelled = true;
        }
        // Runs whenever the loop ends, including when a newer press replaced this one.
        completeCallback?.Invoke();
    }

    private enum Type
    {
        NONE,
        SCALE,
        MOVING
    }
}
