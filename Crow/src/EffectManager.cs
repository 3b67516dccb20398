/*
 * Owns a pool of effect prefabs loaded by name from the Prefabs/Effect/ folder and hands out,
 * preloads, takes back and clears effects that live under its transform. TryPlayPooledEffect can
 * hold one effect name to one play per minimum interval. IsClearing is true only while Clear runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class EffectManager : Singleton<EffectManager>
{
    public bool IsClearing { get; private set; }

    ObjectPooler<Effect> effectPooler = new ObjectPooler<Effect>("Prefabs/Effect/");
    private readonly Dictionary<string, double> lastBoundedPlayTimes = new Dictionary<string, double>();

    protected override void Awake()
    {
        base.Awake();
    }

    public Effect GetEffect(string name)
    {
        return effectPooler.Get(name, transform);
    }

    /// <summary>
    /// Throttles per name on unscaled time, so pausing or slowing the game does not change it:
    /// interval 0.2 with a last play at 10.0 rejects a call at 10.15 and accepts one at 10.25. The
    /// time is recorded only once a pooled effect is obtained.
    /// </summary>
    public bool TryPlayPooledEffect(string name, Transform parent, Vector3 position, float scale = 1f, float angle = 0f, float minimumIntervalSeconds = 0f)
    {
        if (string.IsNullOrEmpty(name))
            return false;

        double now = Time.unscaledTimeAsDouble;
        if (minimumIntervalSeconds > 0f
            && lastBoundedPlayTimes.TryGetValue(name, out double lastPlayTime)
            && now - lastPlayTime < minimumIntervalSeconds)
            return false;

        if (!effectPooler.TryGet(name, parent, out Effect effect))
            return false;

        lastBoundedPlayTimes[name] = now;
        effect.Play(parent, position, scale, angle);
        return true;
    }

    public IEnumerator PreLoadAsync(string name, int targetCount = 1)
    {
        if (string.IsNullOrEmpty(name))
            yield break;

        yield return effectPooler.PreLoadAsync(name, targetCount, transform);
    }

    public void Put(Effect effect)
    {
        effectPooler.Put(effect);
    }

    // 활성 이펙트를 모두 완료 처리합니다.
    public void ReturnActiveEffects()
    {
        // Walking from the last child keeps indices valid if completing an effect moves it out of
        // this transform.
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Effect effect = transform.GetChild(i).GetComponent<Effect>();
            if (effect != null && effect.gameObject.activeSelf)
                effect.Complete();
        }
    }

    public void Clear()
    {
        IsClearing = true;
        try
        {
            effectPooler.Clear();
            lastBoundedPlayTimes.Clear();
            for (int i = transform.childCount - 1; i >= 0; i--)
                GameObject.Destroy(transform.GetChild(i).gameObject);
        }
        finally
        {
            // Reset in finally, so IsClearing does not stay true if clearing throws.
            IsClearing = false;
        }
    }
}
