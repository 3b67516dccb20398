// Stand-in for the Unity player (Unity engine): runs the boot assembly's hooks and scene, then the frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Headless;

namespace UnityPlayer
{
    /// <summary>
    /// Usage: UnityPlayer [--frames N] [--seconds N] [--tap Type.Method[:arg] | --type Type.field=text | --wait N]...
    /// Runs until Application.Quit or the limit.
    /// Settings (paths, version, hosts) come from unityplayer.json beside the program.
    /// </summary>
    public static class Program
    {
        private static readonly Queue<string[]> steps = new Queue<string[]>();
        private static float nextTap;
        /// <summary>How many times the current tap was done and changed nothing on screen: it is repeated while its target is on screen, up to MaxTries.</summary>
        private static int tries;
        /// <summary>Enough for the Title to get ready (about 2 s from its first frame) before TitleManager.GoMain gets through.</summary>
        private const int MaxTries = 10;
        /// <summary>The screen before a tap that left work for later frames, compared at compareFrame, once that work has run.</summary>
        private static List<object> before;
        private static int compareFrame;

        private static int Main(string[] args)
        {
            int frames = -1;
            double seconds = double.PositiveInfinity;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--frames") frames = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--seconds") seconds = double.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--tap" || args[i] == "--type" || args[i] == "--wait") steps.Enqueue(new[] { args[i], args[++i] });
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

            Engine.RunUntil(() => Tap() && frames >= 0 && Time.frameCount >= frames, seconds);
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
            Engine.DeclarePrefab("Prefabs/Effect/UI/", "Effect");
            Engine.DeclarePrefab("Prefabs/Effect/field_coin", "EffectCoinDrop");
            Engine.DeclarePrefab("Prefabs/Map/Map_GuildStage", "Crow.Guild.GuildBossMap");
        }

        /// <summary>
        /// The user's input (buttons are wired in prefabs, which are not here), one step a second in the order given:
        /// --tap Type.Method calls the handler a button calls (Type.Method:arg, one argument of the parameter's type),
        /// --tap Type.buttonField presses a Button that the code wires itself (its onClick) or a target that handles pointer
        /// clicks (its OnPointerClick, as the event system calls it), --type Type.field=text types
        /// into an InputField (text set, then onEndEdit as the keyboard closes), --wait N waits N seconds. Type#k is the
        /// k-th live, active component of the type in hierarchy order (the k-th row shown), Type is Type#1; Type.field.Method
        /// calls the handler of the component that the field holds (Type.field.buttonField likewise); a component of an
        /// active object is taken whether or not it is enabled, as a button calls it. A step waits until its target is
        /// on screen; a tap that changed nothing on screen (the active objects, the texts shown, compared a few frames
        /// later when the tap posted work for later frames) and started no coroutine is repeated once a second while its
        /// target stays on screen, up to MaxTries times (the handler's own checks ignore a tap that comes too early, as
        /// TitleManager.GoMain before the Title is ready), then the log says it changed nothing and the next step goes on.
        /// A step that can't be done is logged and skipped. Always true.
        /// </summary>
        private static bool Tap()
        {
            if (before != null)
            {
                if (Time.frameCount < compareFrame) return true;
                Done(steps.Peek(), Screen().SequenceEqual(before));
                before = null;
                return true;
            }
            if (steps.Count == 0 || Time.realtimeSinceStartup < nextTap) return true;
            nextTap = Time.realtimeSinceStartup + 1f;
            string[] step = steps.Peek();
            if (step[0] == "--wait")
            {
                nextTap += float.Parse(step[1], CultureInfo.InvariantCulture) - 1f;
                steps.Dequeue();
                return true;
            }
            int end = step[1].IndexOf(step[0] == "--type" ? '=' : ':');
            string arg = end < 0 ? null : step[1].Substring(end + 1);
            string[] path = (end < 0 ? step[1] : step[1].Substring(0, end)).Split('.');
            object target = null;
            int member = path.Length - 1;
            for (; target == null && member > 0; member--)
            {
                string typeName = string.Join(".", path, 0, member);
                int hash = typeName.IndexOf('#'), k = 1;
                if (hash < 0 || int.TryParse(typeName.Substring(hash + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out k))
                    target = Shown(hash < 0 ? typeName : typeName.Substring(0, hash), k);
            }
            // Type.Some.Name: the Button on the object of that name inside the component's (a layout's bound buttons).
            string rest = target == null ? null : string.Join(".", path, member + 1, path.Length - member - 1);
            UnityEngine.UI.Button named = rest == null ? null : Array.Find(((Component)target).GetComponentsInChildren<UnityEngine.UI.Button>(true), x => x.name == rest);
            if (named != null)
            {
                target = named;
                member = path.Length - 1;
            }
            MethodInfo method = null;
            object value = null;
            for (member++; target != null && method == null && member < path.Length; member++)
            {
                string name = path[member];
                // The overload whose parameter type the argument parses to.
                method = member < path.Length - 1 ? null : Array.Find(target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    m => m.Name == name && m.GetParameters().Length == (arg == null ? 0 : 1) && (arg == null || TryParseArgument(arg, m.GetParameters()[0].ParameterType, out value)));
                if (method != null) break;
                FieldInfo field = null;
                for (Type t = target.GetType(); field == null && t != null; t = t.BaseType)
                    field = t.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                target = field?.GetValue(target);
                if (target == null || (member == path.Length - 1 && !(target is UnityEngine.UI.Button) && !(target is UnityEngine.UI.InputField) && !(target is UnityEngine.EventSystems.IPointerClickHandler)))
                {
                    Console.WriteLine("[UnityPlayer] no handler (taking that argument), button or text field: " + step[1]);
                    steps.Dequeue();
                    return true;
                }
            }
            var component = target as Component;
            bool onScreen = component is MonoBehaviour b && (method != null ? b.gameObject.activeInHierarchy : b.isActiveAndEnabled && (!(b is UnityEngine.UI.Selectable s) || s.interactable));
            if (!onScreen)
            {
                if (tries > 0) steps.Dequeue();
                tries = 0;
                return true;
            }
            Console.WriteLine("[UnityPlayer] " + step[0].Substring(2) + " " + step[1] + " (" + ObjectPath(component.transform) + ")");
            List<object> screen = Screen();
            int coroutines = Engine.StartedCoroutines, posted = Engine.PostedActions;
            try
            {
                if (method != null) method.Invoke(target, arg == null ? null : new[] { value });
                else if (target is UnityEngine.UI.Button button) button.onClick.Invoke();
                else if (target is UnityEngine.EventSystems.IPointerClickHandler click) click.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
                else if (target is UnityEngine.UI.InputField input)
                {
                    input.text = arg;
                    input.onEndEdit.Invoke(input.text);
                }
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            bool same = method != null && Engine.StartedCoroutines == coroutines && Screen().SequenceEqual(screen);
            if (same && Engine.PostedActions != posted)
            {
                before = screen;
                compareFrame = Time.frameCount + 3;
            }
            else Done(step, same);
            return true;
        }

        /// <summary>Ends the step unless its tap changed nothing and may be repeated.</summary>
        private static void Done(string[] step, bool same)
        {
            if (same && ++tries < MaxTries) return;
            if (same) Console.WriteLine("[UnityPlayer] " + step[0].Substring(2) + " " + step[1] + " changed nothing (" + tries + " taps): the next step goes on");
            steps.Dequeue();
            tries = 0;
        }

        /// <summary>The object's name after the names of its three nearest parents.</summary>
        private static string ObjectPath(Transform t)
        {
            string path = t.name;
            for (int i = 0; i < 3 && t.parent != null; i++, t = t.parent) path = t.parent.name + "/" + path;
            return path;
        }

        /// <summary>What a tap can change on screen: the active objects and the texts they show.</summary>
        private static List<object> Screen()
        {
            var screen = new List<object>();
            foreach (Component c in UnityEngine.Object.FindObjectsByType<Component>(FindObjectsSortMode.None))
            {
                if (c is Transform) screen.Add(c);
                else if (c is UnityEngine.UI.Text text) screen.Add(text.text);
                else if (c is TMPro.TMP_Text tmp) screen.Add(tmp.text);
            }
            return screen;
        }

        /// <summary>The k-th (from 1) live component of an active object of the type in hierarchy order, or null.</summary>
        private static MonoBehaviour Shown(string typeName, int k)
        {
            Transform[] all = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None);
            var shown = new List<MonoBehaviour>(Array.FindAll(UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None),
                b => (b.GetType().Name == typeName || b.GetType().FullName == typeName) && b.gameObject.activeInHierarchy));
            var paths = new Dictionary<MonoBehaviour, List<int>>();
            foreach (MonoBehaviour b in shown)
            {
                var p = new List<int>();
                for (Transform t = b.transform; t != null; t = t.parent) p.Insert(0, t.parent == null ? Array.IndexOf(all, t) : t.GetSiblingIndex());
                paths[b] = p;
            }
            shown.Sort((x, y) =>
            {
                List<int> a = paths[x], b = paths[y];
                for (int i = 0; i < a.Count && i < b.Count; i++)
                    if (a[i] != b[i]) return a[i].CompareTo(b[i]);
                return a.Count.CompareTo(b.Count);
            });
            return k >= 1 && k <= shown.Count ? shown[k - 1] : null;
        }

        private static bool TryParseArgument(string text, Type type, out object value)
        {
            try
            {
                value = type.IsEnum ? Enum.Parse(type, text, true) : type == typeof(string) ? text : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                value = null;
                return false;
            }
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
