/*
 * Shared driver settings and paths: static config that holds the URL list, fixed driver file
 * names, the JSON URL list with its backup switch and config overlay, and the theme-park helpers.
 * GetTPPath reads themeParkName and themeParkMapContent, so both must be set before any theme-park
 * path is built or InitI18NContent runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Pathfinding.Serialization.JsonFx;
using Zero.Plugins.Base;
using Zero.Plugins.Utils;

namespace Zero.Plugins.Common
{
    public static class DriverConfig
    {
        public static bool isCheckUpdate = true;
        public const int defaultFrame = 30;
        public const int GameResolutionWidth = 1280;
        public const int GameResolutionHeight = 720;
        public static byte[] urlListContent;
        public static UrlList urlList;
    }

    /// <summary>driver用到的文件路径（相对持久化res目录、包内StreamingAssets目录和CDN根目录）</summary>
    public static class DriverCommPaths
    {
        public const string UrlListFilePath = "UrlList.txt";
        public const string DriverLoadingBGFilePath = "DriverLoadingBG.png";
        public const string DriverLoadViewFilePath = "DriverLoadView.u3d";
        public const string LocalDriverVerFilePath = "LocalDriverVersion.txt";
        public const string ServerDriverVerFilePath = "DriverVersion.txt";
        public const string GameVersionFilePath = "GameVersion.txt";
        public const string DllFilePath = "Dll/Assembly-CSharp.bytes";
        public const string ZeroJarFilePath = "Jar/zero.jar";
        public const string GameStartDataFilePath = "GameStartData.u3d";
        public const string I18NFilePath = "DriverI18N.txt";
    }

    /// <summary>UrlList.txt与远程config的内容（JSON）</summary>
    public class UrlList
    {
        public string configFileUrl;
        public string updateUrl;
        public string gameReleaseVersion;
        public string useBackup;
        public string backupConfigFileUrl;
        public string backupUpdateUrl;

        public void SetBackupState()
        {
            // Overwrites the primary URLs in place, so the originals are lost; a null backup field
            // makes the matching primary null.
            configFileUrl = backupConfigFileUrl;
            updateUrl = backupUpdateUrl;
        }

        /// <summary>config中有值的字段覆盖UrlList中的值</summary>
        public void LoadConfig(string content)
        {
            if (string.IsNullOrEmpty(content)) return;
            UrlList config = JsonReader.Deserialize<UrlList>(content);
            foreach (FieldInfo field in typeof(UrlList).GetFields())
            {
                object value = field.GetValue(config);
                // Only non-null values are copied, so fields the config omits keep their current
                // values, while an empty string still overwrites; e.g. {"updateUrl":"U"} changes
                // updateUrl alone.
                if (value != null) field.SetValue(this, value);
            }
        }
    }

    /// <summary>主题公园（ThemePark）：路径与文本</summary>
    public static class DriverTPHelper
    {
        public static string themeParkName;
        public static string themeParkMapContent;
        private static readonly Dictionary<string, string> _i18nContent = new Dictionary<string, string>();

        public static string GetTPPath(string path)
        {
            // E.g. themeParkName "tp", map "m" and path "a.txt" give "tp/m/a.txt"; unset (null)
            // parts format as empty, giving "//a.txt".
            return string.Format("{0}/{1}/{2}", themeParkName, themeParkMapContent, path);
        }

        /// <summary>读取主题公园的文本文件，每行 Key=Text</summary>
        public static IEnumerator InitI18NContent()
        {
            yield return SimpleLoader.Load(GetTPPath(DriverCommPaths.I18NFilePath), delegate(object obj)
            {
                byte[] fileData = SimpleLoader.GetBytes(obj);
                if (fileData == null)
                {
                    BaseLogger.Error("主题公园文本文件加载失败");
                    return;
                }
                foreach (string line in Encoding.UTF8.GetString(fileData).Split('\n'))
                {
                    int index = line.IndexOf('=');
                    // Only the first '=' splits, so "k=a=b" maps k to "a=b"; lines without '=' or
                    // with an empty key are skipped, Trim drops the '\r' of CRLF files, and a
                    // repeated key keeps its last text.
                    if (index > 0) _i18nContent[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }, null, true);
        }

        public static string I18NGetContent(string key)
        {
            string content;
            // An unknown key comes back unchanged, so untranslated text shows its key.
            return _i18nContent.TryGetValue(key, out content) ? content : key;
        }

        public static void ClearI18NContent()
        {
            _i18nContent.Clear();
        }
    }
}
