using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// BGM and sound effects. Clips are loaded by name from "Sound/&lt;name&gt;" through BundleManager
/// and kept once loaded. Volumes and mutes come from the option keys OptionManager writes
/// ("BGM"/"EFFECT" volumes, "OPTION_BGM"/"OPTION_EFFECT" mute flags) and are changed through
/// OptionManager.Set.
/// </summary>
public class SoundManager : Singleton<SoundManager>
{
    private const string SoundResourceRoot = "Sound/";
    private const string ClickSoundPath = "SFX_Btn_Touch";
    private const string SkillCastLoopPath = "SFX_Skill_Cast_Loop";
    private const string SkillCastSoundPrefix = "SFX_Skill_Cast_";
    /// <summary>Seconds a hum takes to fade out when it is stopped with fade.</summary>
    private const float HumFadeTime = 0.2f;

    private AudioSource bgmSource;
    private AudioSource effectSource;
    private AudioSource humSource;

    private float bgmVolume = 1f;
    private float effectVolume = 1f;
    private bool bgmMute;
    private bool effectMute;
    private string currentBgm;

    private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    /// <summary>Names already looked up without a clip, so a missing sound is not searched for again.</summary>
    private readonly HashSet<string> missingClips = new HashSet<string>();
    /// <summary>The frame each clip last started, so one clip is not stacked many times in a frame.</summary>
    private readonly Dictionary<AudioClip, int> lastPlayFrames = new Dictionary<AudioClip, int>();

    /// <summary>Hum end time (Time.time) per owner. The hum plays while any owner is listed.</summary>
    private readonly Dictionary<MonoBehaviour, float> humOwners = new Dictionary<MonoBehaviour, float>();
    private readonly List<MonoBehaviour> humRemoveBuffer = new List<MonoBehaviour>();
    private Coroutine humFade;

    protected override void Awake()
    {
        base.Awake();
        bgmSource = gameObject.AddComponent<AudioSource>();
        bgmSource.loop = true;
        effectSource = gameObject.AddComponent<AudioSource>();
        humSource = gameObject.AddComponent<AudioSource>();
        humSource.loop = true;

        // The saved options apply from the start; OptionManager.Set changes them later.
        bgmVolume = PlayerPrefs.GetFloat("BGM", 1f);
        effectVolume = PlayerPrefs.GetFloat("EFFECT", 1f);
        bgmMute = PlayerPrefs.GetInt("OPTION_BGM", 0) == 1;
        effectMute = PlayerPrefs.GetInt("OPTION_EFFECT", 0) == 1;
        ApplyVolumes();
    }

    private void Update()
    {
        if (humOwners.Count == 0)
        {
            return;
        }

        // An owner leaves when its time is up or when it was destroyed without ending its hum.
        float now = Time.time;
        humRemoveBuffer.Clear();
        foreach (var pair in humOwners)
        {
            if (pair.Key == null || now >= pair.Value)
            {
                humRemoveBuffer.Add(pair.Key);
            }
        }
        for (int i = 0; i < humRemoveBuffer.Count; i++)
        {
            humOwners.Remove(humRemoveBuffer[i]);
        }
        if (humOwners.Count == 0)
        {
            StopHum(false);
        }
    }

    /// <summary>
    /// The same BGM (names compared ignoring case) keeps playing instead of restarting.
    /// </summary>
    public void PlayBGM(string name, bool loop = true)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        if (bgmSource.isPlaying && string.Equals(currentBgm, name, System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        AudioClip clip = GetClip(name);
        currentBgm = name;
        bgmSource.Stop();
        bgmSource.clip = clip;
        bgmSource.loop = loop;
        if (clip != null)
        {
            bgmSource.Play();
        }
    }

    public void PlayClick()
    {
        PlayEffect(ClickSoundPath);
    }

    public void PlayEffect(string name)
    {
        PlayEffect(name, 1f);
    }

    /// <summary>
    /// A sound made by owner. Nothing plays for an owner that is gone or inactive.
    /// </summary>
    public void PlayEffect(GameObject owner, string name, float volume)
    {
        if (owner == null || !owner.activeInHierarchy)
        {
            return;
        }
        PlayEffect(name, volume);
    }

    private void PlayEffect(string name, float volume)
    {
        if (string.IsNullOrEmpty(name) || effectMute)
        {
            return;
        }

        AudioClip clip = GetClip(name);
        if (clip == null)
        {
            return;
        }

        // Many attackers hitting in the same frame play the clip once.
        int frame = Time.frameCount;
        if (lastPlayFrames.TryGetValue(clip, out int lastFrame) && lastFrame == frame)
        {
            return;
        }
        lastPlayFrames[clip] = frame;
        effectSource.PlayOneShot(clip, volume);
    }

    /// <summary>
    /// Loads the clip ahead of its first use, so playing it later does not load synchronously.
    /// </summary>
    public IEnumerator PreLoadEffectAsync(string name)
    {
        if (string.IsNullOrEmpty(name) || clips.ContainsKey(name) || missingClips.Contains(name))
        {
            yield break;
        }

        AudioClip loaded = null;
        yield return BundleManager.LoadAsync<AudioClip>(SoundResourceRoot + name, clip => loaded = clip);
        if (loaded != null)
        {
            clips[name] = loaded;
        }
        else
        {
            missingClips.Add(name);
        }
    }

    /// <summary>
    /// Cast sound of a skill: "SFX_Skill_Cast_&lt;id&gt;", or the shared loop for id 0.
    /// </summary>
    public static string GetSkillCastSoundPath(int skillId)
    {
        return skillId > 0 ? SkillCastSoundPrefix + skillId : SkillCastLoopPath;
    }

    /// <summary>
    /// Starts (or extends) owner's cast hum for duration seconds. The hum uses the skill's cast
    /// sound, or the shared loop when the skill has none.
    /// </summary>
    public void BeginSkillCastHum(MonoBehaviour owner, float duration, int skillId)
    {
        if (owner == null || duration <= 0f)
        {
            return;
        }

        humOwners[owner] = Time.time + duration;

        AudioClip clip = GetClip(GetSkillCastSoundPath(skillId));
        if (clip == null)
        {
            clip = GetClip(SkillCastLoopPath);
        }
        if (clip == null)
        {
            return;
        }

        if (humFade != null)
        {
            StopCoroutine(humFade);
            humFade = null;
            ApplyVolumes();
        }
        if (!humSource.isPlaying || humSource.clip != clip)
        {
            humSource.clip = clip;
            humSource.Play();
        }
    }

    /// <summary>
    /// Ends owner's hum before its time; the hum stops when no other owner is casting.
    /// </summary>
    public void EndSkillCastHum(MonoBehaviour owner)
    {
        if (owner == null || !humOwners.Remove(owner))
        {
            return;
        }
        if (humOwners.Count == 0)
        {
            StopHum(false);
        }
    }

    /// <summary>
    /// Forgets every owner. With fade the hum dies out over a short time, otherwise it stops at once.
    /// </summary>
    public void StopAllSkillCastHum(bool fade = true)
    {
        humOwners.Clear();
        StopHum(fade);
    }

    public void SetBgmMute(bool mute)
    {
        bgmMute = mute;
        ApplyVolumes();
    }

    public void SetEffectMute(bool mute)
    {
        effectMute = mute;
        ApplyVolumes();
    }

    public void SetVolumeBGM(float volume)
    {
        bgmVolume = Mathf.Clamp01(volume);
        ApplyVolumes();
    }

    public void SetVolumeEffect(float volume)
    {
        effectVolume = Mathf.Clamp01(volume);
        ApplyVolumes();
    }

    private void ApplyVolumes()
    {
        bgmSource.volume = bgmVolume;
        bgmSource.mute = bgmMute;
        effectSource.volume = effectVolume;
        effectSource.mute = effectMute;
        humSource.volume = effectVolume;
        humSource.mute = effectMute;
    }

    private void StopHum(bool fade)
    {
        if (!humSource.isPlaying)
        {
            return;
        }
        if (!fade || !isActiveAndEnabled)
        {
            if (humFade != null)
            {
                StopCoroutine(humFade);
                humFade = null;
            }
            humSource.Stop();
            ApplyVolumes();
            return;
        }
        if (humFade == null)
        {
            humFade = StartCoroutine(FadeOutHum());
        }
    }

    private IEnumerator FadeOutHum()
    {
        float start = humSource.volume;
        float time = 0f;
        while (time < HumFadeTime)
        {
            yield return null;
            time += Time.unscaledDeltaTime;
            humSource.volume = Mathf.Lerp(start, 0f, time / HumFadeTime);
        }
        humSource.Stop();
        humFade = null;
        ApplyVolumes();
    }

    private AudioClip GetClip(string name)
    {
        if (clips.TryGetValue(name, out AudioClip clip) && clip != null)
        {
            return clip;
        }
        if (missingClips.Contains(name))
        {
            return null;
        }

        clip = BundleManager.Load<AudioClip>(SoundResourceRoot + name);
        if (clip != null)
        {
            clips[name] = clip;
        }
        else
        {
            missingClips.Add(name);
        }
        return clip;
    }
}
