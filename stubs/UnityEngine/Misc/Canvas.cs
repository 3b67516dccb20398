// Stand-in for UnityEngine.Canvas, CanvasGroup and CanvasRenderer (Unity engine), written from the game's calls.
// Nothing is drawn; willRenderCanvases is raised once per frame after LateUpdate and by ForceUpdateCanvases.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        private static event WillRenderCanvases willRender;
        private static GameObject driver;

        public static event WillRenderCanvases willRenderCanvases
        {
            add
            {
                willRender += value;
                EnsureDriver();
            }
            remove => willRender -= value;
        }

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;

        // The topmost Canvas among this one and its parents.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        public static void ForceUpdateCanvases() => willRender?.Invoke();

        /// <summary>
        /// Unity raises willRenderCanvases from its own render loop; here a hidden object, kept
        /// across scene loads, raises it in LateUpdate, and that object is made only on the first
        /// subscription.
        /// </summary>
        private static void EnsureDriver()
        {
            if (driver != null) return;
            driver = new GameObject("CanvasUpdate");
            driver.hideFlags = HideFlags.HideInHierarchy;
            Object.DontDestroyOnLoad(driver);
            driver.AddComponent<CanvasUpdateDriver>();
        }

        private sealed class CanvasUpdateDriver : MonoBehaviour
        {
            private void LateUpdate() => willRender?.Invoke();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component { }
}
