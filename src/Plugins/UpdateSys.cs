/*
 * Driver file updating: a local and a server version list, both read from files under the
 * persistent res directory, are compared per path; each file whose server version is absent
 * locally or differs can be downloaded from updateUrl, written under resRoot and recorded in the
 * local list, which is saved in full after each update. DriverVersionMgr.Init must run before any
 * query, as both dictionaries are null until then, and DriverConfig.urlList must be set before
 * UpdateFile. Failures go to the optional simLogRespond hook, the log and onFailed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Zero.Plugins.Base;
using Zero.Plugins.Common;
using Zero.Plugins.Utils;
using Zero.Plugins.Utils.LogRespondData;

namespace Zero.Plugins.UpdateSys
{
    /// <summary>版本列表中的一项，列表文件每行：path,version,byteSize</summary>
    public class DriverVersionEntry
    {
        public string filePath;
        public string version;
        public int byteSize;

        /// <summary>版本为文件内容的MD5（小写十六进制，与md5sum相同）</summary>
        public static string GenVersion(byte[] data)
        {
            // MD5 gives 16 bytes, so the version is 32 hex characters; ToLower is needed because
            // Convert.ToHexString returns upper case.
            return Convert.ToHexString(MD5.HashData(data)).ToLower();
        }
    }

    /// <summary>本地版本列表与服务器版本列表的对比</summary>
    public class DriverVersionMgr
    {
        public static readonly DriverVersionMgr Instance = new DriverVersionMgr();

        private Dictionary<string, DriverVersionEntry> _localEntries;
        private Dictionary<string, DriverVersionEntry> _serverEntries;

        private static string localFilePath
        {
            // Resolves to resRoot/<themeParkName>/<map>/LocalDriverVersion.txt, the same file that
            // UpdateLocalVersion rewrites.
            get { return FileUtils.resRoot + "/" + DriverTPHelper.GetTPPath(DriverCommPaths.LocalDriverVerFilePath); }
        }

        public void Init()
        {
            // A missing file yields an empty list, so with no local list every server entry counts
            // as needing an update.
            _localEntries = Read(localFilePath);
            _serverEntries = Read(FileUtils.resRoot + "/" + DriverTPHelper.GetTPPath(DriverCommPaths.ServerDriverVerFilePath));
        }

        /// <summary>服务器列表中有、本地列表中没有或版本不同</summary>
        public bool IsNeedToUpdate(string filePath)
        {
            DriverVersionEntry localEntry;
            string serverVersion = GetServerVersion(filePath);
            // Paths only in the local list never need updating. E.g. local a=v1 and server a=v2
            // gives true; server b=v3 with no local b gives true; a path the server lacks gives
            // false.
            return serverVersion != null && (!_localEntries.TryGetValue(filePath, out localEntry) || localEntry.version != serverVersion);
        }

        public void CollectNeedToUpdateFiles(out List<DriverVersionEntry> updateList, out int updateByteSizeTotal)
        {
            updateList = new List<DriverVersionEntry>();
            updateByteSizeTotal = 0;
            foreach (DriverVersionEntry entry in _serverEntries.Values)
            {
                if (IsNeedToUpdate(entry.filePath))
                {
                    updateList.Add(entry);
                    updateByteSizeTotal += entry.byteSize;
                }
            }
        }

        public bool IsTheSameVersionWithServer(string filePath, string version)
        {
            // A path missing from the server list has version null, so passing null for it returns
            // true.
            return GetServerVersion(filePath) == version;
        }

        public string GetServerVersion(string filePath)
        {
            DriverVersionEntry entry;
            return _serverEntries.TryGetValue(filePath, out entry) ? entry.version : null;
        }

        /// <summary>文件更新后，本地列表记下服务器版本并保存</summary>
        public void UpdateLocalVersion(string filePath)
        {
            DriverVersionEntry entry;
            if (!_serverEntries.TryGetValue(filePath, out entry)) return;
            // Stores the server entry itself, and the whole local list is then rewritten, keeping
            // local-only entries.
            _localEntries[filePath] = entry;
            StringBuilder content = new StringBuilder();
            foreach (DriverVersionEntry one in _localEntries.Values)
            {
                content.AppendFormat("{0},{1},{2}\n", one.filePath, one.version, one.byteSize);
            }
            FileUtils.CreateBinFile(localFilePath, Encoding.UTF8.GetBytes(content.ToString()));
        }

        private static Dictionary<string, DriverVersionEntry> Read(string path)
        {
            Dictionary<string, DriverVersionEntry> entries = new Dictionary<string, DriverVersionEntry>();
            if (!FileUtils.IsFileExists(path)) return entries;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] fields = line.Split(',');
                // Lines without exactly three comma fields, such as blank lines or paths
                // containing commas, are skipped; a non-numeric size makes int.Parse throw out of
                // Read, and a repeated path keeps its last line.
                if (fields.Length == 3)
                {
                    entries[fields[0]] = new DriverVersionEntry { filePath = fields[0], version = fields[1], byteSize = int.Parse(fields[2]) };
                }
            }
            return entries;
        }
    }

    public static class DriverUpdater
    {
        public delegate void OnUpdated(byte[] content);
        public delegate void OnFailed();

        /// <summary>上报钩子，Driver在更新期间设为ApmSystem.Send</summary>
        public static Action<LogRespondData, string> simLogRespond;

        /// <summary>从updateUrl下载文件写到持久化目录，本地版本列表记下新版本；失败时上报并调用onFailed</summary>
        public static IEnumerator UpdateFile(string filePath, OnUpdated onUpdated, OnFailed onFailed, OnProgress onProgress)
        {
            // E.g. updateUrl "U" and filePath "Dll/Assembly-CSharp.bytes" give the URL
            // "U/Dll/Assembly-CSharp.bytes" and a file at resRoot/Dll/Assembly-CSharp.bytes, not
            // under the theme-park folder.
            string url = string.Format("{0}/{1}", DriverConfig.urlList.updateUrl, filePath);
            string localFilePath = string.Format("{0}/{1}", FileUtils.resRoot, filePath);
            WWW result = null;
            // Yielding the download enumerator waits until it finishes, so result is set before it
            // is read below.
            yield return SimpleDownloader.DownloadURFile(url, null, delegate(bool downOK, WWW www)
            {
                result = www;
            }, onProgress);

            if (result.error != null)
            {
                if (simLogRespond != null) simLogRespond(LogRespondData.RES_DOWNLOAD_FAILED, string.Format("url={0} error={1}", result.url, result.error));
                BaseLogger.Error("更新文件下载失败，真实请求url：{0}，错误信息：{1}", result.url, result.error);
                onFailed();
            }
            else if (!FileUtils.CreateBinFile(localFilePath, result.bytes))
            {
                if (simLogRespond != null) simLogRespond(LogRespondData.RES_WRITE_FAILED, string.Format("url={0} localFilePath={1}", result.url, localFilePath));
                BaseLogger.Error("更新文件下载成功、但写入本地失败，写入地址：{0}", localFilePath);
                onFailed();
            }
            else
            {
                // The local list is updated before onUpdated runs, recording the server list's
                // version.
                DriverVersionMgr.Instance.UpdateLocalVersion(filePath);
                onUpdated(result.bytes);
            }
        }
    }
}
