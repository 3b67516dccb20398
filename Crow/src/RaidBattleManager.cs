/*
 * Runs a networked raid boss fight as a scene singleton. It sets up the boss and the player slots,
 * moves through the stages of the selected raid chapter, tracks each slot's damage and the stage
 * timer, and opens the result popup. Match states arrive through SetState: Init loads data, Battle
 * starts the timer and attacks, Clear advances to the next step or ends the raid, and Fail
 * requests the result. The client whose BackendMatchManager reports isSuperGamer drives the boss
 * and the AI players, totals damage in AddEnemyDamage, and broadcasts Clear or Fail; other clients
 * copy damage through ReceivePlayerDamage. InitializeCharacters must run before UpdateCharacters
 * or UpdateDamageList, because it creates the damage entries they write to.
 */
using Spine.Unity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using static BackendMatchManager;
using static Chart;
using static DataManager;

public class RaidBattleManager : Singleton<RaidBattleManager>
{
	public enum GameState
	{
		None = 0,
		Init,
		Ready,
		Battle,
		Clear,
		Fail,
		Result
	}

	public GameState state { get; private set; }

	public int currentStep { get; private set; }

	public bool IsInitialSceneLoadFinished { get; private set; }
	public bool IsInitialSceneReady { get; private set; }

	/// <summary>
	/// Seconds the step notice stays on screen, and also how long CountStart waits before it
	/// prepares the next step.
	/// </summary>
	private float clearShowTime = 1f;
	/// <summary>
	/// The step cleared most recently, which Result hands to the result popup.
	/// </summary>
	private int clearStep;
	private float readyDuration;

	/// <summary>
	/// The switch runs before state is assigned, so the handlers still see the previous state.
	/// Clear can start CountStart, which replaces Clear with Ready after clearShowTime.
	/// </summary>
	public void SetState(GameState state)
	{
		switch (state)
		{
			case GameState.Init:
				IsInitialSceneLoadFinished = false;
				IsInitialSceneReady = false;
				StartCoroutine(InitializeData());
				break;
			case GameState.Battle:
				Battle();
				break;
			case GameState.Clear:
				// The notice is formatted with currentStep + 1 before ClearBoss advances the
				// counter, so clearing step 1 announces step 2.
				Singleton<RaidUIManager>.Instance.UpdateState(new StringBuilder().AppendFormat(TextManager.Get("RaidKnight/Battle/StepNoti"), currentStep + 1).ToString(), clearShowTime);
				ClearBoss();
				break;
			case GameState.Fail:
				Fail();
				break;
		}

		this.state = state;
	}

	protected override void Awake()
	{
		base.Awake();
	}

	/// <summary>
	/// HP settings are cached per nickname so UpdateCharacters can reapply them whenever it fills
	/// the slots again.
	/// </summary>
	private List<HPInfo> hpInfos = new List<HPInfo>();

	Dictionary<int, int> normalAttackCount = new Dictionary<int, int>();
	Dictionary<int, int> skillAttackCount = new Dictionary<int, int>();
	/// <summary>
	/// Holds one entry per player slot, using the same index as raidPlayers, so raidPlayers must
	/// have no more than six slots. InitializeCharacters creates the entries.
	/// </summary>
	private RaidDamageList.Data[] damageDatas = new RaidDamageList.Data[6];
	public ObjectPooler<CharacterSkill> skillPooler = new ObjectPooler<CharacterSkill>("Prefabs/Battle/Skill/");
	ObjectPooler<Projectile> projectilePooler = new ObjectPooler<Projectile>("Prefabs/Projectile/");
	ObjectPooler<Explosion> explosionPooler = new ObjectPooler<Explosion>("Prefabs/Explosion/");

	/// <summary>
	/// Projectiles and explosions that were handed out and not yet returned, so ResetSkill can
	/// complete them.
	/// </summary>
	private List<Projectile> currentProjectiles = new List<Projectile>();
	private List<Explosion> currentExplosions = new List<Explosion>();
	// Start is called before the first frame update
	void Start()
	{
		Initialize();

		StartCoroutine(CheckSceneTime());
	}

	public int currentSceneTime { get; private set; }
	/// <summary>
	/// Adds one to currentSceneTime for each second after Start while the object stays active.
	/// </summary>
	IEnumerator CheckSceneTime()
	{
		while (gameObject.activeSelf)
		{
			yield return Yielders.Get(1f);
			currentSceneTime += 1;
		}
	}

	[SerializeField]
	private CharacterRaidBoss boss;
	[SerializeField]
	private string[] skinNames;
	[SerializeField]
	private SkeletonAnimation bossSkeleton;
	[SerializeField]
	private Vector3 bossInitPostion;
	[SerializeField]
	private Vector3 bossStartPosition;
	[SerializeField]
	private float bossInitTime;
	[SerializeField]
	private CharacterRaidPlayer[] raidPlayers;

	[SerializeField]
	private GameObject raidObj;
	/// <summary>
	/// Runs only once per instance because of isInit. The boss skin is chosen by indexing skinNames
	/// with the selected chapter, so skinNames needs an entry for every chapter index.
	/// </summary>
	void Initialize()
	{
		if (isInit)
			return;

		Singleton<SoundManager>.Instance.PlayBGM("BGM_Raid_Knight");

		isInit = true;
		UpdateMainTexture();

		currentStep = 1;

		bossSkeleton.Skeleton.TrySetSkin(skinNames[Singleton<GameManager>.Instance.CurrentSelectRaidChapter]);
		boss.transform.position = bossInitPostion;

		boss.Move(bossStartPosition, () =>
		{
		});
	}

	private bool isInit;

	[SerializeField]
	private bool resizeCamRect;
	[SerializeField]
	private UnityEngine.Camera cam;
	/// <summary>
	/// A created RenderTexture can't be resized, so it is released, given the default resolution
	/// and created again.
	/// </summary>
	public void UpdateMainTexture()
	{
		cam.targetTexture.Release();
		cam.targetTexture.width = (int)Singleton<GameManager>.Instance.defaultWidth;
		cam.targetTexture.height = (int)Singleton<GameManager>.Instance.defaultHeight;
		cam.targetTexture.Create();

		if (resizeCamRect)
		{
			Rect rect = Singleton<GameManager>.Instance.GetSafeArea();
			float rateW = rect.width / rect.height;
			float rateR = Singleton<GameManager>.Instance.defaultWidth / Singleton<GameManager>.Instance.defaultHeight;

			// The viewport is narrowed to keep the default aspect inside the safe area. For
			// example, a 1280x720 default (1.78) in a 2400x1080 safe area (2.22) gives a width of
			// 0.8.
			cam.rect = new Rect(0f, 0f, rateR / rateW, 1f);
		}
	}

	private bool isShowCount;

	private bool isSendHP;
	/// <summary>
	/// datas must have at least raidPlayers.Length entries. Each slot is reset first, and only
	/// slots that have player data get a session id, an index and an alive flag on their damage
	/// entry. Empty slots keep their previous damage entry.
	/// </summary>
	public void UpdateCharacters(RaidPlayerData[] datas)
	{
		for (var i = 0; i < raidPlayers.Length; i++)
		{
			raidPlayers[i].Init();

			if (datas[i] != null && datas[i].playerData != null)
			{
				raidPlayers[i].SetPlayerData(datas[i]);

				if (datas[i].record != null)
				{
					damageDatas[i].sessionId = datas[i].record.m_sessionId;
				}

                if (datas[i].playerData != null)
                {
					damageDatas[i].idx = i;
					damageDatas[i].playerData = datas[i].playerData;
					damageDatas[i].isAlive = true;
				}

			}

			// Empty slots get an empty nickname, which clears their label.
			Singleton<RaidUIManager>.Instance.ShowNickname(i, raidPlayers[i].transform.position, datas[i]?.playerData?.nickname ?? string.Empty);

			//HP 동기화
			var hpInfo = hpInfos.SingleOrDefault(x => raidPlayers[i].playerData != null && x.nickname == raidPlayers[i].playerData.nickname);
			// SetHPData stores only one HPInfo per nickname, so at most one matches here, and an
			// empty slot matches none.
			if (hpInfo != null) SetHPData(hpInfo);
		}

		UpdateDamageList();
	}

	private Coroutine countCoroutine;

	private Chart.RaidStageInfo raidStageInfo;

	public double topScore { get; private set; }
	void UpdateDamageList()
	{
		// topScore is the highest single damage total, which the list items use to scale their
		// bars. The UI gets a copy sorted from most to least damage.
		topScore = damageDatas.OrderByDescending(x => x.damage).Select(x => x.damage).First();
		Singleton<RaidUIManager>.Instance.UpdateDamageList(damageDatas.OrderByDescending(x => x.damage).ToArray(), raidStageInfo.Enemy_Hp);
	}

	public void UpdateCharacterAlive(int idx, bool isAlive)
	{
		damageDatas.SingleOrDefault(x => x.idx == idx).isAlive = isAlive;
	}

	public Character GetEnemy()
	{
		return boss;
	}

	public CharacterRaidPlayer GetPlayerCharacter()
	{
		if (raidPlayers.Any(x => x.isMine))
			return raidPlayers.SingleOrDefault(x => x.isMine);

		return null;
	}

	public void UpdatePlayerCharacterStat()
	{
		GetPlayerCharacter()?.UpdateStat();
	}

	void UpdateRaidStageInfo()
	{
		var raidStageTable = Singleton<DataManager>.Instance.GetChart<RaidStageTable>("RaidKnightStage");
		// This is null when the chart has no row for this chapter and step.
		raidStageInfo = raidStageTable.rows.SingleOrDefault(x => x.Chapter_Info == Singleton<GameManager>.Instance.CurrentSelectRaidChapter && x.Step == currentStep);
	}

	/// <summary>
	/// Used on the first step only. It waits for the backend's initial data, prepares the UI and
	/// the boss, and then tells the match this client is Ready.
	/// </summary>
	IEnumerator InitializeData()
	{
		UpdateRaidStageInfo();

		// Checks once per frame until the match data has arrived.
		while (!Singleton<BackendMatchManager>.Instance.IsReceiveInitData)
			yield return Yielders.EndOfFrame;

		UpdateCharacters(Singleton<BackendMatchManager>.Instance.GetRaidPlayerDatas());
		var enemy = Singleton<DataManager>.Instance.GetChart<EnemyTable>("Enemy").rows.SingleOrDefault(x => x.EnemyTable_Id == raidStageInfo.Enemy_Id);

		var stepKey = new StringBuilder();
		// The text key is the prefix followed by the chapter number, so each chapter has its own
		// stage title.
		stepKey.Append("RaidKnight/Battle/Step/Boss");
		stepKey.Append(raidStageInfo.Chapter_Info);

		Singleton<RaidUIManager>.Instance.SetStageText(new StringBuilder().AppendFormat(TextManager.Get(stepKey.ToString()), currentStep).ToString());

		Singleton<RaidUIManager>.Instance.ResetDamage(raidStageInfo.Enemy_Hp);

		boss.Init();
		boss.SetData(raidStageInfo);

		yield return Yielders.Get(readyDuration);

		Singleton<BackendMatchManager>.Instance.SendData(GameState.Ready);

		// Both flags stay false from SetState(Init) until this point.
		IsInitialSceneReady = true;
		IsInitialSceneLoadFinished = true;
    }

    /// <summary>
    /// Loads the stage row for currentStep, which ClearBoss has already advanced, before CountStart
    /// uses it.
    /// </summary>
    void ReadyStep()
	{
		UpdateRaidStageInfo();

		StartCoroutine(CountStart());
	}

	/// <summary>
	/// Prepares the next step the same way InitializeData does, after waiting clearShowTime. When
	/// isShowCount is set it shows a countdown, and then it sends Ready.
	/// </summary>
	IEnumerator CountStart()
	{
		yield return Yielders.Get(clearShowTime);

		state = GameState.Ready;

		UpdateCharacters(Singleton<BackendMatchManager>.Instance.GetRaidPlayerDatas());
		var enemy = Singleton<DataManager>.Instance.GetChart<EnemyTable>("Enemy").rows.SingleOrDefault(x => x.EnemyTable_Id == raidStageInfo.Enemy_Id);

		var stepKey = new StringBuilder();
		stepKey.Append("RaidKnight/Battle/Step/Boss");
		stepKey.Append(raidStageInfo.Chapter_Info);

		Singleton<RaidUIManager>.Instance.SetStageText(new StringBuilder().AppendFormat(TextManager.Get(stepKey.ToString()), currentStep).ToString());

		Singleton<RaidUIManager>.Instance.ResetDamage(raidStageInfo.Enemy_Hp);

		boss.Init();
		boss.SetData(raidStageInfo);


		yield return Yielders.Get(readyDuration);

		if (isShowCount)
		{
			yield return Yielders.Get(1f);


			// The labels shown are 3, then 2, 1 and 0 one second apart, so the countdown takes
			// three seconds.
			var count = 3;

			boss.SetData(raidStageInfo);
			Singleton<RaidUIManager>.Instance.UpdateState(count.ToString(), 1f);

			while (count > 0)
			{
				yield return Yielders.Get(1f);
				count--;
				Singleton<RaidUIManager>.Instance.UpdateState(count.ToString(), 1f);
			}
		}

		Singleton<BackendMatchManager>.Instance.SendData(GameState.Ready);
	}


	public bool IsSkillCoolReset
    {
        get
        {
			// Returns false when no stage row has been loaded.
			return raidStageInfo != null && raidStageInfo.Skill_Cool_Reset;
		}
    }
    /// <summary>
    /// Runs on every client. Each client starts its own timer and its own character, and only the
    /// host also starts the boss attacks and the AI-controlled players.
    /// </summary>
    void Battle()
	{

        if (remainTimeCoroutine != null)
        {
			// Stopping the previous timer keeps only one CheckRemainTime running.
			StopCoroutine(remainTimeCoroutine);
		}

		remainTimeCoroutine = StartCoroutine(CheckRemainTime());

		GetPlayerCharacter().RaidInit();

		if (Singleton<BackendMatchManager>.Instance.isSuperGamer)
		{
			boss.StartAttackCoroutine();

			CharacterRaidPlayer[] currentPlayers = raidPlayers.Where(x => x.isAI).ToList().ToArray();
			foreach (CharacterRaidPlayer player in currentPlayers)
			{
				player.RaidInit();
			}

		}
	}

	/// <summary>
	/// Runs on every client when the boss is defeated. It stops the timer, resets every slot with
	/// fresh player data, and then ends the raid or moves to the next step.
	/// </summary>
	public void ClearBoss()
	{
		clearStep = currentStep;

		if (remainTimeCoroutine != null)
		{
			StopCoroutine(remainTimeCoroutine);
		}

		var playerDatas = Singleton<BackendMatchManager>.Instance.GetRaidPlayerDatas();
		for (var i = 0; i < raidPlayers.Length; i++)
		{
			raidPlayers[i].Init();

			if (playerDatas[i] != null && playerDatas[i].playerData != null)
			{
				raidPlayers[i].SetPlayerData(playerDatas[i]);
				if (playerDatas[i].record != null)
				{
					damageDatas[i].sessionId = playerDatas[i].record.m_sessionId;
				}

			}
		}

		// The last step is the highest Step listed for the selected chapter. Clearing it ends the
		// raid, and only the host requests the match result.
		var max = Singleton<DataManager>.Instance.GetChart<Chart.RaidStageTable>("RaidKnightStage").rows.Where(x => x.Chapter_Info == Singleton<GameManager>.Instance.CurrentSelectRaidChapter).Max(x => x.Step);
		if (max == clearStep)
		{
			if (Singleton<BackendMatchManager>.Instance.isSuperGamer)
			{
				Singleton<BackendMatchManager>.Instance.MatchResult();
			}
		}
		else
		{
			//다음스텝
			currentStep += 1;

			ReadyStep();
		}

		// Every client counts one kill for each step cleared.
		Singleton<DataManager>.Instance.AddMonsterKill(1);
	}

	/// <summary>
	/// The state is set here as well as by SetState.
	/// </summary>
	void Fail()
	{
		state = GameState.Fail;

		if (Singleton<BackendMatchManager>.Instance.isSuperGamer)
		{
			Singleton<BackendMatchManager>.Instance.MatchResult();
		}
	}

	/// <summary>
	/// Creates new, empty damage entries and gives each character its slot index. UpdateCharacters
	/// and UpdateDamageList depend on both.
	/// </summary>
	public void InitializeCharacters()
	{
		for (int i = 0; i < damageDatas.Length; i++)
		{
			damageDatas[i] = new RaidDamageList.Data();
		}

		for (int i = 0; i < raidPlayers.Length; i++)
		{
			raidPlayers[i].idx = i;
			raidPlayers[i].Init();
		}
	}

	/// <summary>
	/// Only the first HPInfo for a nickname is cached, and later ones are applied to the character
	/// without being stored. A nickname with no matching character is still cached for a later
	/// UpdateCharacters.
	/// </summary>
	public void SetHPData(HPInfo hpData)
	{
		if (!hpInfos.Exists(x => x.nickname == hpData.nickname))
		{
			hpInfos.Add(hpData);
		}

		var player = raidPlayers.SingleOrDefault(x => x.playerData != null && x.playerData.nickname == hpData.nickname);
		if (player != null)
		{
			player.SetHP(hpData.totalHP, hpData.recoverTimeHP, hpData.recoverKillHP);
			player.SetMP(hpData.totalMP, hpData.recoverTimeMP, hpData.recoverKillMP);
		}
	}

	public void Attack(ProtocolData data)
	{
		if (data == null || data.attackData == null)
			return;

		// Attack data with a slot index outside raidPlayers is dropped.
		if (data.attackData.idx < 0 || data.attackData.idx >= raidPlayers.Length)
			return;

		raidPlayers[data.attackData.idx].Attack(data.attackData);
	}

	public void BossAttack(Chart.RaidBossAttackType attackType)
	{
		boss.Attack(attackType);
	}

	/// <summary>
	/// Applies the same amount to every character slot.
	/// </summary>
	public void DamagePlayers(double damage)
    {
        foreach (var player in raidPlayers.ToList())
        {
			player.Damage(damage);
		}
    }
	/// <summary>
	/// Attributes the stage doesn't resist pass through unchanged. For resisted ones, the roll is 0
	/// to 99999 against Resistance_Rate × 1000, so a rate of 12.5 cancels the hit 12.5% of the
	/// time. Otherwise the damage is scaled by Resistance_Damage as a percent, so 1000 at 40 gives
	/// 400.
	/// </summary>
	public double GetSkillRealDamage(double damage, SkillAttribute attribute)
	{
		if (!raidStageInfo.Skill_Resistance.Contains(attribute))
			return damage;


		if (UnityEngine.Random.Range(0, 100000) < Mathf.RoundToInt(raidStageInfo.Resistance_Rate * 1000))
			return 0;

		return damage * raidStageInfo.Resistance_Damage * 0.01;
	}

	/// <summary>
	/// Host only, and only during Battle. It adds a slot's damage, ends the step when the combined
	/// total reaches Enemy_Hp, broadcasts the hit and refreshes the ranking.
	/// </summary>
	public void AddEnemyDamage(int idx, double damage)
	{
		if (Singleton<BackendMatchManager>.Instance.isSuperGamer == false)
			return;

		if (state != GameState.Battle)
			return;

		if (idx < 0 || idx >= damageDatas.Length)
			return;

		// The damage UI is shown on the first hit of the step, while the total is still zero.
		if (damageDatas.Sum(x => x.damage) == 0)
		{
			Singleton<RaidUIManager>.Instance.ShowDamage(true);
		}

		damageDatas[idx].damage += damage;

		if (damageDatas.Sum(x => x.damage) >= raidStageInfo.Enemy_Hp)
		{
			// Switching state away from Battle here makes the early return above reject later hits
			// on this boss.
			state = GameState.Clear;
			Singleton<BackendMatchManager>.Instance.SendData(GameState.Clear);
		}

		// The hit that defeats the boss is still broadcast after Clear, so other clients' totals
		// match the host's.
		Singleton<BackendMatchManager>.Instance.SendData(idx, damage);

		UpdateDamageList();
	}

	/// <summary>
	/// Copies the host's damage on other clients. Unlike AddEnemyDamage it doesn't check the state.
	/// </summary>
	public void ReceivePlayerDamage(int idx, double damage)
	{
		if (Singleton<BackendMatchManager>.Instance.isSuperGamer)
			return;

		if (idx < 0 || idx >= damageDatas.Length)
			return;

		damageDatas[idx].damage += damage;

		UpdateDamageList();
	}

	public CharacterSkill GetPlayerSkill(int id)
	{
		return GetPlayerCharacter()?.GetSkill(id);
	}

	/// <summary>
	/// Every object handed out is tracked until PutProjectile or PutExplosion returns it to its
	/// pool.
	/// </summary>
	public Projectile GetProjectile(string path)
	{
		var projectile = projectilePooler.Get(path);

		currentProjectiles.Add(projectile);

		return projectile;
	}

	public void PutProjectile(Projectile projectile)
	{
		currentProjectiles.Remove(projectile);

		projectilePooler.Put(projectile);
	}

	public Explosion GetExplosion(string path)
	{
		var explosion = explosionPooler.Get(path);

		currentExplosions.Add(explosion);

		return explosion;
	}

	public void PutExplosion(Explosion explosion)
	{
		currentExplosions.Remove(explosion);

		explosionPooler.Put(explosion);
	}

	/// <summary>
	/// Calls Complete on every projectile and explosion still in flight.
	/// </summary>
	void ResetSkill()
	{
		for (var i = 0; i < currentProjectiles.Count; i++)
		{
			currentProjectiles[i].Complete();
		}

		for (var i = 0; i < currentExplosions.Count; i++)
		{
			currentExplosions[i].Complete();
		}
	}

	[SerializeField]
	private float shakeDuration;
	[SerializeField]
	private CameraController camController;
	public void ShakeCam(float strength)
	{
		if (Singleton<OptionManager>.Instance.Get(OptionManager.Type.CAM_SHAKE))
		{
			camController.Shake(shakeDuration, strength);
		}
	}

	private Coroutine shakeCoroutine;
	/// <summary>
	/// A new request cancels any delayed shake still waiting, so only the latest one fires. When
	/// the camera-shake option is off, nothing is scheduled.
	/// </summary>
	public void ShakeCam(float strength, float delay)
	{
		if (Singleton<OptionManager>.Instance.Get(OptionManager.Type.CAM_SHAKE))
		{
			if (shakeCoroutine != null)
			{
				StopCoroutine(shakeCoroutine);
			}

			shakeCoroutine = StartCoroutine(DelayShakeCam(strength, delay));
		}
	}

	IEnumerator DelayShakeCam(float strength, float delay)
	{
		yield return Yielders.Get(delay);
		ShakeCam(strength);
		shakeCoroutine = null;
	}

	public UnityEngine.Camera GetMainCam()
	{
		return cam;
	}

	public int remainTime { get; private set; }
	Coroutine remainTimeCoroutine;
	/// <summary>
	/// Sets the countdown from outside. A running CheckRemainTime keeps counting down from the new
	/// value.
	/// </summary>
	public void UpdateRemainTime(int remainTime)
	{
		this.remainTime = remainTime;

		Singleton<RaidUIManager>.Instance.UpdateRemainTime(remainTime, raidStageInfo.Stage_Limit_Time);
	}

	/// <summary>
	/// Called when this client becomes host. During Battle it takes over the boss attacks and the
	/// AI players that the host drives.
	/// </summary>
	public void ChangeNowSuperGamer()
	{
		if(state == GameState.Battle)
        {
			boss.StartAttackCoroutine();

			CharacterRaidPlayer[] currentPlayers = raidPlayers.Where(x => x.isAI).ToList().ToArray();
			foreach (CharacterRaidPlayer player in currentPlayers)
			{
				player.RaidInit();
			}

		}
	}

	/// <summary>
	/// Counts down from Stage_Limit_Time one second at a time and updates the UI on each tick. When
	/// it reaches zero and the host is still in Battle, the host broadcasts Fail.
	/// </summary>
	IEnumerator CheckRemainTime()
	{
		remainTime = raidStageInfo.Stage_Limit_Time;

		Singleton<RaidUIManager>.Instance.UpdateRemainTime(remainTime, raidStageInfo.Stage_Limit_Time);

		while (remainTime > 0)
		{
			yield return Yielders.Get(1f);
			remainTime -= 1;
			Singleton<RaidUIManager>.Instance.UpdateRemainTime(remainTime, raidStageInfo.Stage_Limit_Time);
		}

		Debug.Log("CheckRemainTime finish " + remainTime + " | " + Singleton<BackendMatchManager>.Instance.isSuperGamer + " | " + state);

		if (Singleton<BackendMatchManager>.Instance.isSuperGamer == true && (remainTime <= 0 && state == GameState.Battle))
        {
			//그냥 실패 처리
			Singleton<BackendMatchManager>.Instance.SendData(GameState.Fail);
		}
	}

	/// <summary>
	/// Closes every popup, then opens the result popup one second later with all the damage entries
	/// and the last cleared step.
	/// </summary>
	public void Result()
	{
		Singleton<PopupManager>.Instance.CloseAll();

		StartCoroutine(DelayResult());
	}

	IEnumerator DelayResult()
	{
		yield return Yielders.Get(1f);
		Singleton<PopupManager>.Instance.Open<PopupRaidResult>(x =>
		{
			x.SetData(damageDatas, clearStep);
		});
	}

	/// <summary>
	/// Deaths outside Battle are ignored. Otherwise the slot is marked dead, its nickname is
	/// hidden, and when no character is left alive the host fails the raid.
	/// </summary>
	public void DeadPlayer(CharacterRaidPlayer raidPlayer)
    {
        if (state != GameState.Battle)
        {
			return;
        }

		damageDatas.SingleOrDefault(x => x.idx == raidPlayer.idx).isAlive = false;
		Singleton<RaidUIManager>.Instance.ShowNickname(raidPlayer.idx, raidPlayer.transform.position, string.Empty);

		if (raidPlayers.Any(x => x.IsAlive) == false)
        {
            if (Singleton<BackendMatchManager>.Instance.isSuperGamer)
            {
				state = GameState.Fail;
				Singleton<BackendMatchManager>.Instance.SendData(GameState.Fail);
			}
        }
    }
}
