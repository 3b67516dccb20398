// Stand-in for DOTween's tween settings, tween control and shortcut extensions (DG.Tweening + DOTween modules), written from the game's calls.
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { t.onKill = action; return t; }
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        public static T SetRelative<T>(this T t, bool isRelative = true) where T : Tween { t.isRelative = isRelative; return t; }

        /// <summary>With true the tween runs on unscaled time.</summary>
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.unscaled = isIndependentUpdate; return t; }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false) => t.Kill(complete);
        public static bool IsActive(this Tween t) => t.active;
        public static T Pause<T>(this T t) where T : Tween { t.playing = false; return t; }
    }

    public static class ShortcutExtensions
    {
        static Tweener On(Component target, Tweener tween)
        {
            tween.target = target;
            return tween;
        }

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration) =>
            On(target, DOTween.To(() => target.position, x => target.position = x, endValue, duration));

        public static Tweener DOMoveX(this Transform target, float endValue, float duration) =>
            On(target, DOTween.To(() => target.position.x, x =>
            {
                Vector3 p = target.position;
                p.x = x;
                target.position = p;
            }, endValue, duration));

        public static Tweener DOMoveY(this Transform target, float endValue, float duration) =>
            On(target, DOTween.To(() => target.position.y, y =>
            {
                Vector3 p = target.position;
                p.y = y;
                target.position = p;
            }, endValue, duration));

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration) =>
            On(target, DOTween.To(() => target.localPosition, x => target.localPosition = x, endValue, duration));

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration) =>
            On(target, DOTween.To(() => target.localPosition.y, y =>
            {
                Vector3 p = target.localPosition;
                p.y = y;
                target.localPosition = p;
            }, endValue, duration));

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            On(target, DOTween.To(() => target.localScale, x => target.localScale = x, endValue, duration));

        public static Tweener DOScale(this Transform target, float endValue, float duration) =>
            DOScale(target, new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10) =>
            On(target, DOTween.Add(new ShakeTweener(target, duration, strength, vibrato)));

        /// <summary>Kills the tweens started on this component; returns how many.</summary>
        public static int DOKill(this Component target, bool complete = false) => DOTween.KillTarget(target, complete);
    }

    public static class DOTweenModuleSprite
    {
        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration)
        {
            Tweener tween = DOTween.To(() => target.color.a, a =>
            {
                Color c = target.color;
                c.a = a;
                target.color = c;
            }, endValue, duration);
            tween.target = target;
            return tween;
        }
    }
}
