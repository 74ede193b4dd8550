// Stand-in for Unity's Application (not Unity): paths from MINEMEX_DATA_DIR, platform, quit and log callbacks.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17
    }

    public enum SystemLanguage
    {
        English = 10,
        Unknown = 42
    }

    public enum NetworkReachability
    {
        NotReachable = 0,
        ReachableViaCarrierDataNetwork = 1,
        ReachableViaLocalAreaNetwork = 2
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static string dataDirectory;
        internal static readonly List<string> openedUrls = new List<string>();
        internal static bool quitRequested;

        public static event LogCallback logMessageReceived;

        public static string persistentDataPath
        {
            get
            {
                if (dataDirectory == null)
                {
                    // Unity does not read MINEMEX_DATA_DIR. Here a non-empty value replaces the
                    // usual Linux path under the user's .config/unity3d folder.
                    string fromEnvironment = Environment.GetEnvironmentVariable("MINEMEX_DATA_DIR");
                    dataDirectory = !string.IsNullOrEmpty(fromEnvironment)
                        ? fromEnvironment
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", companyName, productName);
                    Directory.CreateDirectory(dataDirectory);
                }

                return dataDirectory;
            }
        }

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, productName + "_Data");

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), companyName, productName);

        /// <summary>
        /// This is fixed at LinuxPlayer whatever the host, unlike Unity, which reports the platform
        /// it is actually running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        public static bool isEditor => false;

        public static bool isMobilePlatform => false;

        public static bool isPlaying => true;

        public static bool isFocused => true;

        public static string version => "1.0.0";

        public static string unityVersion => "6000.0.23f1";

        public static string productName => "MineMex";

        public static string companyName => "SelbeDex";

        public static string identifier => "com.selbedex.minemex";

        public static bool runInBackground { get; set; }

        public static int targetFrameRate { get; set; } = -1;

        public static SystemLanguage systemLanguage => SystemLanguage.English;

        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static void OpenURL(string url)
        {
            openedUrls.Add(url);
            Debug.Log("OpenURL: " + url);
        }

        public static void Quit()
        {
            quitRequested = true;
        }

        public static void Quit(int exitCode)
        {
            // exitCode is ignored and nothing exits here. Like the parameterless overload, this
            // only sets the flag, whereas Unity's player quits with that code.
            quitRequested = true;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        internal static void Reset()
        {
            dataDirectory = null;
            openedUrls.Clear();
            quitRequested = false;
            logMessageReceived = null;
            runInBackground = false;
            targetFrameRate = -1;
        }
    }
}
