// Stand-in for Unity's Resources, Screen, QualitySettings, SystemInfo, GUIUtility, IMGUI, GL, scenes and profiler (not Unity).
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>
        /// Always null here; Unity loads the asset at this path from a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;

        public static Object Load(string path) => null;

        public static T GetBuiltinResource<T>(string path) where T : Object => null;

        /// <summary>
        /// Unity's version also returns loaded assets and hidden objects; here it is only what
        /// FindObjectsByType finds, inactive ones included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
        PortraitUpsideDown = 2,
        LandscapeLeft = 3,
        LandscapeRight = 4,
        AutoRotation = 5
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;

        public static int height { get; internal set; } = 1080;

        public static float dpi => 96f;

        public static bool fullScreen { get; set; }

        public static Rect safeArea => new Rect(0f, 0f, width, height);

        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Hashes persistentDataPath, so the value follows that folder rather than the device,
        /// unlike Unity, which derives it from device identifiers.
        /// </summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                using (SHA1 sha = SHA1.Create())
                {
                    return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(Application.persistentDataPath))).ToLowerInvariant();
                }
            }
        }

        public static string deviceModel => "PC";

        public static string deviceName => Environment.MachineName;

        public static string operatingSystem => RuntimeInformation.OSDescription;

        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();

        public static int processorCount => Environment.ProcessorCount;

        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        public static string graphicsDeviceName => "Null Device";

        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;

        public static int graphicsMemorySize => 0;
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;

        public static void Box(Rect position, string text)
        {
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }

        public static void Label(string text)
        {
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGLES3 = 11,
        Null = 4,
        Vulkan = 21
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        public string name => "Main";

        public string path => "Assets/Scenes/Main.unity";

        public int buildIndex => 0;

        public bool isLoaded => true;

        public bool IsValid() => true;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default(Scene);

        /// <summary>
        /// Both overloads do nothing here; Unity replaces or adds to the loaded scenes.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
        }

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
        {
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static void BeginSample(string name)
        {
        }

        public static void EndSample()
        {
        }
    }
}
