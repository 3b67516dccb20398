// Stand-in for UnityEngine.Screen and UnityEngine.SleepTimeout (Unity engine), written from the game's calls.
// A fixed portrait phone screen; the safe area is the whole screen.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1080;
        public static int height => 1920;
        public static float dpi => 440f;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }
}
