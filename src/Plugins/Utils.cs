using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Zero.Plugins.Base;
using Zero.Plugins.Common;

namespace Zero.Plugins.Utils
{
    public delegate void OnProgress(float progress);

    public static class FileUtils
    {
        public static string root
        {
            get { return Application.persistentDataPath; }
        }

        public static string resRoot
        {
            get { return root + "/res"; }
        }

        public static void DeleteDir(string path, bool recursive)
        {
            // With recursive false a non-empty directory makes Directory.Delete throw IOException.
            if (Directory.Exists(path)) Directory.Delete(path, recursive);
        }

        public static void DeleteFile(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        public static bool IsFileExists(string path)
        {
            return File.Exists(path);
        }

        public static bool ClearDir(string path)
        {
            try
            {
                // Any failure is logged and gives false; a failed recursive delete may already
                // have removed part of the tree.
                DeleteDir(path, true);
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception e)
            {
                BaseLogger.Error("清空目录失败 {0}：{1}", path, e.Message);
                return false;
            }
        }

        public static bool CreateBinFile(string path, byte[] bytes)
        {
            try
            {
                // Parent folders are created first, so nested paths such as
                // Dll/Assembly-CSharp.bytes work on a fresh install; an existing file is
                // overwritten.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, bytes);
                return true;
            }
            catch (Exception e)
            {
                BaseLogger.Error("写入文件失败 {0}：{1}", path, e.Message);
                return false;
            }
        }
    }

    public static class SimpleLoader
    {
        public delegate void OnLoadFinished(object obj);

        /// <summary>checkPersistent时先读持久化目录中的文件，没有则读包内StreamingAssets中的；.u3d包给出其mainAsset，读不到给null</summary>
        public static IEnumerator Load(string filePath, OnLoadFinished onFinished, OnProgress onProgress, bool checkPersistent)
        {
            // The kind is chosen by extension: "DriverLoadView.u3d" loads as a bundle,
            // "UrlList.txt" as bytes.
            return Load(filePath, onFinished, onProgress, checkPersistent, filePath.EndsWith(".u3d"));
        }

        public static IEnumerator LoadBytes(string filePath, OnLoadFinished onFinished, OnProgress onProgress, bool checkPersistent)
        {
            return Load(filePath, onFinished, onProgress, checkPersistent, false);
        }

        private static IEnumerator Load(string filePath, OnLoadFinished onFinished, OnProgress onProgress, bool checkPersistent, bool isBundle)
        {
            string fullPath = string.Format("{0}/{1}", FileUtils.resRoot, filePath);
            // Without checkPersistent the StreamingAssets copy is always read; with it, the
            // persistent copy wins only when it exists.
            if (!checkPersistent || !FileUtils.IsFileExists(fullPath))
            {
                fullPath = string.Format("{0}/{1}", Application.streamingAssetsPath, filePath);
            }
            WWW www = new WWW("file://" + fullPath);
            yield return SimpleDownloader.Wait(www, onProgress);

            if (www.error != null)
            {
                // A failed read gives null, which GetBytes passes on as null.
                onFinished(null);
            }
            else if (isBundle)
            {
                onFinished(AssetBundle.LoadFromMemory(www.bytes).mainAsset);
            }
            else
            {
                onFinished(www.bytes);
            }
        }

        public static byte[] GetBytes(object obj)
        {
            // Non-byte[] results, such as a bundle's main asset, give null.
            return obj as byte[];
        }
    }

    public static class SimpleDownloader
    {
        public delegate void OnDownloadFinished(bool isOK, WWW www);

        /// <summary>url后加随机参数，不让缓存应答</summary>
        public static IEnumerator DownloadURFile(string url, byte[] postData, OnDownloadFinished onFinished, OnProgress onProgress)
        {
            // E.g. "U/a.txt" becomes "U/a.txt?r=123", and "U/a?x=1" becomes "U/a?x=1&r=123".
            WWW www = new WWW(string.Format("{0}{1}r={2}", url, url.Contains("?") ? "&" : "?", Random.Shared.Next()), postData);
            yield return Wait(www, onProgress);
            onFinished(www.error == null, www);
        }

        internal static IEnumerator Wait(WWW www, OnProgress onProgress)
        {
            // Progress is reported only while loading, so 1 may never be sent, and an already
            // finished request ends the loop without yielding.
            while (!www.isDone)
            {
                if (onProgress != null) onProgress(www.progress);
                yield return null;
            }
        }
    }

    public static class ScreenResizeHelper
    {
        public delegate void OnScreenResize();

        private static OnScreenResize _callbacks;

        public static int width { get; private set; }
        public static int height { get; private set; }

        /// <summary>屏幕比设计分辨率窄时按宽适配</summary>
        public static bool isFitWidth
        {
            // E.g. 1024x768 (1.33) is narrower than 1280x720 (1.78) and gives true; 2400x1080
            // (2.22) gives false.
            get { return (float)width / height < (float)DriverConfig.GameResolutionWidth / DriverConfig.GameResolutionHeight; }
        }

        public static void Init()
        {
            width = Screen.width;
            height = Screen.height;
        }

        public static void Update()
        {
            // Callbacks run only on a change, after the new size is stored, so they read the new
            // width and height.
            if (width == Screen.width && height == Screen.height) return;
            Init();
            if (_callbacks != null) _callbacks();
        }

        public static void AddCallback(OnScreenResize callback)
        {
            // A callback added twice runs twice; each RemoveCallback removes one occurrence.
            _callbacks += callback;
        }

        public static void RemoveCallback(OnScreenResize callback)
        {
            _callbacks -= callback;
        }
    }

    /// <summary>加密游戏DLL（XX文件头）的DES解密：此处不提供</summary>
    public static class DESCrypto
    {
        public static byte[] Decrypt(byte[] data, string key)
        {
            // Always throws, so any path that needs decryption fails here.
            throw new NotSupportedException("加密的游戏DLL在此不支持");
        }

        public static string GetResNumber()
        {
            throw new NotSupportedException("加密的游戏DLL在此不支持");
        }
    }
}

namespace Zero.Plugins.Utils.LogRespondData
{
    /// <summary>上报APM的代码</summary>
    public enum LogRespondData
    {
        CDN_SWITCH_TO_BACKUP = 1001,
        RES_DOWNLOAD_FAILED = 1002,
        RES_WRITE_FAILED = 1003,
        RES_VERSION_ERROR = 1004,
        DLL_LOAD_FAILED = 1005
    }
}
