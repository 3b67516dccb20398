// Stand-in for DOTween's static DOTween class and its update component (DG.Tweening), written from the game's calls.
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        static readonly List<Tween> tweens = new List<Tween>();
        static DOTweenComponent runner;

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            Add(new ValueTweener<float>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t, (a, b) => a + b));

        public static Tweener To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration) =>
            Add(new ValueTweener<Vector2>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t, (a, b) => a + b));

        public static Tweener To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration) =>
            Add(new ValueTweener<Vector3>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t, (a, b) => a + b));

        public static Tweener To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration) =>
            Add(new ValueTweener<Color>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t, (a, b) => a + b));

        /// <summary>Tweens only the alpha of a colour.</summary>
        public static Tweener ToAlpha(DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration) =>
            To(() => getter().a, a =>
            {
                Color c = getter();
                c.a = a;
                setter(c);
            }, endValue, duration);

        /// <summary>Kills every tween, completing them first when asked; returns how many were killed.</summary>
        public static int KillAll(bool complete = false)
        {
            int count = 0;
            foreach (Tween tween in tweens.ToArray())
            {
                if (!tween.active) continue;
                tween.Kill(complete);
                count++;
            }
            tweens.Clear();
            return count;
        }

        /// <summary>Kills the tweens whose target is the given object; returns how many.</summary>
        public static int Kill(object target, bool complete = false) => KillTarget(target, complete);

        /// <summary>Drops every tween without calling any of its callbacks.</summary>
        public static void Clear(bool destroy = false)
        {
            foreach (Tween tween in tweens) tween.active = false;
            tweens.Clear();
        }

        internal static T Add<T>(T tween) where T : Tween
        {
            if (runner == null)
            {
                var go = new GameObject("[DOTween]");
                go.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<DOTweenComponent>();
            }
            tweens.Add(tween);
            return tween;
        }

        internal static int KillTarget(object target, bool complete)
        {
            int count = 0;
            foreach (Tween tween in tweens.ToArray())
            {
                if (!tween.active || !ReferenceEquals(tween.target, target)) continue;
                tween.Kill(complete);
                count++;
            }
            return count;
        }

        internal static void Update(float deltaTime, float unscaledDeltaTime)
        {
            foreach (Tween tween in tweens.ToArray())
                tween.Step(tween.unscaled ? unscaledDeltaTime : deltaTime);
            tweens.RemoveAll(t => !t.active);
        }

        internal static void RunnerDestroyed(DOTweenComponent component)
        {
            if (!ReferenceEquals(runner, component)) return;
            runner = null;
            Clear();
        }
    }
}

namespace DG.Tweening.Core
{
    /// <summary>Advances the tweens on the engine's frames; lives on a hidden object kept across scenes.</summary>
    public class DOTweenComponent : MonoBehaviour
    {
        void Update() => DOTween.Update(Time.deltaTime, Time.unscaledDeltaTime);

        void OnDestroy() => DOTween.RunnerDestroyed(this);
    }
}
