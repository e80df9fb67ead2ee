// Small working replacement for the DOTween library (DG.Tweening), written for this project:
// only the tweens and settings the game calls. A tween takes its start value when it starts
// (after its delay) and eases to its end value over scaled time, or over real time when set
// independent. The player loop updates the tweens every frame.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public enum Ease
    {
        Linear,
        InOutQuad,
        OutQuad
    }

    public enum UpdateType
    {
        Normal
    }

    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T value);
    public delegate void TweenCallback();

    public class Tween
    {
        internal object Target;
        readonly float _duration;
        readonly Func<Action<float>> _begin;
        Action<float> _apply;
        float _delay;
        float _elapsed;
        bool _independent;
        Ease _ease = Ease.OutQuad;
        TweenCallback _onUpdate;
        TweenCallback _onComplete;
        internal bool Killed;

        /// <summary>
        /// begin is called when the tween starts: it reads the start value and returns what
        /// applies the eased progress from 0 to 1.
        /// </summary>
        internal Tween(object target, float duration, Func<Action<float>> begin)
        {
            Target = target;
            _duration = duration;
            _begin = begin;
        }

        public Tween SetEase(Ease ease)
        {
            _ease = ease;
            return this;
        }

        public Tween SetDelay(float delay)
        {
            _delay = delay;
            return this;
        }

        public Tween SetUpdate(bool isIndependentUpdate)
        {
            _independent = isIndependentUpdate;
            return this;
        }

        /// <summary>
        /// updateType is ignored in this stub, whose tweens all run in the single update that the
        /// player loop drives; in DOTween it selects the update loop.
        /// </summary>
        public Tween SetUpdate(UpdateType updateType, bool isIndependentUpdate)
        {
            return SetUpdate(isIndependentUpdate);
        }

        public Tween OnUpdate(TweenCallback action)
        {
            _onUpdate = action;
            return this;
        }

        public Tween OnComplete(TweenCallback action)
        {
            _onComplete = action;
            return this;
        }

        /// <summary>
        /// Advances the tween; true once it has completed.
        /// </summary>
        internal bool Step(float deltaTime, float unscaledDeltaTime)
        {
            _elapsed += _independent ? unscaledDeltaTime : deltaTime;
            if (_elapsed < _delay)
                return false;
            if (_apply == null)
                _apply = _begin();
            float t = _duration > 0 ? Math.Min(1, (_elapsed - _delay) / _duration) : 1;
            _apply(Eased(t));
            _onUpdate?.Invoke();
            if (t < 1)
                return false;
            _onComplete?.Invoke();
            return true;
        }

        float Eased(float t)
        {
            switch (_ease)
            {
                case Ease.Linear:
                    return t;
                case Ease.InOutQuad:
                    return t < 0.5f ? 2 * t * t : 1 - (2 - 2 * t) * (2 - 2 * t) / 2;
                default:
                    return 1 - (1 - t) * (1 - t);
            }
        }
    }

    public static class DOTween
    {
        static readonly List<Tween> _tweens = new List<Tween>();

        public static Tween To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return Add(null, duration, () =>
            {
                float start = getter();
                return t => setter(start + (endValue - start) * t);
            });
        }

        internal static Tween Add(object target, float duration, Func<Action<float>> begin)
        {
            var tween = new Tween(target, duration, begin);
            _tweens.Add(tween);
            return tween;
        }

        /// <summary>
        /// Drops the target's tweens (every tween when target is null) without completing them.
        /// </summary>
        public static int Kill(object target)
        {
            int count = 0;
            foreach (var tween in _tweens)
            {
                if (target == null || tween.Target == target)
                {
                    tween.Killed = true;
                    count++;
                }
            }
            _tweens.RemoveAll(t => t.Killed);
            return count;
        }

        public static int KillAll()
        {
            return Kill(null);
        }

        internal static void UpdateAll(float deltaTime, float unscaledDeltaTime)
        {
            foreach (var tween in _tweens.ToArray())
            {
                if (!tween.Killed && tween.Step(deltaTime, unscaledDeltaTime))
                    tween.Killed = true;
            }
            _tweens.RemoveAll(t => t.Killed);
        }
    }

    public static class DOVirtual
    {
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            return DOTween.Add(null, 0, () => t => { }).SetDelay(delay).SetUpdate(ignoreTimeScale).OnComplete(callback);
        }
    }

    public static class ShortcutExtensions
    {
        public static Tween DOColor(this Image target, Color endValue, float duration)
        {
            return DOTween.Add(target, duration, () =>
            {
                var start = target.color;
                return t => target.color = new Color(Lerp(start.r, endValue.r, t), Lerp(start.g, endValue.g, t), Lerp(start.b, endValue.b, t), Lerp(start.a, endValue.a, t));
            });
        }

        public static Tween DOFade(this Image target, float endValue, float duration)
        {
            return DOTween.Add(target, duration, () =>
            {
                var start = target.color;
                return t => target.color = new Color(start.r, start.g, start.b, Lerp(start.a, endValue, t));
            });
        }

        public static Tween DOFillAmount(this Image target, float endValue, float duration)
        {
            return DOTween.Add(target, duration, () =>
            {
                float start = target.fillAmount;
                return t => target.fillAmount = Lerp(start, endValue, t);
            });
        }

        public static Tween DOSizeDelta(this RectTransform target, Vector2 endValue, float duration)
        {
            return DOTween.Add(target, duration, () =>
            {
                var start = target.sizeDelta;
                return t => target.sizeDelta = new Vector2(Lerp(start.x, endValue.x, t), Lerp(start.y, endValue.y, t));
            });
        }

        public static int DOKill(this Component target)
        {
            return DOTween.Kill(target);
        }

        static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }
    }
}
