/*
 * Plays DOTween presets on this object's transform or on the alpha of an Image, Text and
 * TextMeshPro found under it. defaultEvent runs through Play, which also runs on enable when auto
 * is set; downEvent runs on pointer down, and upEvent on pointer up or exit after a down. Every
 * Play kills the running tweens before it starts, so one preset runs at a time. Awake records the
 * starting local scale and position, and SCALE and MOVING values are relative to them. On
 * completion a tween fires completeEvent and, with loop set and the object active, replays the
 * same preset while currentLoopCount counts passes.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

public class ObjectTweener : MonoBehaviour, IPointerDownHandler, IPointerExitHandler, IPointerUpHandler
{    
    public enum Type
    {
        NONE, SCALE, MOVING, FADE, ROTATE
    }

    [System.Serializable]
    public class Data
    {
        /// <summary>
        /// Selects how initValue and targetValue are read: SCALE multiplies the scale recorded in
        /// Awake, MOVING offsets the local position recorded in Awake, FADE uses only x as alpha,
        /// ROTATE sets absolute local Euler angles, and NONE starts no tween.
        /// </summary>
        public Type type;

        /// <summary>
        /// When true the property snaps to initValue before tweening; otherwise the tween starts
        /// from the current value.
        /// </summary>
        public bool init;
        public Vector3 initValue;

        public Vector3 targetValue;

        public float duration;
        public Ease ease;
        public float delay;

        /// <summary>
        /// Nonzero components add a random offset from minus half the value up to the full value;
        /// for example 2 on x gives an offset between -1 and 2.
        /// </summary>
        public Vector3 randomPos;
        public Vector3 randomScale;
    }

    [SerializeField]
    protected Data downEvent;

    [SerializeField]
    protected Data upEvent;

    [SerializeField]
    protected Data defaultEvent;

    /// <summary>
    /// Only the latest tween is kept here. Completion handlers clear it, so Play and OnDisable
    /// never kill a finished tween through it.
    /// </summary>
    protected DG.Tweening.Tweener tweener;

    [SerializeField]
    protected bool auto;

    [SerializeField]
    protected bool loop;

    /// <summary>
    /// Replays allowed after the first pass when loop is set; a value of 0 or less never triggers
    /// the cutoff in Play, so looping has no limit.
    /// </summary>
    [SerializeField]
    protected int loopCount;

    [SerializeField]
    protected UnityEvent completeEvent;

    protected Vector3 defaultScale;
    protected Vector3 defaultPosition;

    [SerializeField]
    protected bool initLocalPosition;

    protected Image image;
    protected Text text;
    protected SpriteRenderer sprite;
    protected NicerOutline nicerOutline;
    protected TMPro.TextMeshPro tmp;

    /// <summary>
    /// Reset by Play(), pointer down and the pointer up paths; each completion increments it before
    /// replaying.
    /// </summary>
    protected int currentLoopCount;

    void Awake()
    {
        defaultScale = transform.localScale;
        defaultPosition = transform.localPosition;

        // GetComponentInChildren checks this object first and then its children, taking the first
        // match, so fade targets are fixed once Awake has run.
        if (image == null)
            image = GetComponentInChildren<Image>();
        if (text == null)
            text = GetComponentInChildren<Text>();
        if (sprite == null)
            sprite = GetComponentInChildren<SpriteRenderer>();
        if (nicerOutline == null)
            nicerOutline = GetComponentInChildren<NicerOutline>();
        if (tmp == null)
            tmp = GetComponentInChildren<TMPro.TextMeshPro>();

    }

    void OnEnable()
    {
        if (auto)
        {
            Play();
        }
    }

    /// <summary>
    /// RemoveAllListeners removes only listeners added from code, so listeners assigned in the
    /// Inspector still fire alongside the new one.
    /// </summary>
    public void SetCompleteEvent(UnityAction complete)
    {
        completeEvent.RemoveAllListeners();
        completeEvent.AddListener(complete);
    }

    public virtual void Play()
    {        
        currentLoopCount = 0;
        Play(defaultEvent);
    }

    void OnDisable()
    {
        if (tweener != null)
        {
            tweener.Kill();
        }
        // FADE tweens target this component and are caught here; the other tween types are reached
        // only through the tweener field.
        DOTween.Kill(this);
    }

    public virtual void Play(Data data)
    {
        // A disabled component returns before the running tweens are killed, so they keep going.
        if (enabled == false)
            return;

        if (tweener != null)
        {
            tweener.Kill();
        }
        DOTween.Kill(this);

        // With loopCount 2 the preset runs at counts 0, 1 and 2 and stops at 3, which makes three
        // passes in all; the kill above has already run by then.
        if (loop && loopCount > 0 && currentLoopCount > loopCount)
            return;

        // Runs on every pass and before the random offset; MOVING still tweens relative to the
        // position recorded in Awake.
        if (initLocalPosition)
            transform.localPosition = Vector3.zero;

        // Added in world space to the current position, so with loop set the offsets build up from
        // pass to pass unless something resets the position.
        if (Vector3.zero != data.randomPos)
        {
            transform.position += new Vector3(UnityEngine.Random.Range(-data.randomPos.x * 0.5f, data.randomPos.x),
                UnityEngine.Random.Range(-data.randomPos.y * 0.5f, data.randomPos.y),
                UnityEngine.Random.Range(-data.randomPos.z * 0.5f, data.randomPos.z));
        }

        // Replaces the scale with one plus the offset instead of scaling the value recorded in
        // Awake; SCALE with init then overwrites it.
        if (Vector3.zero != data.randomScale)
        {
            transform.localScale = Vector3.one + new Vector3(UnityEngine.Random.Range(-data.randomScale.x * 0.5f, data.randomScale.x),
                UnityEngine.Random.Range(-data.randomScale.y * 0.5f, data.randomScale.y),
                UnityEngine.Random.Range(-data.randomScale.z * 0.5f, data.randomScale.z));
        }

        // NONE matches no case, so no tween starts and completeEvent never fires for it.
        switch (data.type)
        {

            case Type.SCALE:
                {
                    if (data.init)
                        transform.localScale = new Vector3(defaultScale.x * data.initValue.x,
                            defaultScale.y * data.initValue.y,
                            defaultScale.z * data.initValue.z);

                    // Example: a recorded scale of (2, 2, 1) and a targetValue of (1.5, 1.5, 1)
                    // tween to (3, 3, 1).
                    Vector3 during = new Vector3(defaultScale.x * data.targetValue.x,
                            defaultScale.y * data.targetValue.y,
                            defaultScale.z * data.targetValue.z);

                    tweener = transform.DOScale(during,
                        data.duration).SetDelay(data.delay).SetEase(data.ease)
                        .OnComplete(() =>
                        {
                            tweener = null;
                            if (completeEvent != null)
                                completeEvent.Invoke();

                            // Play checks only enabled, so this check is what stops replays once
                            // the object is inactive in the hierarchy.
                            if (loop && gameObject.activeInHierarchy)
                            {
                                currentLoopCount++;
                                Play(data);
                            }
                        });
                    break;
                }
            case Type.MOVING:
                {
                    if (data.init)
                        transform.localPosition = defaultPosition + data.initValue;

                    tweener = transform.DOLocalMove(defaultPosition + data.targetValue,
                        data.duration).SetDelay(data.delay).SetEase(data.ease)
                        .OnComplete(() => {
                            tweener = null;
                            if (completeEvent != null)
                                completeEvent.Invoke();

                            if (loop && gameObject.activeInHierarchy)
                            {
                                currentLoopCount++;
                                Play(data);
                            }
                        });
                    break;
                }
            case Type.FADE:
                {
                    // Each present target starts its own tween, but the field keeps only the last
                    // one, so all of them use this component as target and are killed together.
                    if (image != null)
                    {
                        if (data.init)
                            image.color = new Color(image.color.r, image.color.g, image.color.b, data.initValue.x);

                        tweener = DOTween.ToAlpha(() => image.color, x => image.color = x, data.targetValue.x, data.duration)
                            .SetDelay(data.delay).SetEase(data.ease).SetTarget(this)
                            .OnComplete(() => {
                                tweener = null;
                                // Kill(this) removes the other fade tweens before they complete,
                                // so completeEvent and the replay run once per pass even when
                                // several targets fade.
                                DOTween.Kill(this);
                                if (completeEvent != null)
                                    completeEvent.Invoke();

                                if (loop && gameObject.activeInHierarchy)
                                {
                                    currentLoopCount++;
                                    Play(data);
                                }
                            }); ;
                    }
                    if (text != null)
                    {
                        if (data.init)
                            text.color = new Color(text.color.r, text.color.g, text.color.b, data.initValue.x);

                        tweener = DOTween.ToAlpha(() => text.color, x => text.color = x, data.targetValue.x, data.duration)
                            .SetDelay(data.delay).SetEase(data.ease).SetTarget(this)
                            .OnComplete(() => {
                                tweener = null;
                                DOTween.Kill(this);
                                if (completeEvent != null)
                                    completeEvent.Invoke();

                                if (loop && gameObject.activeInHierarchy)
                                {
                                    currentLoopCount++;
                                    Play(data);
                                }
                            }); ;
                    }
                    if (this.tmp != null)
                    {
                        if (data.init)
                            tmp.color = new Color(tmp.color.r, tmp.color.g, tmp.color.b, data.initValue.x);

                        tweener = DOTween.ToAlpha(() => tmp.color, x => tmp.color = x, data.targetValue.x, data.duration)
                            .SetDelay(data.delay).SetEase(data.ease).SetTarget(this)
                            .OnComplete(() => {
                                tweener = null;
                                DOTween.Kill(this);
                                if (completeEvent != null)
                                    completeEvent.Invoke();

                                if (loop && gameObject.activeInHierarchy)
                                {
                                    currentLoopCount++;
                                    Play(data);
                                }
                            }); ;
                    }
                    break;
                }
            case Type.ROTATE:
                {
                    if (data.init)
                        transform.localEulerAngles = data.initValue;

                    // Euler angles are interpolated as a plain Vector3, so 0 to 360 on z turns a
                    // full circle instead of taking the shortest path. No target is set, so only
                    // the tweener field can kill this tween.
                    tweener = DOTween.To(() => transform.localEulerAngles, x => transform.localEulerAngles = x, data.targetValue, data.duration)
                        .SetDelay(data.delay).SetEase(data.ease)
                        .OnComplete(() => {
                            tweener = null;
                            if (completeEvent != null)
                                completeEvent.Invoke();

                            if (loop && gameObject.activeInHierarchy)
                            {
                                currentLoopCount++;
                                Play(data);
                            }
                        });
                    break;
                }
        }
    }

    /// <summary>
    /// Set on pointer down so the up preset plays only after a press began on this object; exit
    /// clears it, so a later pointer up plays nothing.
    /// </summary>
    private bool isDown;
    
    public void OnPointerDown(PointerEventData pointerEventData)
    {
        isDown = true;

        if (downEvent != null)
        {
            currentLoopCount = 0;
            Play(downEvent);
        }
    }

    public void OnPointerExit(PointerEventData pointerEventData)
    {
        if (isDown)
        {
            if (upEvent != null)
            {
                currentLoopCount = 0;
                Play(upEvent);
            }
        }
        isDown = false;
    }

    public void OnPointerUp(PointerEventData pointerEventData)
    {
        if (isDown)
        {
            if (upEvent != null)
            {
                currentLoopCount = 0;
                Play(upEvent);
            }
        }
        isDown = false;
    }
}
