/*
 * Runs a bag screen with five top tabs, indexed as in TabContents: equipment, spirit stat (shows
 * the pet list), avatar, costume and artifact. Init registers every click callback once, and Open
 * then clicks a starting tab. Each tab click runs one shared handler: it toggles the tab objects,
 * hides the detail panels, clears all three selections, calls Refresh and then FocusList. Sub-tab
 * clicks for equipment and costume store their index and re-click their parent tab, so they go
 * through the same reset path. Refresh re-reads the current selection from DataManager, then
 * rebuilds the list, the alert badges and the equipped-slot display.
 */
using static Chart;
using DG.Tweening;
using Newtonsoft.Json;
using Spine.Unity;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class MainPopupEquipment : MainPopup
{
	[SerializeField] private TabButtonParent tab = null;
	[SerializeField] private GameObject[] tabObjs = null;

	[Header("Bottom Alert")]
	[SerializeField] private GameObject equipmentAlert = null;
	[SerializeField] private GameObject spiritAlert = null;
	[SerializeField] private GameObject avatarAlert = null;
	[SerializeField] private GameObject costumeAlert = null;
	[SerializeField] private GameObject artifactAlert = null;

	[Header("EquipmentTab Alert")]
	[SerializeField] private GameObject weaponAlert = null;
	[SerializeField] private GameObject coreAlert = null;
	[SerializeField] private GameObject ringAlert = null;

	[Header("CostumeTab Alert")]
	[SerializeField] private GameObject costumeWeaponAlert = null;
	[SerializeField] private GameObject costumeHeadAlert = null;
	[SerializeField] private GameObject costumeBodyAlert = null;

	[Header("Artifact Alert")]
	[SerializeField] private GameObject artifactWinAlert = null;
	[SerializeField] private GameObject artifactLoseAlert = null;

	/// <summary>
	/// Guards Init so callbacks are registered only once, even though Open can run many times.
	/// </summary>
	private bool isInit = false;
	/// <summary>
	/// Index of the active top tab. It is used by tabObjs, TabContents and every switch below, and
	/// it keeps its value between opens.
	/// </summary>
	private int currentTab = 0;
	/// <summary>
	/// Maps tab index to sub-category for IsTabUnlocked. Position i here is the category checked
	/// before tab.Click(i).
	/// </summary>
	private static readonly ContentsSubCategory[] TabContents = new ContentsSubCategory[]
	{
		ContentsSubCategory.Equipment,
		ContentsSubCategory.SpiritStat,
		ContentsSubCategory.Avatar,
		ContentsSubCategory.Costume,
		ContentsSubCategory.Artifact
	};

	[Header("MainAvatar")]
	[SerializeField] private SkeletonGraphic character = null;
	[SerializeField] private EquipmentListItem weaponItem = null;
	[SerializeField] private EquipmentListItem coreItem = null;
	[SerializeField] private EquipmentListItem ringItem = null;
	[SerializeField] private PetListItem petItem = null;
	[SerializeField] private CostumeListItem costumeWeapon = null;
	[SerializeField] private CostumeListItem costumeHead = null;
	[SerializeField] private CostumeListItem costumeBody = null;

	[Header("Equipment")]
	[SerializeField] private TabButtonParent equipmentTab = null;
	[SerializeField] private MainPopupEquipmentDetail equipmentDetail = null;
	[SerializeField] private EquipmentList equipmentList = null;
	[SerializeField] private ScrollRect equipmentScroll = null;

	[Header("Pet")]
	[SerializeField] private CostItem petCostItem = null;
	[SerializeField] private PetList petList = null;

	[Header("Avatar")]
	[SerializeField] private SkeletonGraphic avatarCharacter = null;
	[SerializeField] private AvatarList avatarList = null;
	[SerializeField] private MainPopupAvatarDetail avatarDetail = null;

	[Header("Costume")]
	[SerializeField] private GameObject costumeObj;
	[SerializeField] private TabButtonParent costumeTab = null;
	[SerializeField] private MainPopupCostumeDetail costumeDetail = null;

	/// <summary>
	/// Cast to CostumeParts when fetching costume lists.
	/// </summary>
	private int costumeTabNum = 0;

	private EquipmentList.Data currentSelectEquipmentData = null;
	private AvatarList.Data currentSelectAvatarData = null;
	private CostumeList.Data currentSelectCostumeData = null;

	[SerializeField] private CostumeList costumeList = null;

	/// <summary>
	/// Cast to EquipmentList.Type when fetching equipment lists.
	/// </summary>
	private int equipmentTabNum = 1;

	[SerializeField] private GameObject spiritLockObj = null;

	[SerializeField] private MainPopupArtifactDetail artifactDetail = null;

	private void Init()
	{
		if (isInit)
		{
			return;
		}

		isInit = true;

		// Takes the single Bag row flagged Default. SingleOrDefault throws if more than one row is
		// flagged.
		ContentsLockInfo defaultTap = Singleton<DataManager>.Instance.GetChart<ContentsLockTable>("ContentsLock").rows
			.Where(x => x.Category == ContentsCategory.Bag)
			.SingleOrDefault(x => x.Default == true);

		// Weapon and Core both open tab 0. Any other category, Artifact included, leaves
		// currentTab at its current value.
		switch (defaultTap.Sub_Category)
		{
			case ContentsSubCategory.Weapon:
			case ContentsSubCategory.Core:
				currentTab = 0;
				break;

			case ContentsSubCategory.SpiritStat:
				currentTab = 1;
				break;

			case ContentsSubCategory.Avatar:
				currentTab = 2;
				break;

			case ContentsSubCategory.Costume:
				currentTab = 3;
				break;

		}

		// Set to 1 so the stored sub-tab matches the button chosen by ClickSkip(1) below.
		equipmentTabNum = 1;

		// Selections are cleared here so FocusList picks the equipped or default entry again.
		// Refresh runs before FocusList so the lists are rebuilt before one of their items is
		// focused.
		tab.SetClickEvent(x =>
		{
			for (int i = 0; i < tabObjs.Length; i++)
			{
				tabObjs[i].SetActive(x == i);
			}

			equipmentDetail.gameObject.SetActive(false);
			avatarDetail.gameObject.SetActive(false);

			currentSelectEquipmentData = null;
			currentSelectAvatarData = null;
			currentSelectCostumeData = null;

			currentTab = x;
			if (x == 3)
			{
				// Reinitialised only when entering the costume tab. The other tabs just hide their
				// detail panels.
				costumeDetail.Initailize();
			}
			Refresh();

			FocusList();
		});

		// Stores the equipment type, then re-clicks main tab 0 so the list reloads with that type
		// through the shared handler. Example: sub-tab 2 sets equipmentTabNum to 2, and UpdateList
		// then fetches type (EquipmentList.Type)2.
		equipmentTab.SetClickEvent(x =>
		{
			equipmentTabNum = x;
			tab.Click(0);
		});
		equipmentTab.ClickSkip(1);

		// Selecting an item shows its detail and counts a Menu_Touch mission. A full Refresh runs
		// only when the item was marked new, which also clears its badge.
		equipmentList.SetEvent(x =>
		{
			currentSelectEquipmentData = x;
			equipmentDetail.gameObject.SetActive(true);
			equipmentDetail.SetData(x);
			Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Menu_Touch, 1, 11, true);
			Singleton<UIManager>.Instance.UpdateGuideMission();
			if (Singleton<DataManager>.Instance.IsNewEquip(x.id))
			{
				Singleton<DataManager>.Instance.DeleteNewEquip(x.id);
				Refresh();
			}
		});

		// Clears the costume selection before switching parts, so FocusList picks the equipped or
		// first costume of the new part.
		costumeTab.SetClickEvent(x =>
		{
			currentSelectCostumeData = null;
			costumeTabNum = x;
			tab.Click(3);
		});
		costumeTab.ClickSkip(1);
		// Kept at 1 to match the button chosen by ClickSkip(1).
		costumeTabNum = 1;

		costumeList.SetEvent(x =>
		{
			// A locked costume only shows its unlock message. The selection and detail panel stay
			// unchanged.
			if (!Singleton<DataManager>.Instance.IsUnlock(x.info.Open_Type, x.info.Open_Value))
			{
				Singleton<PopupManager>.Instance.SimpleMessage(Singleton<DataManager>.Instance.GetUnlockString(x.info.Open_Type, x.info.Open_Value));
			}
			else
			{
				costumeList.Focus(x);
				currentSelectCostumeData = x;
				costumeDetail.SetData(x, true);
				Singleton<UIManager>.Instance.UpdateGuideMission();
				if (Singleton<DataManager>.Instance.IsNewCostume(x.id, x.parts))
				{
					Singleton<DataManager>.Instance.DeleteNewCostume(x.id, x.parts);
					Refresh();
				}
			}
		});

		// Follows the equipment handler, without the mission count.
		avatarList.SetEvent(x =>
		{
			currentSelectAvatarData = x;
			avatarDetail.gameObject.SetActive(true);
			avatarDetail.SetData(x);
			Singleton<UIManager>.Instance.UpdateGuideMission();
			if (Singleton<DataManager>.Instance.IsNewAvatar(x.id))
			{
				Singleton<DataManager>.Instance.DeleteNewAvatar(x.id);
				Refresh();
			}
		});
	}

	/// <summary>
	/// A locked or out-of-range index is ignored with no feedback.
	/// </summary>
	public void ClickTab(int idx)
	{
		if (!IsTabUnlocked(idx))
		{
			return;
		}

		tab.Click(idx);
	}

	/// <summary>
	/// Checks run in this order: range, then the hard lock (which always blocks), then the global
	/// contents-lock switch. When that switch is off, every tab that is not hard-locked is open;
	/// otherwise the parent-aware unlock check decides.
	/// </summary>
	private bool IsTabUnlocked(int idx)
	{
		if (idx < 0 || idx >= TabContents.Length)
		{
			return false;
		}

		ContentsSubCategory sub = TabContents[idx];

		if (Singleton<DataManager>.Instance.IsHardLockedContents(ContentsCategory.Bag, sub))
		{
			return false;
		}

		if (!Singleton<PopupManager>.Instance.isContentsLock)
		{
			return true;
		}

		return Singleton<DataManager>.Instance.IsContentsUnlockedWithParent(ContentsCategory.Bag, sub);
	}

	/// <summary>
	/// Index 0 is remapped to 1, so this method never selects sub-tab 0.
	/// </summary>
	public void ClickEquipmentTab(int idx)
	{
		if (idx == 0)
		{
			idx = 1;
		}
		equipmentTab.Click(idx);
	}

	public void SetData(EquipmentList.Data equipmentData)
	{
		equipmentDetail.SetData(equipmentData);
	}

	/// <summary>
	/// Init must run after base.Open and before the click, because the click handler is registered
	/// in Init. A remembered tab that is now locked falls back to tab 0.
	/// </summary>
	public override void Open()
	{
		base.Open();

		Init();

		if (!IsTabUnlocked(currentTab))
		{
			currentTab = 0;
		}
		tab.Click(currentTab);

		string dialogueOwner = MilestoneFilm.CurrentOwner;
		// The Bag clip is queued only when user data has loaded and Bag Main is unlocked. Its
		// coroutine starts only if the clip is still pending after queueing.
		if (Singleton<FirebaseUserDataManager>.HasInstance && Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData && Singleton<DataManager>.Instance.IsContentsUnlockedWithParent(ContentsCategory.Bag, ContentsSubCategory.Main))
		{
			MilestoneFilm.Queue(dialogueOwner, MilestoneFilm.Clip.Bag);
			if (MilestoneFilm.IsPending(dialogueOwner, MilestoneFilm.Clip.Bag))
			{
				StartCoroutine(MilestoneFilm.PlayPending(this, MilestoneFilm.Clip.Bag));
			}
		}
	}

	public void Scroll(float scrollVal)
	{
		// Unity's normalized scale runs from 0 (bottom) to 1 (top).
		equipmentScroll.verticalNormalizedPosition = scrollVal;
	}

	public int CurrentTab()
	{
		return currentTab;
	}

	public int CurrentEquipmentTab()
	{
		return equipmentTabNum;
	}

	/// <summary>
	/// Tabs 0 to 2 all report the equipment detail's visibility. The costume tab always reports
	/// true, and the artifact tab reports false.
	/// </summary>
	public bool IsOpenDetail()
	{
		switch (currentTab)
		{
			case 0:
			case 1:
			case 2:
				return equipmentDetail.gameObject.activeSelf;
			case 3:
				return true;
		}
		return false;
	}

	public EquipmentList.Data GetEquipmentData()
	{
		return currentSelectEquipmentData;
	}

	/// <summary>
	/// The artifact tab (4) has no list here and is updated only in Refresh.
	/// </summary>
	public void UpdateList()
	{
		switch (currentTab)
		{
			case 0:
				equipmentList.UpdateList(Singleton<DataManager>.Instance.GetObtainableEquipmentListDatas((EquipmentList.Type)equipmentTabNum));
				break;
			case 1:
				petCostItem.Set(CostType.FlameMTL);
				petList.UpdateList(Singleton<DataManager>.Instance.GetPetListDatas());
				break;
			case 2:
				avatarList.UpdateList(Singleton<DataManager>.Instance.GetAvatarDatas());
				break;
			case 3:
				costumeList.UpdateList(Singleton<DataManager>.Instance.GetCostumeListDatas((CostumeParts)costumeTabNum, false));
				break;
		}
	}

	/// <summary>
	/// For tab 0, focuses the equipped item of the current type, or -1 when none is equipped.
	/// SingleOrDefault throws if more than one item is marked equipped.
	/// </summary>
	public void FocusList()
	{
		UnityEngine.Debug.Log("mainPopupEquipment.FocusList   " + currentTab.ToString());
		switch (currentTab)
		{
			case 0:
				List<EquipmentList.Data> list = Singleton<DataManager>.Instance.GetObtainableEquipmentListDatas((EquipmentList.Type)equipmentTabNum);
				if (list != null)
				{
					if (list.Exists(x => x.isEquip == true) == true)
					{
						currentSelectEquipmentData = list.SingleOrDefault(x => x.isEquip == true);
						equipmentList.Focus(currentSelectEquipmentData);
					}
					else
					{
						equipmentList.Focus(-1);
					}
				}
				break;

			// The first visit focuses the avatar with equipmentLimit > 0. Later visits only swap
			// in fresh data for the same id and do not refocus.
			case 2:
				List<AvatarList.Data> avatarList = Singleton<DataManager>.Instance.GetAvatarDatas();

				if (currentSelectAvatarData == null)
				{
					if (avatarList.Exists(x => x.equipmentLimit > 0) == true)
					{
						currentSelectAvatarData = avatarList.SingleOrDefault(x => x.equipmentLimit > 0);
						this.avatarList.Focus(currentSelectAvatarData);
					}
					else
					{
						this.avatarList.Focus(-1);
					}
				}
				else
				{
					currentSelectAvatarData = Singleton<DataManager>.Instance.GetAvatarData(currentSelectAvatarData.id);
				}
				break;

			// First() needs at least one costume for the current part when nothing is equipped.
			case 3:
				if (currentSelectCostumeData == null)
				{
					List<CostumeList.Data> costumeDatas = Singleton<DataManager>.Instance.GetCostumeListDatas((CostumeParts)costumeTabNum, false);
					if (costumeDatas.Exists(x => x.isEquip == true))
					{
						currentSelectCostumeData = costumeDatas.SingleOrDefault(x => x.isEquip == true);
					}
					else
					{
						currentSelectCostumeData = costumeDatas.First();
					}
				}
				costumeList.Focus(currentSelectCostumeData);
				costumeDetail.SetData(currentSelectCostumeData, false);
				break;
		}
	}

	/// <summary>
	/// Selections are looked up again by id, so detail panels show the newest data rather than
	/// cached instances.
	/// </summary>
	public override void Refresh()
	{
		base.Refresh();

		switch (currentTab)
		{
			case 0:
				equipmentDetail.Refresh();
				break;
			case 2:
				if (currentSelectAvatarData != null)
				{
					List<AvatarList.Data> data = Singleton<DataManager>.Instance.GetAvatarDatas();
					currentSelectAvatarData = data.SingleOrDefault(x => x.id == currentSelectAvatarData.id);
					avatarDetail.SetData(currentSelectAvatarData);
				}
				break;
			case 3:
				if (currentSelectCostumeData != null)
				{
					List<CostumeList.Data> data = Singleton<DataManager>.Instance.GetCostumeListDatas((CostumeParts)costumeTabNum, true);
					currentSelectCostumeData = data.SingleOrDefault(x => x.id == currentSelectCostumeData.id);
					costumeDetail.SetData(currentSelectCostumeData, false);
				}
				break;
			case 4:
				artifactDetail.UpdateDetail();
				break;
		}

		// Runs after the selection update for every tab. RefreshAlerts and UpdateCharacter read
		// live manager state.
		UpdateList();
		RefreshAlerts();
		UpdateCharacter();
	}

	/// <summary>
	/// The equipment and costume bottom badges are ORs of their sub-badges. Those must be set
	/// first, because the aggregate reads their activeSelf.
	/// </summary>
	private void RefreshAlerts()
	{
		avatarAlert.SetActive(Singleton<AlertManager>.Instance.IsAvatarAlert());
		spiritAlert.SetActive(Singleton<AlertManager>.Instance.IsSpiritAlert());

		weaponAlert.SetActive(Singleton<AlertManager>.Instance.IsWeaponAlert());
		coreAlert.SetActive(Singleton<AlertManager>.Instance.IsCoreAlert());
		ringAlert.SetActive(Singleton<AlertManager>.Instance.IsRingAlert());
		equipmentAlert.SetActive(weaponAlert.activeSelf || coreAlert.activeSelf || ringAlert.activeSelf);

		costumeWeaponAlert.SetActive(Singleton<AlertManager>.Instance.IsCostumeWeaponAlert());
		costumeHeadAlert.SetActive(Singleton<AlertManager>.Instance.IsCostumeHeadAlert());
		costumeBodyAlert.SetActive(Singleton<AlertManager>.Instance.IsCostumeBodyAlert());
		costumeAlert.SetActive(costumeWeaponAlert.activeSelf || costumeHeadAlert.activeSelf || costumeBodyAlert.activeSelf);

		artifactAlert.SetActive(Singleton<AlertManager>.Instance.IsArtifactAlert());
	}

	// Equipment의 강화 직후 호출 — 리스트를 제자리 갱신하고, 불가능하면 전체 Refresh.
	public void RefreshAfterLevelup(EquipmentList.Data changed)
	{
		// Falls back to a full Refresh when no item is given, the equipment tab isn't showing, or
		// the changed item's type differs from the visible sub-tab.
		if (changed == null || currentTab != 0 || equipmentTabNum != (int)changed.type)
		{
			Refresh();
			return;
		}

		List<EquipmentList.Data> items = Singleton<DataManager>.Instance.GetObtainableEquipmentListDatas(changed.type);
		// Rows are matched by id and type, and the last predicate marks the upgraded row. If the
		// list cannot update in place, a full Refresh rebuilds everything.
		if (!equipmentList.TryRefreshStableItems(items, (a, b) => a != null && b != null && a.id == b.id && a.type == b.type, row => row.id == changed.id))
		{
			Refresh();
			return;
		}

		// Only the base refresh runs here. UpdateList and UpdateCharacter are skipped, so the
		// equipped slot below is updated by hand.
		base.Refresh();

		if (currentSelectEquipmentData != null && currentSelectEquipmentData.id == changed.id)
		{
			// 캐시된 currentSelectEquipmentData는 강화 전 인스턴스 — 최신 참조로 교체.
			currentSelectEquipmentData = changed;
		}

		equipmentDetail.Refresh();

		// Only an equipped item shows in a character slot, chosen by its type.
		if (changed.isEquip)
		{
			if (changed.type == EquipmentList.Type.Weapon) weaponItem.SetData(changed);
			else if (changed.type == EquipmentList.Type.Core) coreItem.SetData(changed);
			else if (changed.type == EquipmentList.Type.Ring) ringItem.SetData(changed);
		}

		RefreshAlerts();
	}

	/// <summary>
	/// Each slot is shown only when the manager returns data for it. The character skin is reset
	/// either way, and the battle skin is updated only when a weapon is equipped.
	/// </summary>
	private void UpdateCharacter()
	{
		if (Singleton<DataManager>.Instance.GetEquipData(EquipmentList.Type.Weapon) != null)
		{
			weaponItem.gameObject.SetActive(true);
			weaponItem.SetData(Singleton<DataManager>.Instance.GetEquipData(EquipmentList.Type.Weapon));

			character.SetSkin();
			Singleton<BattleManager>.Instance.UpdateSkin();
		}
		else
		{
			weaponItem.gameObject.SetActive(false);
			character.SetSkin();
		}
		if (Singleton<DataManager>.Instance.GetEquipData(EquipmentList.Type.Core) != null)
		{
			coreItem.gameObject.SetActive(true);
			coreItem.SetData(Singleton<DataManager>.Instance.GetEquipData(EquipmentList.Type.Core));
		}
		else
		{
			coreItem.gameObject.SetActive(false);
		}
		if (Singleton<DataManager>.Instance.GetEquipData(EquipmentList.Type.Ring) != null)
		{
			ringItem.gameObject.SetActive(true);
			ringItem.SetData(Singleton<DataManager>.Instance.GetEquipData(EquipmentList.Type.Ring));
		}
		else
		{
			ringItem.gameObject.SetActive(false);
		}

		// The spirit slot is shown from the equipped spirit, with the same show-or-hide rule.
		if (Singleton<DataManager>.Instance.GetEquipSpirit() != null)
		{
			petItem.gameObject.SetActive(true);
			petItem.SetData(Singleton<DataManager>.Instance.GetEquipSpirit());

		}
		else
		{
			petItem.gameObject.SetActive(false);
		}

		// Costume slots follow the same rule for the weapon, head and body parts.
		var weaponCostume = Singleton<DataManager>.Instance.GetEquippedCostume(CostumeParts.Weapon);
		if (weaponCostume != null)
		{
			costumeWeapon.gameObject.SetActive(true);
			costumeWeapon.SetData(weaponCostume);
		}
		else
		{
			costumeWeapon.gameObject.SetActive(false);
		}
		var headCostume = Singleton<DataManager>.Instance.GetEquippedCostume(CostumeParts.Head);
		if (headCostume != null)
		{
			costumeHead.gameObject.SetActive(true);
			costumeHead.SetData(headCostume);
		}
		else
		{
			costumeHead.gameObject.SetActive(false);
		}
		var bodyCostume = Singleton<DataManager>.Instance.GetEquippedCostume(CostumeParts.Body);
		if (bodyCostume != null)
		{
			costumeBody.gameObject.SetActive(true);
			costumeBody.SetData(bodyCostume);
		}
		else
		{
			costumeBody.gameObject.SetActive(false);
		}
	}

	public void ShowList(bool show)
	{
		equipmentList.gameObject.SetActive(show);
	}
	/// <summary>
	/// Unlike ShowList, this also runs a full Refresh.
	/// </summary>
	public void ShowCostumeList(bool show)
	{
		costumeList.gameObject.SetActive(show);
		Refresh();
	}

	public void ClickLockSpirit()
	{
		// Fills the account-level unlock text with the FlameStat_Unlock_Level constant.
		Singleton<PopupManager>.Instance.SimpleMessage(string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/Account_Level"), Singleton<DataManager>.Instance.GetConstValue("FlameStat_Unlock_Level")));
	}
	public void ClickCostume()
	{
		Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Dungeon/UnLock/Coming_Soon"));
	}
	/// <summary>
	/// Returns 0 when no avatar is selected.
	/// </summary>
	public int GetCurrentAvatarId()
	{
		if (currentSelectAvatarData != null)
		{
			return currentSelectAvatarData.id;
		}
		return 0;
	}
}
