// Stand-in for the Unity player (Unity engine): runs the boot assembly's hooks and scene, then the frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Headless;

namespace UnityPlayer
{
    /// <summary>
    /// Usage: UnityPlayer [--frames N] [--seconds N] [--tap Type.Method]... Runs until Application.Quit or the limit.
    /// Settings (paths, version, hosts) come from unityplayer.json beside the program.
    /// </summary>
    public static class Program
    {
        private static float nextTap;

        private static int Main(string[] args)
        {
            int frames = -1;
            double seconds = double.PositiveInfinity;
            var taps = new Dictionary<string, bool>();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--frames") frames = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--seconds") seconds = double.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--tap") taps[args[++i]] = false;
            }

            Console.WriteLine("[UnityPlayer] version " + Application.version + ", persistentDataPath " + Application.persistentDataPath + ", streamingAssetsPath " + Application.streamingAssetsPath);
            DeclareContent();

            Assembly boot = typeof(HotUpdateBoot).Assembly;
            RunHooks(boot, RuntimeInitializeLoadType.SubsystemRegistration);
            RunHooks(boot, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunHooks(boot, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunHooks(boot, RuntimeInitializeLoadType.BeforeSceneLoad);
            Engine.LoadScene("Boot");
            RunHooks(boot, RuntimeInitializeLoadType.AfterSceneLoad);

            Engine.RunUntil(() => Tap(taps) && frames >= 0 && Time.frameCount >= frames, seconds);
            Engine.Shutdown();
            Console.WriteLine("[UnityPlayer] stopped after " + Time.frameCount + " frames" + (Engine.QuitRequested ? " (Application.Quit)" : ""));
            return 0;
        }

        /// <summary>The scenes and the GameManager prefab: engine assets that are not in the project, named by their components, with the serialized field values they hold (serializedfields.json).</summary>
        public static void DeclareContent()
        {
            string values = Path.Combine(Settings.BaseDirectory, "serializedfields.json");
            foreach (JProperty component in JObject.Parse(File.ReadAllText(values)).Properties())
                Engine.DeclareFieldValues(component.Name, (JObject)component.Value);
            Engine.DeclareScene("Boot", typeof(HotUpdateBoot).FullName);
            Engine.DeclareScene("Title", "TitleManager", "Intro");
            Engine.DeclareScene("Main", "BattleManager", "UIManager", "CameraController", "JoyStick", "IndicatorManager", "GuideTooltipManager", "ContentLockManager", "Crow.Guild.GuildEntryButton", "Crow.Arena.ArenaEntryButton", "MainChatPanel");
            Engine.DeclareScene("Arena", "Crow.Arena.ArenaBattleScene");
            Engine.DeclarePrefab("Prefabs/GameManager",
                "GameManager", "PopupManager", "TextManager", "OptionManager", "BackendChatManagerV2", "FirebaseManager", "BackendManager",
                "FirebaseAuthManager", "FirebaseUserDataManager", "FirebaseChartManager", "FirebaseFunctionsManager", "FirebaseRankingManager",
                "FirebaseMailManager", "FirebaseNoticeManager", "FirebaseServerStatusManager", "DataManager", "ACManager", "ADManager",
                "IAPManager", "CustomSceneManager", "SoundManager", "EffectManager", "LocalNotificationManager", "BackendNotificationManager",
                "AccountLinkManager", "GuildManager", "StatusManager", "ChatFilterManager");
            Engine.DeclarePrefab("Prefabs/Battle/battle_group", "BattleGroup");
            Engine.DeclarePrefab("Prefabs/Battle/Skill/", "CharacterSkill");
            Engine.DeclarePrefab("Prefabs/Effect/", "Effect");
            Engine.DeclarePrefab("Prefabs/Effect/field_coin", "EffectCoinDrop");
        }

        /// <summary>
        /// --tap Type.Method: the handler that a button calls (buttons are wired in prefabs, which are not here).
        /// While a live, active component of that type is on screen, the handler is called on it once a second, as
        /// a player taps until the screen changes (the handler's own checks ignore a tap that comes too early);
        /// once the component is gone or hidden after a tap, the tap is done. Always true.
        /// </summary>
        private static bool Tap(Dictionary<string, bool> taps)
        {
            if (taps.Count == 0 || Time.realtimeSinceStartup < nextTap) return true;
            nextTap = Time.realtimeSinceStartup + 1f;
            foreach (string tap in new List<string>(taps.Keys))
            {
                string typeName = tap.Substring(0, tap.LastIndexOf('.'));
                MonoBehaviour target = Array.Find(UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None),
                    b => (b.GetType().Name == typeName || b.GetType().FullName == typeName) && b.isActiveAndEnabled);
                if (target == null)
                {
                    if (taps[tap]) taps.Remove(tap);
                    continue;
                }
                Console.WriteLine("[UnityPlayer] tap " + tap);
                taps[tap] = true;
                try { target.GetType().GetMethod(tap.Substring(typeName.Length + 1), Type.EmptyTypes).Invoke(target, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
            return true;
        }

        /// <summary>Calls the assembly's [RuntimeInitializeOnLoadMethod] methods of one load type.</summary>
        private static void RunHooks(Assembly assembly, RuntimeInitializeLoadType loadType)
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var hooks = new List<MethodInfo>();
            foreach (Type type in assembly.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(flags))
                {
                    var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attribute != null && attribute.loadType == loadType) hooks.Add(method);
                }
            }
            foreach (MethodInfo hook in hooks)
            {
                try { hook.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }
}
