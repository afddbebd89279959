/*
 * Boots the game in stages and then hands control to a dynamically loaded game assembly. Awake
 * sets up logging, frame rate and canvas scaling, and keeps the object alive across scene loads.
 * OnStart shows the loading view and runs HandleDrive, which, when update checking is on,
 * refreshes the URL list, persistent data, version files and resources, advancing a progress bar
 * along the way. It then asks the native side whether the app is ready, and the native reply calls
 * callback_checkAppReady, which loads the assembly and runs GameStart. Each network or load step
 * waits in a loop until a flag is set, and on failure shows a Retry/Exit dialog whose Retry button
 * calls the same step again.
 */
using Pathfinding.Serialization.JsonFx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using Zero.Plugins.Base;
using Zero.Plugins.Common;
using Zero.Plugins.Components;
using Zero.Plugins.Utils;
using Zero.Plugins.Utils.LogRespondData;
using Zero.Plugins.UI;
using Zero.Plugins.UpdateSys;
using System.Reflection;

/// <summary>
/// 驱动类, 负责校验并更新dll文件（决定使用那个版本的主控文件）<br/>
/// 1)检查更新主控文件（检查版本并下载最新的主控文件）<br/>
/// 2)加载模块区（根据策略进行更新对应模块文件并在加载前进行版本校验）
/// </summary>
public class Driver : MonoBehaviour
{  
    /// <summary>
    /// When true the main assembly is read from the DllFile path as raw bytes; when false the
    /// Assembly-CSharp already built into the player is used.
    /// </summary>
    public bool isLoadDll;
    /// <summary>
    /// Debug switch: when set, Awake deletes the whole FileUtils.root directory and Unity's asset
    /// cache before anything else runs.
    /// </summary>
    public bool isClearPersistentData;
    /// <summary>
    /// Canvas root for the loading UI; it needs both a RectTransform and a CanvasScaler, and may
    /// hold a child named PreBG for the background. GameStart destroys it at the end.
    /// </summary>
    public GameObject uDriverRoot;

    /// <summary>
    /// Full type name looked up in the loaded assembly and added as a component to the main camera
    /// in GameStart.
    /// </summary>
    private const string STARTGAME_NAME = "MMO.UMain";
	public bool isCheckUpdate = true;

    public string themeParkName = "mmo";//主题公园名称
    public string themeParkMapContent = "cn";//主题公园内容-地图内容 cn表示中国 oa表示美国和西欧地区

    /// <summary>
    /// These three are set only when uDriverRoot has both components; UpdateCanvasScale relies on
    /// the scaler being non-null, so it is registered only in that case.
    /// </summary>
    private RectTransform _uDriverRootTrans;
    private CanvasScaler _uDriverRootCanvasScaler;
    private RectTransform _preBGTrans;
    
    /// <summary>
    /// Set in HandleDrive_Step2, read and then cleared in GameStart, so GameStart must not run
    /// before the load step.
    /// </summary>
    private Assembly _assemblyCSharp;

    void Awake()
    {
        // Copied into static DriverTPHelper state here, ahead of the Start coroutines that call
        // its methods.
        DriverTPHelper.themeParkName = themeParkName;
        DriverTPHelper.themeParkMapContent = themeParkMapContent;

        if (isClearPersistentData)
        {
            // Also removes any downloaded or extracted files, so the next steps behave as on a
            // first install.
            FileUtils.DeleteDir(FileUtils.root, true);
			Caching.CleanCache();
        }

        // Log mask: Info messages fall outside it, so the many BaseLogger.Info progress logs in
        // this class are filtered unless the mask is changed.
        BaseLogger.currentLogLevels = LogLevel.WARNING | LogLevel.ERROR | LogLevel.EXCEPT | LogLevel.CRITICAL;

        DriverConfig.isCheckUpdate = isCheckUpdate;
        // With update checking off nothing verifies a DLL written earlier under resRoot, so that
        // copy is deleted here before LoadDll can pick it up.
        if(isLoadDll && !isCheckUpdate) 
        {
            FileUtils.DeleteFile(FileUtils.resRoot + "/" + DriverCommPaths.DllFilePath);
        }

        Application.targetFrameRate = DriverConfig.defaultFrame;
        
        // Must be initialized before UpdateCanvasScale reads its width, height and isFitWidth.
        ScreenResizeHelper.Init();
        if (uDriverRoot != null)
        {
            _uDriverRootTrans = uDriverRoot.GetComponent<RectTransform>();
            _uDriverRootCanvasScaler = uDriverRoot.GetComponent<CanvasScaler>();
            if (_uDriverRootTrans != null && _uDriverRootCanvasScaler != null)
            {
                Transform tempTrans = _uDriverRootTrans.Find("PreBG");
                if (tempTrans != null)
                {
                    _preBGTrans = tempTrans as RectTransform;
                }
                UpdateCanvasScale();
                // Re-runs the scaling whenever the resize helper reports a change; GameStart
                // removes this callback before destroying uDriverRoot.
                ScreenResizeHelper.AddCallback(UpdateCanvasScale);
            }
            else
            { 
                BaseLogger.Error("uDriverRoot not have canvas component!!!");
            }
        }
        else
        { 
            BaseLogger.Error("uDriverRoot not set!!!");
        }

        // Keeps the driver alive while GameStart loads the UGameStart scene; it destroys itself
        // only after the game component is attached.
        UnityEngine.Object.DontDestroyOnLoad(gameObject);
    }

    void Start()
    {
        StartCoroutine(OnStart());
    }

    void Update()
    {
        // Polled every frame so the resize helper can detect screen size changes and fire the
        // registered callbacks.
        ScreenResizeHelper.Update();
    }
    
    IEnumerator OnStart()
    {
        // Not yielded on, so the loading UI loads alongside HandleDrive rather than before it.
        StartCoroutine(ShowDriverLoadUI());

        // The native proxy has to be initialized with this GameObject before the checkAppReady
        // call below and before any Retry/Exit dialog is shown.
        BaseNativeProxy.Init(gameObject);

        // Startup continues only when the native side calls back; the name
        // "callback_checkAppReady" is passed as a string, so renaming that method breaks the
        // handoff.
        yield return StartCoroutine(HandleDrive());

        //通知调用
        BaseNativeProxy.Instance.CsCallNative("checkAppReady",Application.persistentDataPath,"callback_checkAppReady");
		
        yield return true;
    }
	
//从 java平台反射回来的方法,资源和热更资源都准备ok,进入第2步处理逻辑
	public void callback_checkAppReady(string data){
		StartCoroutine(HandleDrive_Step2());
	}

    IEnumerator ShowDriverLoadUI()
    {
        BaseLogger.Info("显示DriverLoad UI");
        // The background is set up first so something is on screen while the load view prefab is
        // still loading.
        string loadingBGFilePath = DriverTPHelper.GetTPPath(DriverCommPaths.DriverLoadingBGFilePath);
        CommonBG.Instance.Init(loadingBGFilePath);

        string loadViewFilePath = DriverCommPaths.DriverLoadViewFilePath;
        // On success the instantiated view is parented under the driver canvas and the background
        // is attached to it; a non-Object result is only logged and the view stays uninitialized.
        SimpleLoader.OnLoadFinished onLoadViewLoadFinished = delegate(object obj)
        {
            if (obj != null)
            {
                UnityEngine.Object go = obj as UnityEngine.Object;
                if (go != null)
                {
                    var loadGO = Instantiate(go) as GameObject;
                    DriverLoadView.Instance.Init(loadGO);
                    DriverLoadView.Instance.SetParent(_uDriverRootTrans);
                    CommonBG.Instance.AddBG(loadGO.transform);
                }
                else
                {
                    BaseLogger.Error("LoadView文件数据获取错误 ({0})", obj.GetType());
                }
            }
        };

        yield return StartCoroutine(SimpleLoader.Load(loadViewFilePath, onLoadViewLoadFinished, null, true));

        yield return true;
    }

    /// <summary>
    /// Picks the CanvasScaler match axis from the resize helper and computes how many canvas units
    /// one screen pixel covers on that axis.
    /// </summary>
    void UpdateCanvasScale()
    {
        float showRatio = 1;
        // matchWidthOrHeight 1 matches the canvas to screen height and 0 to width, so showRatio is
        // reference size over actual size on the same axis.
        if (!ScreenResizeHelper.isFitWidth)
        {
            _uDriverRootCanvasScaler.matchWidthOrHeight = 1;
            showRatio = (float)DriverConfig.GameResolutionHeight / ScreenResizeHelper.height;
        }
        else
        {
            _uDriverRootCanvasScaler.matchWidthOrHeight = 0;
            showRatio = (float)DriverConfig.GameResolutionWidth / ScreenResizeHelper.width;
        }

        //设置背景大小
        if (_preBGTrans != null)
        {
            // A square sized to the longer screen edge covers the screen in either orientation.
            // Example with a reference height of 720 on a 1920x1080 screen: ratio 0.667, edge
            // (int)(1920*0.667)+2 = 1282.
            int maxEdge = Mathf.Max(ScreenResizeHelper.width, ScreenResizeHelper.height);
            int edge = (int)(maxEdge * showRatio) + 2;//两个像素的pad
            _preBGTrans.sizeDelta = new Vector2(edge, edge);
        }
    }

    /// <summary>
    /// First startup stage. Each step is awaited in order because later steps read what earlier
    /// ones store in DriverConfig and on disk; the numbers passed to SetProgress are fixed
    /// percentages for the bar.
    /// </summary>
    IEnumerator HandleDrive()
    {
        BaseLogger.Info("InitI18NContent");
        // Localized strings are loaded first because every failure dialog below builds its text
        // with I18NGetContent.
        yield return StartCoroutine(DriverTPHelper.InitI18NContent());
        DriverLoadView.Instance.SetProgress(2);

        BaseLogger.Info("LoadUrlList");
        // LoadUrlList fills DriverConfig.urlList and urlListContent, which the persistent-data
        // check and all download URLs depend on.
        yield return StartCoroutine(LoadUrlList());
        DriverLoadView.Instance.SetProgress(5);

        if (isCheckUpdate)
        {
            BaseLogger.Info("CheckAndHandleClearPersistentDataPath");
            yield return StartCoroutine(CheckAndHandleClearPersistentDataPath());
            DriverLoadView.Instance.SetProgress(20);

            BaseLogger.Info("HandleExtractDriverVerFile");
            yield return StartCoroutine(HandleExtractDriverVerFile());
            DriverLoadView.Instance.SetProgress(25);

            BaseLogger.Info("DownloadDriverVersionFile");
            yield return StartCoroutine(DownloadDriverVersionFile());
            DriverLoadView.Instance.SetProgress(36);
            
            // Initialized only after the local DriverVersion copy is extracted and the server copy
            // is downloaded, so both files are in place when it reads them.
            BaseLogger.Info("DriverVersionMgr.Init");
            DriverVersionMgr.Instance.Init();
            DriverLoadView.Instance.SetProgress(40);
            
            // Update failures are reported through ApmSystem only during resource updates and
            // verification; the hook is cleared again afterwards.
            DriverUpdater.simLogRespond = ApmSystem.Send;
            BaseLogger.Info("UpdateDriverReses");
            // Maps resource download progress onto the 40 to 72 range of the bar.
            yield return StartCoroutine(UpdateDriverReses(40, 32));
            DriverLoadView.Instance.SetProgress(72);
            
            BaseLogger.Info("VerifyCritFiles");
            yield return StartCoroutine(VerifyCritFiles());
            DriverLoadView.Instance.SetProgress(86);

            DriverUpdater.simLogRespond = null;
        }
        else
        {
            // Without update checks the bar jumps straight to where the update branch would end.
            DriverLoadView.Instance.SetProgress(86);
        }
    }
	
	/// <summary>
	/// Second stage: provides the assembly that GameStart needs, either from the DLL file or from
	/// the built-in Assembly-CSharp.
	/// </summary>
	IEnumerator HandleDrive_Step2()
    {
        if (isLoadDll)
        {
            yield return StartCoroutine(LoadDll());
            DriverLoadView.Instance.SetProgress(92);
        }
        else
        {
			_assemblyCSharp = Assembly.Load("Assembly-CSharp");
			DriverLoadView.Instance.SetProgress(92);
        }

        yield return StartCoroutine(GameStart());
    }

    /// <summary>
    /// Reads the packaged URL list, then, when update checking is on, downloads the remote config
    /// it names and waits until that download succeeds.
    /// </summary>
    IEnumerator LoadUrlList()
    {
        string urlListFilePath = DriverCommPaths.UrlListFilePath;

        BaseLogger.Info("从Resource or StreamingAssets目录中读取UrlList文件");
        yield return StartCoroutine(SimpleLoader.Load(urlListFilePath, delegate(object obj)
        {
            if (obj != null)
            {
                // The raw bytes are kept in DriverConfig.urlListContent so
                // CheckAndHandleClearPersistentDataPath can later write them to the persistent
                // path.
                var fileData = SimpleLoader.GetBytes(obj);
                DriverConfig.urlListContent = fileData;
                if (fileData != null)
                {
                    var str = Encoding.ASCII.GetString(fileData);
                    DriverConfig.urlList = JsonReader.Deserialize<UrlList>(str);
                    BaseLogger.Info("UrlList文件成功，Paths.urlList初始化完毕");
                }
                else
                {
                    // Any failure leaves an empty UrlList rather than null, so later field reads
                    // such as useBackup do not hit a null reference.
                    DriverConfig.urlList = new UrlList();
                    BaseLogger.Error("UrlList文件数据获取错误 ({0})， UrlList中的值将使用初始化的空值", obj.GetType());
                }
            }
            else
            {
                DriverConfig.urlList = new UrlList();
                BaseLogger.Error("UrlList文件加载失败，UrlList中的值将使用初始化的空值");
            }
        }, null, false));

        if (isCheckUpdate)
        {
            BaseLogger.Info("下载UrlList的config文件");
            bool isConfigDownloaded = false;
            int retryNum = 0;
            // The retry counter only matters when the URL list names a backup.
            bool needUseBackup = !string.IsNullOrEmpty(DriverConfig.urlList.useBackup);
            string configContent = null;
            // Declared as null first so the delegate can pass itself to showConfirm as the Retry
            // action.
            BaseNativeProxy.showConfirmCallback onDownloadConfigFile = null;
            onDownloadConfigFile = delegate()
            {
                StartCoroutine(SimpleDownloader.DownloadURFile(DriverConfig.urlList.configFileUrl, null, delegate(bool downOK, WWW www)
                {
                    if (downOK)
                    {
                        configContent = www.text;
                        isConfigDownloaded = true;
                    }
                    else
                    {
                        int apmRespondCode = 0;
                        // With a backup the counter counts failures: the first shows code 524, the
                        // second also shows 524 and switches the URL list to its backup state, and
                        // the third and later show 525.
                        if (needUseBackup)
                        {
                            retryNum++;
                            if (retryNum == 2)
                            {
                                apmRespondCode = 524;
                                DriverConfig.urlList.SetBackupState();
								ApmSystem.Send(LogRespondData.CDN_SWITCH_TO_BACKUP, string.Empty);
                            }
                            else if (retryNum > 2)
                            {
                                apmRespondCode = 525;
                            }
                            else
                            {
                                apmRespondCode = 524;
                                BaseLogger.Error("config.txt下载失败，真实请求url：{0}，错误信息：{1}", www.url, www.error);
                            }
                        }
                        else
                        {
                            apmRespondCode = 524;
                            BaseLogger.Error("config.txt下载失败，真实请求url：{0}，错误信息：{1}", www.url, www.error);
                        }
						ApmSystem.Send(LogRespondData.RES_DOWNLOAD_FAILED, string.Format("url={0} error={1}", www.url, www.error));

                        // The download is retried only when the user presses Retry; Exit calls the
                        // native exit, so the loop below keeps waiting until the user acts.
                        BaseNativeProxy.Instance.showConfirm(DriverTPHelper.I18NGetContent("Prompt"), string.Format("{0}({1})", 
                            DriverTPHelper.I18NGetContent("DownloadFailedInfo"), apmRespondCode), DriverTPHelper.I18NGetContent("Retry"), DriverTPHelper.I18NGetContent("Exit"), onDownloadConfigFile, BaseNativeProxy.Instance.exit);
                    }
                }, null));
            };
            onDownloadConfigFile();
            
            // Polled once per frame, since the download finishes inside a separate coroutine
            // callback.
            while (!isConfigDownloaded)
            {
                yield return null;
            }

            DriverConfig.urlList.LoadConfig(configContent);
        }
        else
        {
            // Update checking off: the config is loaded from an empty string instead of a
            // download.
            DriverConfig.urlList.LoadConfig(string.Empty);
        }

        yield return true;
    }

    /// <summary>
    /// Decides whether to wipe persistent resources and whether to write the packaged URL list
    /// there. Cases: no packaged bytes means wipe and no extract; packaged bytes and no persistent
    /// copy means extract only; both present means compare gameReleaseVersion and, when they
    /// differ, wipe and extract.
    /// </summary>
    IEnumerator CheckAndHandleClearPersistentDataPath()
    {
        BaseLogger.Info("检查游戏发布标识，若持久化路径中有版本标识、且与发布包中的版本标识不同，则清空持久化路径");
        var urlListFilePath = DriverCommPaths.UrlListFilePath;
        var persistentUrlListPath = string.Format("{0}/{1}", FileUtils.resRoot, urlListFilePath);

        bool isNeedToClearPersistentDataPath = false;
        bool isNeedToExtract = false;
        
        if (DriverConfig.urlListContent != null)
        {
            if (FileUtils.IsFileExists(persistentUrlListPath))
            {
                SimpleLoader.OnLoadFinished onLoadFinished = delegate(object obj)
                {
                    if (obj != null)
                    {
                        byte[] fileData = SimpleLoader.GetBytes(obj);
                        if (fileData != null)
                        {
                            var str = Encoding.ASCII.GetString(fileData);
                            var urlListInPersistent = JsonReader.Deserialize<UrlList>(str);

							// If the persistent copy exists but cannot be read, both flags stay
							// false, so nothing is wiped or extracted and the log below reports an
							// unchanged version.
							isNeedToExtract = isNeedToClearPersistentDataPath = urlListInPersistent.gameReleaseVersion != DriverConfig.urlList.gameReleaseVersion;
                        }
                        else
                        {
                            BaseLogger.Error("持久化目录下的UrlList文件数据获取错误 ({0})", obj.GetType());
                        }
                    }
                };

                yield return StartCoroutine(SimpleLoader.Load(urlListFilePath, onLoadFinished, null, true));
            }
            else
            { 
                isNeedToExtract = true;
            }
        }
        else
        {
            isNeedToClearPersistentDataPath = true;
            isNeedToExtract = false;
        }

        //清空
        if (isNeedToClearPersistentDataPath)
        {
            BaseLogger.Info("游戏发布版本更新，清空持久化目录中的资源");
            if (!FileUtils.ClearDir(FileUtils.resRoot))
            {
                BaseLogger.Error("清空持久化目录中的资源失败");
            }
            else
            {
                BaseLogger.Info("清空持久化目录中的资源完毕");
            }
			// The Unity asset cache is cleared together with the files so cached bundles from the
			// old release are not reused.
			bool success = Caching.CleanCache();
			BaseLogger.Warning("Caching Clean State: {0}", success);
        }
        else
        {
            if (isNeedToExtract)
            {
                BaseLogger.Info("持久化目录中无UrlList文件，不进行游戏发布版本对比，不清空持久化目录中的资源");
            }
            else
            {
                BaseLogger.Info("游戏发布版本不变，不清空持久化目录中的资源");
            }
        }

        //提取
        if (isNeedToExtract)
        {
            // Written after any wipe, so the new copy is not deleted by ClearDir.
            FileUtils.CreateBinFile(persistentUrlListPath, DriverConfig.urlListContent);
            BaseLogger.Info("将包中的UrlList提取到持久化路径");
        }
        // The packaged bytes are not needed after this step and are dropped from the static
        // config.
        DriverConfig.urlListContent = null;

        yield return true;
    }

    /// <summary>
    /// 从StreamingAssets文件夹或Assets目录中把DriverVersion文件拷贝到当前可读可写的路径下
    /// </summary>
    /// <returns>The driver ver file.</returns>
    IEnumerator HandleExtractDriverVerFile()
    {
        string localDriverVerFilePath = FileUtils.resRoot + "/" + DriverTPHelper.GetTPPath(DriverCommPaths.LocalDriverVerFilePath);
        // An existing local copy is kept as is; extraction only happens on a first run or after
        // the persistent data was wiped.
        if (FileUtils.IsFileExists(localDriverVerFilePath)) yield break;

        // Reads the packaged file stored under the server version file path and writes it to the
        // local version file path.
        string driverVerFilePath = DriverTPHelper.GetTPPath(DriverCommPaths.ServerDriverVerFilePath);

        SimpleLoader.OnLoadFinished onLoadFinished = delegate(object obj)
        {
            if (obj != null)
            {
                byte[] fileData = SimpleLoader.GetBytes(obj);
                if (fileData != null)
                {
                    FileUtils.CreateBinFile(localDriverVerFilePath, fileData);
                }
                else
                {
                    BaseLogger.Error("Driver文件数据获取错误 ({0})", obj.GetType());
                }
            }
        };

        BaseLogger.Info("提取StreamingAssets目录中的DriverVersion.txt到持久化路径");
        yield return StartCoroutine(SimpleLoader.Load(driverVerFilePath, onLoadFinished, null, false));
    }

    /// <summary>
    /// Downloads the server version file over the local server-path copy and waits until a download
    /// and the disk write have both succeeded.
    /// </summary>
    IEnumerator DownloadDriverVersionFile()
    {
        BaseLogger.Info("下载DriverVersion文件");
        string filePath = DriverTPHelper.GetTPPath(DriverCommPaths.ServerDriverVerFilePath);
        string localFilePath = string.Format("{0}/{1}", FileUtils.resRoot, filePath);
        string url = string.Format("{0}/{1}", DriverConfig.urlList.updateUrl, filePath);

        bool isUpdated = false;
        
		BaseLogger.Warning("DriverVersion下载地址 "+url);
        BaseNativeProxy.showConfirmCallback onUpdateDriverVersionFile = null;
        onUpdateDriverVersionFile = delegate()
        {
            StartCoroutine(SimpleDownloader.DownloadURFile(url, null, delegate(bool downOK, WWW www)
            {
                if (downOK)
                {
                    // Writing can fail on its own, so a successful download still shows a dialog
                    // (code 526) and can be retried.
                    if (FileUtils.CreateBinFile(localFilePath, www.bytes))
                    {
                        isUpdated = true;
                        BaseLogger.Info("下载DriverVersion并写入到本地成功");
                    }
                    else
                    {
						ApmSystem.Send(LogRespondData.RES_WRITE_FAILED, string.Format("url={0} localFilePath={1}", www.url, localFilePath));
                        BaseLogger.Error("下载DriverVersion成功、但写入本地失败，写入地址：{0}", localFilePath);
                        BaseNativeProxy.Instance.showConfirm(DriverTPHelper.I18NGetContent("Prompt"), string.Format("{0}(526)", DriverTPHelper.I18NGetContent("WriteFileFailedInfo")), DriverTPHelper.I18NGetContent("Retry"), DriverTPHelper.I18NGetContent("Exit"), onUpdateDriverVersionFile, BaseNativeProxy.Instance.exit);
                    }
                }
                else
                {
					ApmSystem.Send(LogRespondData.RES_DOWNLOAD_FAILED, string.Format("url={0} error={1}", www.url, www.error));
                    BaseLogger.Error("下载DriverVersion失败，真实请求url：{0}，错误信息：{1}", www.url, www.error);
                    BaseNativeProxy.Instance.showConfirm(DriverTPHelper.I18NGetContent("Prompt"), string.Format("{0}(527)", DriverTPHelper.I18NGetContent("BasicConfigDownloadFailedInfo")), DriverTPHelper.I18NGetContent("Retry"), DriverTPHelper.I18NGetContent("Exit"), onUpdateDriverVersionFile, BaseNativeProxy.Instance.exit);
                }
            }, null));
        };
        onUpdateDriverVersionFile();

        while (!isUpdated)
        {
            yield return null;
        }

        yield return true;
    }

    /// <summary>
    /// Downloads each file DriverVersionMgr reports as outdated, one at a time, advancing the bar
    /// from baseProg to baseProg+updateProg in proportion to bytes.
    /// </summary>
    IEnumerator UpdateDriverReses(float baseProg, float updateProg)
    {
        BaseLogger.Info("更新driver下的所有资源");
        string loadingBGFilePath = DriverTPHelper.GetTPPath(DriverCommPaths.DriverLoadingBGFilePath);

        bool isNeedToChangeBG = false;
        // Checked before any download, because once the background file is updated it no longer
        // counts as needing an update.
        if (DriverVersionMgr.Instance.IsNeedToUpdate(loadingBGFilePath))
        {
            isNeedToChangeBG = true;
        }

        List<DriverVersionEntry> updateList = null;
        int updateByteSizeTotal = 0;
        DriverVersionMgr.Instance.CollectNeedToUpdateFiles(out updateList, out updateByteSizeTotal);

        float updatedByteSize = 0;
        // Files are processed in sequence: the while loop at the end of each iteration waits for
        // that file before the next download starts.
        for (int i = 0; i < updateList.Count; i++)
        {
            // Declared inside the loop, so each delegate captures this iteration's entry, size and
            // flag rather than the last ones.
            DriverVersionEntry verEntry = updateList[i];
            int fileByteSize = verEntry.byteSize;

            bool isTheFileUpdated = false;

            BaseNativeProxy.showConfirmCallback onUpdateOneRes = null;
            // Self-referencing delegate so the failure dialog's Retry can restart the same file
            // download.
            onUpdateOneRes = delegate()
            {
                StartCoroutine(DriverUpdater.UpdateFile(verEntry.filePath, delegate(byte[] content)
                {
                    isTheFileUpdated = true;
                    float realSize = content.Length;
                    if (fileByteSize != realSize)
                    {
						// A size mismatch is only logged; progress still advances by the size
						// listed in the version entry.
						BaseLogger.Warning("DownloadFile Size Not Consistent ({0}({1}/{2})", verEntry.filePath, realSize, fileByteSize);
                    }
                   
                    // Example: total 1000 bytes, first file 250 bytes, baseProg 40 and updateProg
                    // 32 give 40 + 32*0.25 = 48 once it finishes.
                    updatedByteSize += fileByteSize;
                    float prog = baseProg + updateProg * (updatedByteSize / updateByteSizeTotal);
                    DriverLoadView.Instance.SetProgress(prog);
                }, delegate()
                {
                    BaseNativeProxy.Instance.showConfirm(DriverTPHelper.I18NGetContent("Prompt"), string.Format("{0}(528)", DriverTPHelper.I18NGetContent("UpdateFailedInfo1")), DriverTPHelper.I18NGetContent("Retry"), DriverTPHelper.I18NGetContent("Exit"), onUpdateOneRes, BaseNativeProxy.Instance.exit);
                }, delegate(float progress)
                {
                    // Partial progress adds the completed fraction of the current file to the
                    // bytes already finished, so the bar moves smoothly within each file.
                    float updatingSize = updatedByteSize + fileByteSize * progress;
                    float prog = baseProg + updateProg * (updatingSize / updateByteSizeTotal);
                    DriverLoadView.Instance.SetProgress(prog);
                }));
            };
            onUpdateOneRes();

            while (!isTheFileUpdated)
            {
                yield return null;
            }
        }

        if (isNeedToChangeBG)
        {
            // Swaps the loading background only after all downloads, since the new image file is
            // written during the loop.
            CommonBG.Instance.Reload(loadingBGFilePath);
        }
    }

    /// <summary>
    /// The game version file, the DLL and the ZeroJar file are checked against the server version
    /// one after another.
    /// </summary>
    IEnumerator VerifyCritFiles()
    {
        BaseLogger.Info("检查关键资源的版本是否为服务器版本");
        yield return StartCoroutine(VerifyFileVersion(DriverTPHelper.GetTPPath(DriverCommPaths.GameVersionFilePath)));
        yield return StartCoroutine(VerifyFileVersion(DriverCommPaths.DllFilePath));
        yield return StartCoroutine(VerifyFileVersion(DriverCommPaths.ZeroJarFilePath));
    }

    /// <summary>
    /// Hashes the local bytes through GenVersion and compares them with the server version; on a
    /// mismatch, or if the file cannot be read, it forces a download and waits for it.
    /// </summary>
    IEnumerator VerifyFileVersion(string filePath)
    {
        // Stays false when loading fails or returns something other than a byte array, which also
        // triggers the forced update below.
        bool isFileVersionValid = false;
        yield return StartCoroutine(SimpleLoader.LoadBytes(filePath, delegate(object obj)
        {
            if (obj != null)
            {
                byte[] fileData = obj as byte[];
                if (fileData != null)
                {
                    var version = DriverVersionEntry.GenVersion(fileData);
                    isFileVersionValid = DriverVersionMgr.Instance.IsTheSameVersionWithServer(filePath, version);
                    if (isFileVersionValid)
                    {
                        BaseLogger.Info("检查了一次版本，确认了本地文件跟服务器上的版本是一致的，filePath：{0}", filePath);
                    }
                    else
                    {
                        BaseLogger.Warning("检查了一次版本，本地文件跟服务器上的版本不一致（本地版本：{0}，服务器版本：{1}），filePath：{2}", version, DriverVersionMgr.Instance.GetServerVersion(filePath), filePath);
                    }
                }
                else
                {
                    BaseLogger.Error("{0} 数据文件数据获取错误 ({1})", filePath, obj.GetType());
                }
            }
        }, null, true));

        if (!isFileVersionValid)
        {
            BaseLogger.Warning("本地文件跟服务器上的版本不一致，强制下载更新，url：{0}", filePath);
            bool isUpdated = false;

            BaseNativeProxy.showConfirmCallback onUpdateFile = null;
            onUpdateFile = delegate()
            {
                StartCoroutine(DriverUpdater.UpdateFile(filePath, delegate(byte[] content)
                {
                    // Success is only flagged here; unlike UpdateDriverReses no progress is
                    // reported for this download.
                    isUpdated = true;
                }, delegate()
                {
                    ApmSystem.Send(LogRespondData.RES_VERSION_ERROR, string.Format("filePath={0}", filePath));
                    BaseNativeProxy.Instance.showConfirm(DriverTPHelper.I18NGetContent("Prompt"), string.Format("{0}(529)", DriverTPHelper.I18NGetContent("UpdateFailedInfo1")), DriverTPHelper.I18NGetContent("Retry"), DriverTPHelper.I18NGetContent("Exit"), onUpdateFile, BaseNativeProxy.Instance.exit);
                }, null));
            };
            onUpdateFile();

            while (!isUpdated)
            {
                yield return null;
            }
        }

        yield return true;
    }

    /// <summary>
    /// Reads the DLL bytes and loads them as an assembly, retrying through a dialog on failure
    /// until it succeeds.
    /// </summary>
    IEnumerator LoadDll()
    {
        BaseLogger.Info("加载dll");
        var dllFilePath = DriverCommPaths.DllFilePath;
        bool isDllLoaded = false;

        BaseNativeProxy.showConfirmCallback onLoadDll = null;
        onLoadDll = delegate()
        {
            StartCoroutine(SimpleLoader.Load(dllFilePath, delegate(object obj)
            {
                bool loadSuccess = false;
                if (obj != null)
                {
                    byte[] fileData = SimpleLoader.GetBytes(obj);
                    if (fileData != null)
                    {
                        // A file that starts with the two bytes 'X','X' is treated as encrypted:
                        // the header is removed and the rest is decrypted with DESCrypto before
                        // loading.
                        if(fileData[0] == 'X' && fileData[1] == 'X')
                        {
                            //解密文件
                            List<byte> fileDataLst = new List<byte>(fileData);
                            fileDataLst.RemoveRange(0,2);//移除XX文件头
                            byte[] realData = DESCrypto.Decrypt(fileDataLst.ToArray(),DESCrypto.GetResNumber());
                            _assemblyCSharp = Assembly.Load(realData);
                            fileDataLst.Clear();
                        }
                        else
                        {
                            _assemblyCSharp = Assembly.Load(fileData);
                        }
                        loadSuccess = true;
                        isDllLoaded = true;
                    }
                    else
                    {
                        ApmSystem.Send(LogRespondData.DLL_LOAD_FAILED, string.Format("DLL文件数据获取错误 dllFilePath={0} type={1}", dllFilePath, obj.GetType()));
                        BaseLogger.Error("DLL文件数据获取错误 ({0})", obj.GetType());
                    }
                }

                // Reached both when the loader returned null and when the bytes could not be read,
                // so either case shows the code 530 dialog.
                if (!loadSuccess)
                {
                    ApmSystem.Send(LogRespondData.DLL_LOAD_FAILED, string.Format("DLL文件加载失败 dllFilePath={0}", dllFilePath));
                    BaseLogger.Error("DLL文件加载失败，filePath：{0}", dllFilePath);
                    BaseNativeProxy.Instance.showConfirm(DriverTPHelper.I18NGetContent("Prompt"), string.Format("{0}(530)", DriverTPHelper.I18NGetContent("DLLLoadedFailedInfo")), DriverTPHelper.I18NGetContent("Retry"), DriverTPHelper.I18NGetContent("Exit"), onLoadDll, BaseNativeProxy.Instance.exit);
                }
            }, null, true));
        };
        onLoadDll();

        while (!isDllLoaded)
        {
            yield return null;
        }

        yield return true;
    }

    /// <summary>
    /// Loads the start scene, spawns the objects listed in the GameStartData prefab, attaches the
    /// entry component from the loaded assembly to the main camera, then tears down the driver.
    /// </summary>
    IEnumerator GameStart()
    {
        BaseLogger.Info("开始启动游戏");
        AsyncOperation ao = SceneManager.LoadSceneAsync("UGameStart");
        // The scene has to finish loading before objects are spawned into it and before
        // Camera.main is looked up.
        yield return ao;

        var gameStartDataFilePath = DriverCommPaths.GameStartDataFilePath;
        yield return StartCoroutine(SimpleLoader.Load(gameStartDataFilePath, delegate(object obj)
        {
            if (obj != null)
            {
                var go = obj as GameObject;
                if (go != null)
                {
                    AssetList assetList = go.GetComponent<AssetList>();
                    if (assetList != null)
                    {
                        foreach (var oneObj in assetList.list)
                        {
                            if (oneObj != null)
                            {
                                // An object with the same name already in the scene is destroyed
                                // first, so each listed asset exists only once.
                                GameObject checkGO = GameObject.Find(oneObj.name);
                                if (checkGO != null)
                                {
                                    DestroyImmediate(checkGO);
                                }
                                UnityEngine.Object go1 = Instantiate(oneObj);
                                // Renaming drops Unity's "(Clone)" suffix, so later
                                // GameObject.Find calls by the asset name still match.
                                go1.name = oneObj.name;
                            }
                        }
                    }
                    else
                    {
                        BaseLogger.Error("GameStartData Load Error, AssetList missing");
                    }
                }
                else
                {
                    BaseLogger.Error("GameStartData Load Type Error, ({0})", obj.GetType());
                }
            }
        }, null, true));

		// Needs the camera from the loaded scene and the assembly from HandleDrive_Step2; the
		// assembly reference is released right after.
		Camera.main.gameObject.AddComponent(_assemblyCSharp.GetType(STARTGAME_NAME));
		_assemblyCSharp = null;

        // Waiting for the end of the frame gives the new component one frame to run before the
        // loading view is destroyed.
        yield return new WaitForEndOfFrame();
        DriverLoadView.Instance.Destroy();
        // Removed before uDriverRoot is destroyed, because UpdateCanvasScale uses that root's
        // CanvasScaler.
        ScreenResizeHelper.RemoveCallback(UpdateCanvasScale);
        Destroy(uDriverRoot);
        Destroy(gameObject);

        // Localized strings are cleared last, after the dialogs and views that use them are gone.
        DriverTPHelper.ClearI18NContent();
    }
}
