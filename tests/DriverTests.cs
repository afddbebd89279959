using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Zero.Plugins.Common;
using Zero.Plugins.UpdateSys;
using Zero.Plugins.Utils;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Boots through Driver as the example joins it, on the packaged data and a file:// CDN in a temp folder.</summary>
public class DriverTests : IDisposable
{
    /// <summary>
    /// A new Guid per instance gives each test its own folder, since xUnit creates one instance per
    /// test and Dispose removes it.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "driver-test-" + Guid.NewGuid().ToString("N"));
    readonly string _cdn;

    public DriverTests()
    {
        _cdn = Path.Combine(_dir, "cdn");
        CopyDir(Path.Combine(AppContext.BaseDirectory, "cdn"), _cdn);
        Directory.CreateDirectory(Path.Combine(_cdn, "Dll"));
        // The assembly holding MMO.UMain is published as the game dll, so a finished boot can load
        // and start it.
        File.Copy(typeof(MMO.UMain).Assembly.Location, Path.Combine(_cdn, DriverCommPaths.DllFilePath));
        // Every CDN file except config.txt is listed as "relative path,digest,byte length", which
        // is the format DriverVersionMgr parses in VersionRules.
        var versionList = Directory.GetFiles(_cdn, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(_cdn, f)).Where(f => f != "config.txt")
            .Select(f => string.Format("{0},{1},{2}", f, DriverVersionEntry.GenVersion(File.ReadAllBytes(Path.Combine(_cdn, f))), new FileInfo(Path.Combine(_cdn, f)).Length));
        File.WriteAllLines(Path.Combine(_cdn, "mmo/cn/DriverVersion.txt"), versionList.ToList());
        Application.persistentDataPath = Path.Combine(_dir, "persistent");
        Application.streamingAssetsPath = Path.Combine(_dir, "StreamingAssets");
        CopyDir(Path.Combine(AppContext.BaseDirectory, "StreamingAssets"), Application.streamingAssetsPath);
        // A no-op change still redirects the url list to the temp CDN, which every test needs.
        SetUrlList(delegate(UrlList urlList) { });
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    static void CopyDir(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    void SetUrlList(Action<UrlList> change)
    {
        string path = Path.Combine(Application.streamingAssetsPath, DriverCommPaths.UrlListFilePath);
        UrlList urlList = JsonConvert.DeserializeObject<UrlList>(File.ReadAllText(path));
        // The URLs are redirected before change runs, so a caller can copy these local URLs into
        // the backup fields, as ConfigDownloadRetriesThenSwitchesToBackup does.
        urlList.configFileUrl = "file://" + _cdn + "/config.txt";
        urlList.updateUrl = "file://" + _cdn;
        change(urlList);
        File.WriteAllText(path, JsonConvert.SerializeObject(urlList));
    }

    static string Res(string path)
    {
        return Path.Combine(FileUtils.resRoot, path);
    }

    /// <summary>Builds the driver scene and runs frames until Application.Quit; the player's answers come from input.</summary>
    static string Boot(string input, params string[] fields)
    {
        // A "Driver" object left by an earlier boot is destroyed first, so Find calls see only
        // this boot's scene.
        GameObject stale = GameObject.Find("Driver");
        if (stale != null) UnityEngine.Object.DestroyImmediate(stale);
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        // Each line of input answers one prompt in order; console input is not restored
        // afterwards.
        Console.SetIn(new StringReader(input));
        try
        {
            Program.BuildDriverScene(fields);
            DateTime end = DateTime.Now.AddSeconds(30);
            while (Application.RunFrame() && DateTime.Now < end) Thread.Sleep(1);
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    static int Count(string output, string text)
    {
        // Counts non-overlapping occurrences: "x(524)y(524)" splits into three parts, giving 2.
        return output.Split(text).Length - 1;
    }

    [Fact]
    public void FirstBootDownloadsWhatDiffersThenOnlyAnAlteredCriticalFile()
    {
        string first = Boot("");
        Assert.Contains("Slider: 0.92", first);
        Assert.Contains("MMO.UMain started", first);
        Assert.Null(GameObject.Find("DriverLoadView(Clone)"));
        Assert.Null(GameObject.Find("UDriverRoot"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(_cdn, DriverCommPaths.DllFilePath)), File.ReadAllBytes(Res(DriverCommPaths.DllFilePath)));

        // Only GameVersion.txt differs locally now; the dll and jar are removed from the CDN, so
        // the second boot starts only if those unchanged files are not fetched again.
        File.WriteAllText(Res("mmo/cn/GameVersion.txt"), "altered");
        File.Delete(Path.Combine(_cdn, DriverCommPaths.DllFilePath));
        File.Delete(Path.Combine(_cdn, DriverCommPaths.ZeroJarFilePath));
        Assert.Contains("MMO.UMain started", Boot(""));
        Assert.Equal(File.ReadAllText(Path.Combine(_cdn, "mmo/cn/GameVersion.txt")), File.ReadAllText(Res("mmo/cn/GameVersion.txt")));
    }

    [Fact]
    public void NewReleaseVersionClearsPersistentResOnly()
    {
        Directory.CreateDirectory(FileUtils.resRoot);
        // An older gameReleaseVersion in the persistent url list makes the boot clear the
        // persistent resources and copy the packaged url list in.
        File.WriteAllText(Res(DriverCommPaths.UrlListFilePath), "{\"gameReleaseVersion\": \"0.9.0\"}");
        File.WriteAllText(Res("stale.txt"), "stale");
        Assert.Contains("MMO.UMain started", Boot(""));
        Assert.False(File.Exists(Res("stale.txt")));
        Assert.Equal(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, DriverCommPaths.UrlListFilePath)), File.ReadAllText(Res(DriverCommPaths.UrlListFilePath)));

        // The versions now match, so the second boot must leave this file alone.
        File.WriteAllText(Res("stale.txt"), "kept");
        Assert.Contains("MMO.UMain started", Boot(""));
        Assert.True(File.Exists(Res("stale.txt")));
    }

    [Fact]
    public void ConfigDownloadRetriesThenSwitchesToBackup()
    {
        SetUrlList(delegate(UrlList urlList)
        {
            urlList.useBackup = "1";
            urlList.backupConfigFileUrl = urlList.configFileUrl;
            urlList.backupUpdateUrl = urlList.updateUrl;
            urlList.configFileUrl = "file://" + _dir + "/missing/config.txt";
            urlList.updateUrl = "file://" + _dir + "/missing";
        });
        // Two "1" answers are fed; the primary config fails twice with code 524 before one switch
        // to the backup lets the boot finish.
        string output = Boot("1\n1\n");
        Assert.Equal(2, Count(output, "(524)"));
        Assert.Equal(1, Count(output, "CDN_SWITCH_TO_BACKUP"));
        Assert.Contains("MMO.UMain started", output);
    }

    [Fact]
    public void UpdateFailureAsksToRetryAndExitsOnTwo()
    {
        File.Delete(Path.Combine(_cdn, DriverCommPaths.ZeroJarFilePath));
        // The jar is still listed in DriverVersion.txt but absent, so the download fails; "1"
        // retries once and "2" exits without starting the game.
        string output = Boot("1\n2\n");
        Assert.Equal(2, Count(output, "资源更新失败，请检查网络后重试(528)"));
        Assert.Equal(2, Count(output, "RES_DOWNLOAD_FAILED"));
        Assert.DoesNotContain("MMO.UMain started", output);
    }

    [Fact]
    public void VersionRules()
    {
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", DriverVersionEntry.GenVersion("abc"u8.ToArray()));
        DriverTPHelper.themeParkName = "mmo";
        DriverTPHelper.themeParkMapContent = "cn";
        FileUtils.CreateBinFile(Res("mmo/cn/LocalDriverVersion.txt"), "changed,a,1\nunchanged,b,2\nlocalOnly,c,3\n"u8.ToArray());
        // Local has changed/a/1, unchanged/b/2, localOnly/c/3 and the server has changed/x/10,
        // unchanged/b/2, new/y/20, so "changed" and "new" need updating with server sizes 10 + 20
        // = 30, while localOnly, absent on the server, needs nothing.
        FileUtils.CreateBinFile(Res("mmo/cn/DriverVersion.txt"), "changed,x,10\nunchanged,b,2\nnew,y,20\n"u8.ToArray());
        DriverVersionMgr.Instance.Init();

        List<DriverVersionEntry> updateList;
        int updateByteSizeTotal;
        DriverVersionMgr.Instance.CollectNeedToUpdateFiles(out updateList, out updateByteSizeTotal);
        Assert.Equal(new[] { "changed", "new" }, updateList.Select(e => e.filePath));
        Assert.Equal(30, updateByteSizeTotal);
        Assert.False(DriverVersionMgr.Instance.IsNeedToUpdate("localOnly"));
        Assert.True(DriverVersionMgr.Instance.IsTheSameVersionWithServer("unchanged", "b"));
    }

    [Theory]
    [InlineData(720, 1280, 0, 2277)]
    [InlineData(2560, 1080, 1, 1708)]
    public void CanvasFollowsTheScreen(int width, int height, float matchWidthOrHeight, float edge)
    {
        Program.BuildDriverScene(new string[0]);
        GameObject root = GameObject.Find("UDriverRoot");
        try
        {
            Screen.width = width;
            Screen.height = height;
            ScreenResizeHelper.Update();
            Assert.Equal(matchWidthOrHeight, root.GetComponent<CanvasScaler>().matchWidthOrHeight);
            // PreBG's width is checked with the expected values given per screen size: portrait
            // 720x1280 matches width (0) and landscape 2560x1080 matches height (1).
            Assert.Equal(edge, ((RectTransform)root.transform.Find("PreBG")).sizeDelta.x);
        }
        finally
        {
            // The screen is reset to 1280x720 and the Driver object destroyed, so later tests
            // start from the default size and an empty scene.
            Screen.width = 1280;
            Screen.height = 720;
            ScreenResizeHelper.Update();
            UnityEngine.Object.DestroyImmediate(GameObject.Find("Driver"));
        }
    }
}
