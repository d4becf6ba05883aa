// Stand-in for UnityEngine's Time, Application and Screen: plain static values that the stand-in scene's frame step sets.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Application
    {
        // Settable here so tests can simulate the game window losing focus.
        public static bool isFocused { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
