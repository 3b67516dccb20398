/*
 * Drives each scene change as a single guarded transition: fade out, load asynchronously, wait for
 * the new scene to report it is initialized, fade back in, then settle. GoScene records the
 * previous and target scenes and stores both callbacks, then hands control to the popup fade,
 * whose completion starts the LoadScene coroutine. LoadScene and WaitForSceneInitialization then
 * run with state Loading, and LoadSceneComplete runs after the fade-in. The isLoadingScene flag is
 * set in GoScene and cleared only in LoadSceneComplete, so requests made mid-transition are
 * dropped rather than queued.
 */
using DG.Tweening;
using System.Collections;
using Crow.Arena;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class CustomSceneManager : Singleton<CustomSceneManager>
{
	const float sceneInitializationTimeout = 30f;

	public enum Scene
	{
		NONE = -1,
		Title = 0,
		Main = 1,
		Arena = 3,
	}
	Scene preScene;
	Scene targetScene;
	Scene currentScene;

	public Scene CurrentScene { get { return currentScene; } }
	public Scene TargetScene { get { return targetScene; } }

	/// <summary>
	/// Only the Title to Main transition returns true; Main to Main or Arena to Main return false.
	/// </summary>
	public static bool ShouldEnableSystemNoticeByDefault(Scene previousScene, Scene currentScene)
	{
		return previousScene == Scene.Title && currentScene == Scene.Main;
	}

	public enum State
	{
		None,
		FadeOut,
		Loading,
		FadeIn,
	}

	/// <summary>
	/// Moves FadeOut, Loading, FadeIn and back to None across GoScene, LoadScene and
	/// LoadSceneComplete.
	/// </summary>
	public State state { get; private set; }

	private bool isLoadingScene = false;

	public void GoScene(Scene scene, UnityAction callback = null, UnityAction activatedCallback = null)
	{
		// A second request during a transition is ignored, and its callbacks are never stored or
		// invoked.
		if (isLoadingScene)
			return;

		ArenaSceneFlow.OnSceneChanging(scene);
		if (Singleton<FirebaseNoticeManager>.HasInstance)
			Singleton<FirebaseNoticeManager>.Instance.SetMainSceneActive(false, false);

		loadCompleteCallback = callback;
		sceneActivatedCallback = activatedCallback;

		if (Singleton<PopupManager>.HasInstance &&
			Singleton<PopupManager>.Instance.battleScoreChange != null)
			Singleton<PopupManager>.Instance.battleScoreChange.CancelAndHide();

		// 씬 전환 전에 진행 중인 트윈을 모두 정리하고 참조를 놓는다.
		DOTween.Clear(false);

		state = State.FadeOut;
		preScene = currentScene;
		targetScene = scene;
		// currentScene stays NONE until LoadSceneComplete, so CurrentScene reads NONE for the
		// whole transition.
		currentScene = Scene.NONE;
		isLoadingScene = true;

		Singleton<PopupManager>.Instance.BeginSceneLoading();
		// LoadCurrentScene runs only after the fade-out finishes, so the load starts behind a
		// covered screen.
		Singleton<PopupManager>.Instance.FadeOut(LoadCurrentScene);

		Singleton<PopupManager>.Instance.CompleteSimpleMessages();
	}



	void LoadCurrentScene()
	{
		StartCoroutine(LoadScene(targetScene));
	}

	IEnumerator LoadScene(Scene scene)
	{
		Debug.Log("LoadScene   " + scene.ToString() + " | " + preScene.ToString() + " | " + currentScene.ToString() + " | " + targetScene.ToString());

		state = State.Loading;

		if (Singleton<EffectManager>.HasInstance)
		{
			Singleton<EffectManager>.Instance.Clear();
		}

		// Returning to Title also force-completes all tweens and closes every popup, beyond the
		// Clear already done in GoScene.
		if(targetScene == Scene.Title)
		{
			DOTween.KillAll(true);
			DOTween.Clear(false);

			Singleton<PopupManager>.Instance.CloseAll();
		}

		bool enteringMainFromTitle = scene == Scene.Main && preScene == Scene.Title;
		if (enteringMainFromTitle)
			IosStartupCrashTrace.Mark("main.load_begin");

		AsyncOperation async = null;
		// The filter catches load exceptions only for Arena; exceptions for other scenes propagate
		// out of the coroutine.
		try
		{
			async = SceneManager.LoadSceneAsync(scene.ToString());
		}
		catch (System.Exception ex) when (scene == Scene.Arena)
		{
			Debug.LogError($"[CustomSceneManager] Arena scene could not be loaded: {ex.GetType().Name}");
		}

		// 아레나 씬을 불러오지 못하면 같은 가림막 안에서 이전 씬으로 복귀하도록 상태를 정리한다.
		if (async == null && scene == Scene.Arena)
		{
			// Pointing targetScene back at preScene makes LoadSceneComplete restore the previous
			// scene as current, since nothing new was loaded.
			targetScene = preScene;
			state = State.FadeIn;
			Singleton<PopupManager>.Instance.EndSceneLoading();
			Singleton<PopupManager>.Instance.FadeIn(LoadSceneComplete, 0.2f);
			yield break;
		}

		yield return async;

		if (enteringMainFromTitle)
			IosStartupCrashTrace.Mark("main.activated");

		// Runs once the scene is active but before its initialization is confirmed.
		InvokeSceneActivatedCallback();

		yield return WaitForSceneInitialization(scene);

		yield return null;

		// Forces a layout pass, and the end-of-frame wait lets it render before the fade-in
		// reveals the scene.
		Canvas.ForceUpdateCanvases();

		yield return Yielders.EndOfFrame;

		state = State.FadeIn;
		Singleton<PopupManager>.Instance.EndSceneLoading();
		Singleton<PopupManager>.Instance.FadeIn(LoadSceneComplete, 0.2f);
	}

	/// <summary>
	/// Polls once per frame for up to 30 seconds of real time, unaffected by timeScale. Main waits
	/// for BattleManager to finish its initial load, and Arena waits for ArenaBattleScene to finish
	/// initializing. Any other scene exits on the first pass.
	/// </summary>
	IEnumerator WaitForSceneInitialization(Scene scene)
	{
		float startTime = Time.realtimeSinceStartup;
		while (Time.realtimeSinceStartup - startTime < sceneInitializationTimeout)
		{
			if (scene == Scene.Main &&
				Singleton<BattleManager>.HasInstance &&
				Singleton<BattleManager>.Instance.IsInitialSceneLoadFinished)
			{
				if (!Singleton<BattleManager>.Instance.IsInitialSceneReady)
				{
					if (preScene == Scene.Title)
						IosStartupCrashTrace.Mark("main.init_failed");
					Debug.LogError("[CustomSceneManager] Main scene initialization failed.");
				}
				else if (preScene == Scene.Title)
					IosStartupCrashTrace.Mark("main.init_ready");
				yield break;
			}

			if (scene == Scene.Arena &&
				ArenaBattleScene.Instance != null &&
				ArenaBattleScene.Instance.InitializationFinished)
			{
				yield break;
			}

			if (scene != Scene.Main && scene != Scene.Arena)
				yield break;

			yield return null;
		}

		// Reaching here means the timeout elapsed; the caller still fades in afterwards.
		if (scene == Scene.Main && preScene == Scene.Title)
			IosStartupCrashTrace.Mark("main.init_timeout");
		Debug.LogError($"[CustomSceneManager] {scene} scene initialization timed out after {sceneInitializationTimeout} seconds.");
	}

	UnityAction sceneActivatedCallback;

	void InvokeSceneActivatedCallback()
	{
		// The field is cleared before invoking so the callback runs at most once, and a thrown
		// exception is only logged so the load continues.
		var callback = sceneActivatedCallback;
		sceneActivatedCallback = null;

		try
		{
			callback?.Invoke();
		}
		catch (System.Exception exception)
		{
			Debug.LogException(exception);
		}
	}

	private UnityAction loadCompleteCallback;

	void LoadSceneComplete()
	{
		// Any tween started during the load or the fade-in is force-completed before the new scene
		// is declared current.
		DOTween.KillAll(true);
		DOTween.Clear(false);

		isLoadingScene = false;
		currentScene = targetScene;
		if (currentScene == Scene.Main)
		{
			BootTrace.Finish("main_scene_ready");

			if(Singleton<BackendChatManagerV2>.HasInstance)
			{
				StartCoroutine(Singleton<BackendChatManagerV2>.Instance.Init());
			}
		}

		state = State.None;
		if(Singleton<FirebaseNoticeManager>.HasInstance)
		{
			bool enableSystemNoticeByDefault = ShouldEnableSystemNoticeByDefault(preScene, currentScene);
			Singleton<FirebaseNoticeManager>.Instance.SetMainSceneActive(currentScene == Scene.Main, enableSystemNoticeByDefault);
		}

		UnityAction callback = loadCompleteCallback;
		loadCompleteCallback = null;
		sceneActivatedCallback = null;
		// The finally block runs OnSceneSettled even if the completion callback throws; the
		// exception still propagates afterwards.
		try
		{
			callback?.Invoke();
		}
		finally
		{
			ArenaSceneFlow.OnSceneSettled();
		}
	}
}
