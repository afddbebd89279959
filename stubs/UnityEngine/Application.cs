// Stand-in for the Unity engine, not the engine: application, screen, cache, console log and the small value types that the project calls.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static int targetFrameRate = 60;
        public static string persistentDataPath = Path.Combine(AppContext.BaseDirectory, "PersistentData");
        public static string streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        static bool _isQuitting;

        public static void Quit()
        {
            // Only sets a flag that the next RunFrame reads, unlike Unity, where Quit ends the
            // player.
            _isQuitting = true;
        }

        /// <summary>仅替身有：运行一帧；Quit之后返回false（并复位，宿主可再次启动）</summary>
        public static bool RunFrame()
        {
            if (_isQuitting)
            {
                _isQuitting = false;
                return false;
            }
            MonoBehaviour.RunFrame();
            return true;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280 by 720 here, unlike Unity, which reports the real screen or window size.
        /// </summary>
        public static int width = 1280;
        public static int height = 720;
    }

    public static class Caching
    {
        /// <summary>替身不缓存AssetBundle，无可清理</summary>
        public static bool CleanCache()
        {
            return true;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b)
        {
            return Math.Max(a, b);
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
