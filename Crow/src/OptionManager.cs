/*
 * Keeps game options in PlayerPrefs and mirrors the integer ones in an in-memory dictionary keyed
 * by Type. Init runs from Awake or lazily from the getters. It writes defaults for any missing key
 * and then loads every Type from LOW_SPEC to RAID_INVITE into the dictionary. The Set overloads
 * write PlayerPrefs, pass sound changes to SoundManager and update the dictionary. GetVolume reads
 * float volumes that live under keys separate from the BGM and EFFECT on/off values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class OptionManager : Singleton<OptionManager>
{
	/// <summary>
	/// Cache of stored integer values, filled once by Init; after that, the int and bool Set
	/// overloads keep it in step with PlayerPrefs.
	/// </summary>
	private Dictionary<OptionManager.Type, int> options = new Dictionary<OptionManager.Type, int>();

	/// <summary>
	/// Guards Init so the dictionary is filled only once; a second fill would throw because
	/// Dictionary.Add rejects duplicate keys.
	/// </summary>
	private bool isInit;

	[SerializeField]
	private List<OptionManager.DefaultSetting> defaultSettings;

	public bool Get(OptionManager.Type type)
	{
		this.Init();
		// A type counts as on only when its cached value is exactly 1; any other number, or a type
		// not in the cache such as NONE, reads as off.
		return this.options.ContainsKey(type) && this.options[type] == 1;
	}

	public int GetNum(OptionManager.Type type)
	{
		this.Init();
		if (this.options.ContainsKey(type))
		{
			return this.options[type];
		}
		return 0;
	}

	/// <summary>
	/// Reads the raw stored int for a type. PlayerPrefs.GetInt returns 0 for an absent key, and
	/// types without a case, such as NONE or MAX, also give 0.
	/// </summary>
	private int GetSetting(OptionManager.Type type)
	{
		switch (type)
		{
		case OptionManager.Type.LOW_SPEC:
			return PlayerPrefs.GetInt("OPTION_LOW_SPEC");
		case OptionManager.Type.CAM_SHAKE:
			return PlayerPrefs.GetInt("OPTION_CAM_SHAKE");
		case OptionManager.Type.CAM_ZOOM:
			return PlayerPrefs.GetInt("OPTION_CAM_ZOOM");
		case OptionManager.Type.SHOW_DAMAGE:
			return PlayerPrefs.GetInt("OPTION_SHOW_DAMAGE");
		case OptionManager.Type.SHOW_REWARD:
			return PlayerPrefs.GetInt("OPTION_SHOW_REWARD");
		case OptionManager.Type.BGM:
			return PlayerPrefs.GetInt("OPTION_BGM");
		case OptionManager.Type.EFFECT:
			return PlayerPrefs.GetInt("OPTION_EFFECT");
		case OptionManager.Type.DAY_PUSH:
			return PlayerPrefs.GetInt("PUSH_DAY");
		case OptionManager.Type.NIGHT_PUSH:
			return PlayerPrefs.GetInt("PUSH_NIGHT");
		case OptionManager.Type.HIDE_CHAT:
			return PlayerPrefs.GetInt("OPTION_HIDE_CHAT");
		case OptionManager.Type.RAID_INVITE:
			return PlayerPrefs.GetInt("RAID_INVITE");
		}
		return 0;
	}

	public float GetVolume(OptionManager.Type type)
	{
		this.Init();
		switch (type)
		{
		case OptionManager.Type.BGM:
			// Volumes use the float keys BGM and EFFECT, separate from the OPTION_BGM and
			// OPTION_EFFECT integers that the bool and int Set overloads store.
			return PlayerPrefs.GetFloat("BGM");
		case OptionManager.Type.EFFECT:
			return PlayerPrefs.GetFloat("EFFECT");
		}
		return 0f;
	}

	/// <summary>
	/// Only BGM and EFFECT take a float. The value goes to SoundManager and PlayerPrefs but not to
	/// the options dictionary, and other types do nothing after the change notice.
	/// </summary>
	public void Set(OptionManager.Type type, float val)
	{
		ContentLockManager.NotifyUserDataChanged(null);
		switch (type)
		{
		case OptionManager.Type.BGM:
			Singleton<SoundManager>.Instance.SetVolumeBGM(val);
			PlayerPrefs.SetFloat("BGM", val);
			return;
		case OptionManager.Type.EFFECT:
			Singleton<SoundManager>.Instance.SetVolumeEffect(val);
			PlayerPrefs.SetFloat("EFFECT", val);
			return;
		default:
			return;
		}
	}

	public void Set(OptionManager.Type type, bool on)
	{
		ContentLockManager.NotifyUserDataChanged(null);
		switch (type)
		{
		case OptionManager.Type.LOW_SPEC:
			PlayerPrefs.SetInt("OPTION_LOW_SPEC", on ? 1 : 0);
			break;
		case OptionManager.Type.CAM_SHAKE:
			PlayerPrefs.SetInt("OPTION_CAM_SHAKE", on ? 1 : 0);
			break;
		case OptionManager.Type.SHOW_DAMAGE:
			PlayerPrefs.SetInt("OPTION_SHOW_DAMAGE", on ? 1 : 0);
			break;
		case OptionManager.Type.SHOW_REWARD:
			PlayerPrefs.SetInt("OPTION_SHOW_REWARD", on ? 1 : 0);
			break;
		case OptionManager.Type.BGM:
			Singleton<SoundManager>.Instance.SetBgmMute(on);
			PlayerPrefs.SetInt("OPTION_BGM", on ? 1 : 0);
			break;
		case OptionManager.Type.EFFECT:
			Singleton<SoundManager>.Instance.SetEffectMute(on);
			PlayerPrefs.SetInt("OPTION_EFFECT", on ? 1 : 0);
			break;
		case OptionManager.Type.DAY_PUSH:
			PlayerPrefs.SetInt("PUSH_DAY", on ? 1 : 0);
			break;
		case OptionManager.Type.NIGHT_PUSH:
			PlayerPrefs.SetInt("PUSH_NIGHT", on ? 1 : 0);
			break;
		case OptionManager.Type.HIDE_CHAT:
			PlayerPrefs.SetInt("OPTION_HIDE_CHAT", on ? 1 : 0);
			break;
		case OptionManager.Type.RAID_INVITE:
			PlayerPrefs.SetInt("RAID_INVITE", on ? 1 : 0);
			break;
		}
		// Before Init has filled the dictionary this update is skipped, which loses nothing
		// because Init later loads the value just written to PlayerPrefs.
		if (this.options.ContainsKey(type))
		{
			this.options[type] = ((!on) ? 0 : 1);
		}

		// DAY/NIGHT_PUSH 토글 변경 → 예약 중인 정찰 알림을 즉시 갱신한다.
		if (type == OptionManager.Type.DAY_PUSH || type == OptionManager.Type.NIGHT_PUSH)
		{
			LocalNotificationManager.RefreshScoutNotification();
		}
	}

	public void Set(OptionManager.Type type, int val)
	{
		ContentLockManager.NotifyUserDataChanged(null);
		switch (type)
		{
		case OptionManager.Type.LOW_SPEC:
			PlayerPrefs.SetInt("OPTION_LOW_SPEC", val);
			break;
		case OptionManager.Type.CAM_SHAKE:
			PlayerPrefs.SetInt("OPTION_CAM_SHAKE", val);
			break;
		case OptionManager.Type.CAM_ZOOM:
			PlayerPrefs.SetInt("OPTION_CAM_ZOOM", val);
			break;
		case OptionManager.Type.SHOW_DAMAGE:
			PlayerPrefs.SetInt("OPTION_SHOW_DAMAGE", val);
			break;
		case OptionManager.Type.SHOW_REWARD:
			PlayerPrefs.SetInt("OPTION_SHOW_REWARD", val);
			break;
		case OptionManager.Type.BGM:
			// For the sound types, only a value of exactly 1 is passed to the mute setter as true;
			// any other number passes false.
			Singleton<SoundManager>.Instance.SetBgmMute(val == 1);
			PlayerPrefs.SetInt("OPTION_BGM", val);
			break;
		case OptionManager.Type.EFFECT:
			Singleton<SoundManager>.Instance.SetEffectMute(val == 1);
			PlayerPrefs.SetInt("OPTION_EFFECT", val);
			break;
		case OptionManager.Type.DAY_PUSH:
			PlayerPrefs.SetInt("PUSH_DAY", val);
			break;
		case OptionManager.Type.NIGHT_PUSH:
			PlayerPrefs.SetInt("PUSH_NIGHT", val);
			break;
		case OptionManager.Type.HIDE_CHAT:
			PlayerPrefs.SetInt("OPTION_HIDE_CHAT", val);
			break;
		case OptionManager.Type.RAID_INVITE:
			PlayerPrefs.SetInt("RAID_INVITE", val);
			break;
		}
		if (this.options.ContainsKey(type))
		{
			this.options[type] = val;
		}
	}

	private void Init()
	{
		if (this.isInit)
		{
			return;
		}
		this.isInit = true;
		// Each key is written only when absent, so values saved earlier survive. Every lookup here
		// needs defaultSettings to hold exactly one entry for that type: SingleOrDefault throws on
		// two, and none yields null, whose val cannot be read.
		if (!PlayerPrefs.HasKey("OPTION_LOW_SPEC"))
		{
			PlayerPrefs.SetInt("OPTION_LOW_SPEC", this.defaultSettings.SingleOrDefault((OptionManager.DefaultSetting x) => x.type == Type.LOW_SPEC).val);
		}
		if (!PlayerPrefs.HasKey("OPTION_CAM_SHAKE"))
		{
			PlayerPrefs.SetInt("OPTION_CAM_SHAKE", this.defaultSettings.SingleOrDefault((OptionManager.DefaultSetting x) => x.type == Type.CAM_SHAKE).val);
		}
		if (!PlayerPrefs.HasKey("OPTION_SHOW_DAMAGE"))
		{
			PlayerPrefs.SetInt("OPTION_SHOW_DAMAGE", this.defaultSettings.SingleOrDefault((OptionManager.DefaultSetting x) => x.type == Type.SHOW_DAMAGE).val);
		}
		if (!PlayerPrefs.HasKey("OPTION_SHOW_REWARD"))
		{
			PlayerPrefs.SetInt("OPTION_SHOW_REWARD", this.defaultSettings.SingleOrDefault((OptionManager.DefaultSetting x) => x.type == Type.SHOW_REWARD).val);
		}
		if (!PlayerPrefs.HasKey("OPTION_BGM"))
		{
			PlayerPrefs.SetInt("OPTION_BGM", this.defaultSettings.SingleOrDefault((OptionManager.DefaultSetting x) => x.type == Type.BGM).val);
		}
		if (!PlayerPrefs.HasKey("OPTION_EFFECT"))
		{
			PlayerPrefs.SetInt("OPTION_EFFECT", this.defaultSettings.SingleOrDefault((OptionManager.DefaultSetting x) => x.type == Type.EFFECT).val);
		}
		if (!PlayerPrefs.HasKey("PUSH_DAY"))
		{
			PlayerPrefs.SetInt("PUSH_DAY", this.defaultSettings.SingleOrDefault((OptionManager.DefaultSetting x) => x.type == Type.DAY_PUSH).val);
		}
		if (!PlayerPrefs.HasKey("PUSH_NIGHT"))
		{
			PlayerPrefs.SetInt("PUSH_NIGHT", this.defaultSettings.SingleOrDefault((OptionManager.DefaultSetting x) => x.type == Type.NIGHT_PUSH).val);
		}
		if (!PlayerPrefs.HasKey("BGM"))
		{
			// Volumes start at full, 1, rather than coming from defaultSettings.
			PlayerPrefs.SetFloat("BGM", 1f);
		}
		if (!PlayerPrefs.HasKey("EFFECT"))
		{
			PlayerPrefs.SetFloat("EFFECT", 1f);
		}
		if (!PlayerPrefs.HasKey("OPTION_CAM_ZOOM"))
		{
			PlayerPrefs.SetInt("OPTION_CAM_ZOOM", this.defaultSettings.SingleOrDefault((OptionManager.DefaultSetting x) => x.type == Type.CAM_ZOOM).val);
		}
		if (!PlayerPrefs.HasKey("OPTION_HIDE_CHAT"))
		{
			PlayerPrefs.SetInt("OPTION_HIDE_CHAT", this.defaultSettings.SingleOrDefault((OptionManager.DefaultSetting x) => x.type == Type.HIDE_CHAT).val);
		}
		if (!PlayerPrefs.HasKey("RAID_INVITE"))
		{
			PlayerPrefs.SetInt("RAID_INVITE", this.defaultSettings.SingleOrDefault((OptionManager.DefaultSetting x) => x.type == Type.RAID_INVITE).val);
		}
		// Casting 1 through 11 covers LOW_SPEC to RAID_INVITE and skips NONE and MAX, so every
		// option type gets a cache entry.
		for (int i = 1; i < 12; i++)
		{
			this.options.Add((OptionManager.Type)i, this.GetSetting((OptionManager.Type)i));
		}
	}

	protected override void Awake()
	{
		base.Awake();
		// Loading here means later Get calls find the cache already filled.
		this.Init();
	}

	[Serializable]
	private class DefaultSetting
	{
		public OptionManager.Type type;

		public int val;
	}

	public enum Type
	{
		NONE,
		LOW_SPEC,
		CAM_SHAKE,
		SHOW_DAMAGE,
		SHOW_REWARD,
		BGM,
		EFFECT,
		DAY_PUSH,
		NIGHT_PUSH,
		CAM_ZOOM,
		HIDE_CHAT,
		RAID_INVITE,
		MAX
	}
}
