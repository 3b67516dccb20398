// Stand-in for DOTween's Tween, Tweener, TweenCallback, Ease and easing (DG.Tweening), written from the game's calls.
using System;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease { Linear, InSine, InQuad, OutQuad, InCirc, OutCirc }

    /// <summary>A tween that the hidden runner advances each frame until it completes or is killed.</summary>
    public abstract class Tween
    {
        internal float duration;
        internal float delay;
        internal float delayElapsed;
        internal float elapsed;
        internal Ease ease = Ease.OutQuad;
        internal bool isRelative;
        internal bool unscaled;
        internal bool started;
        internal bool active = true;
        internal bool playing = true;
        internal bool completed;
        public object target;
        internal TweenCallback onComplete;
        internal TweenCallback onUpdate;
        internal TweenCallback onKill;

        /// <summary>Reads the start values; runs once, when the delay is over.</summary>
        internal abstract void Startup();

        /// <summary>Applies the eased position (0 = start, 1 = end).</summary>
        internal abstract void Apply(float t);

        internal void Step(float deltaTime)
        {
            if (!active || !playing) return;
            if (target is UnityEngine.Object o && o == null)
            {
                active = false;
                return;
            }
            if (delayElapsed < delay)
            {
                delayElapsed += deltaTime;
                if (delayElapsed < delay) return;
                deltaTime = delayElapsed - delay;
            }
            if (!Begin()) return;
            elapsed += deltaTime;
            bool done = elapsed >= duration;
            if (!SafeApply(done ? 1f : Core.Easing.EaseManager.Evaluate(ease, elapsed / duration))) return;
            Call(onUpdate);
            if (done && active)
            {
                completed = true;
                Call(onComplete);
                Kill(false);
            }
        }

        internal void Kill(bool complete)
        {
            if (!active) return;
            // A tween completes once: a kill from inside its own OnComplete does not complete it again.
            if (complete && !completed && Begin() && SafeApply(1f))
            {
                completed = true;
                Call(onComplete);
                if (!active) return;
            }
            active = false;
            Call(onKill);
        }

        bool Begin()
        {
            if (started) return true;
            started = true;
            try
            {
                Startup();
                return true;
            }
            catch (Exception e)
            {
                return Fail(e);
            }
        }

        bool SafeApply(float t)
        {
            try
            {
                Apply(t);
                return true;
            }
            catch (Exception e)
            {
                return Fail(e);
            }
        }

        // A tween whose target fails (for example a destroyed object) is dropped quietly, as in safe mode.
        bool Fail(Exception e)
        {
            active = false;
            Debug.LogWarning("DOTween: a tween was killed because its target failed: " + e.Message);
            return false;
        }

        static void Call(TweenCallback callback)
        {
            if (callback == null) return;
            try
            {
                callback();
            }
            catch (Exception e)
            {
                Debug.LogWarning("DOTween: an error inside a tween callback was taken care of: " + e);
            }
        }
    }

    public abstract class Tweener : Tween { }

    /// <summary>Tweens a value read with a getter and written with a setter.</summary>
    internal sealed class ValueTweener<T> : Tweener
    {
        readonly Core.DOGetter<T> getter;
        readonly Core.DOSetter<T> setter;
        readonly T endValue;
        readonly Func<T, T, float, T> lerp;
        readonly Func<T, T, T> add;
        T from;
        T to;

        internal ValueTweener(Core.DOGetter<T> getter, Core.DOSetter<T> setter, T endValue, float duration,
            Func<T, T, float, T> lerp, Func<T, T, T> add)
        {
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = duration;
            this.lerp = lerp;
            this.add = add;
        }

        internal override void Startup()
        {
            from = getter();
            to = isRelative ? add(from, endValue) : endValue;
        }

        internal override void Apply(float t) => setter(lerp(from, to, t));
    }

    /// <summary>Shakes a transform's local position around where it started, ending back there.</summary>
    internal sealed class ShakeTweener : Tweener
    {
        static readonly System.Random random = new System.Random();
        readonly Transform transform;
        readonly float strength;
        readonly int vibrato;
        Vector3 origin;
        Vector3 offset;
        int segment = -1;

        internal ShakeTweener(Transform transform, float duration, float strength, int vibrato)
        {
            this.transform = transform;
            this.duration = duration;
            this.strength = strength;
            this.vibrato = vibrato;
        }

        internal override void Startup() => origin = transform.localPosition;

        internal override void Apply(float t)
        {
            if (t >= 1f)
            {
                transform.localPosition = origin;
                return;
            }
            int now = (int)(elapsed * Math.Max(1, vibrato));
            if (now != segment)
            {
                segment = now;
                double angle = random.NextDouble() * Math.PI * 2;
                offset = new Vector3((float)Math.Cos(angle), (float)Math.Sin(angle), 0f);
            }
            transform.localPosition = origin + offset * (strength * (1f - t));
        }
    }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening.Core.Easing
{
    public static class EaseManager
    {
        public static float Evaluate(Ease ease, float t)
        {
            if (t >= 1f) return 1f;
            switch (ease)
            {
                case Ease.InSine: return 1f - (float)Math.Cos(t * Math.PI / 2);
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return t * (2f - t);
                case Ease.InCirc: return 1f - (float)Math.Sqrt(1f - t * t);
                case Ease.OutCirc: return (float)Math.Sqrt(1f - (t - 1f) * (t - 1f));
                default: return t;
            }
        }
    }
}
