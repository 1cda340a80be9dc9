/*
 * Runs a hot update in two stages: a version check, then a queue of per-file downloads.
 * CheckUpdate fetches a remote version string and compares it with "clientVersion" in PlayerPrefs.
 * On a mismatch, GetNeedUpdateFileNum reads a file list, checks each local file by MD5, queues
 * missing or changed files in urlList and sums their sizes. CheckFinished then either starts the
 * game through HotUpdateUI or hands it an update prompt. Downloads run one at a time: UpdateFiles
 * passes the head of urlList to ThreadManager, and OnThreadCompleted removes that entry. Update
 * sees the shorter list and starts the next download, and an empty list saves the server version
 * and starts the game.
 */
using LuaInterface;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace LuaFramework
{
    /// <summary>
    /// 热更新类
    /// </summary>
    public class HotUpdate : Base
    {
        /// <summary>
        /// Keyed by file URL with the local path as the value; it stops one URL from being queued
        /// twice.
        /// </summary>
        Dictionary<string, string> downloadMap = null;
        /// <summary>
        /// The listed size of each queued file, keyed by local path.
        /// </summary>
        Dictionary<string, long> downloadMapSize = null;
        Dictionary<string, long> downloadedMapSize = null;
        List<string> downloadFiles = new List<string>();
        /// <summary>
        /// Download queue of "url,localPath" strings. The first entry is the file being downloaded,
        /// and Count drives both the progress display and Update's start of the next download.
        /// </summary>
        List<string> urlList = new List<string>();
        Dictionary<string, string> fileInfos = null;

        /// <summary>
        /// Written to PlayerPrefs only after every queued file has downloaded, so an interrupted
        /// update repeats the check on the next run.
        /// </summary>
        string serverResVersion = string.Empty;

        HotUpdateUI hotUpdateUI;

        /// <summary>
        /// 是否正在更新
        /// </summary>
        bool m_bUpdating = false;

        /// <summary>
        /// 需要更新的文件数为零时开始
        /// </summary>
        int m_iNeedUpdateCount = 0;

        /// <summary>
        /// 下载总数
        /// </summary>
        int m_nTotalUpdateCount = 0;

        /// <summary>
        /// 二次更新标志
        /// </summary>
        bool m_bSecondUpdate = false;

        /// <summary>
        /// 当前下载文件大小
        /// </summary>
        double currentDownloadFileSize;

        /// <summary>
        /// 需要更新的总大小
        /// </summary>
        double totalSize;

        bool bIsIos;

        /// <summary>
        /// Seeds "clientVersion" with "0" on the first run, so the first check compares the server
        /// version against "0".
        /// </summary>
        void Awake()
        {
            downloadMap = new Dictionary<string, string>();
            downloadMapSize = new Dictionary<string, long>();
            downloadedMapSize = new Dictionary<string, long>();

            fileInfos = new Dictionary<string, string>();

            hotUpdateUI = GameObject.FindObjectOfType<HotUpdateUI>();

            if (!PlayerPrefs.HasKey("clientVersion"))
            {
                PlayerPrefs.SetString("clientVersion", "0");
            }
        }

        void OnDestroy()
        {
            downloadMap = null;
            downloadMapSize = null;
            downloadedMapSize = null;
            downloadFiles = null;
            fileInfos = null;
        }

        /// <summary>
        /// Runs each frame. While offline nothing new starts, and a running update is failed only
        /// once. m_bSecondUpdate blocks a repeat report and also blocks new downloads until
        /// UpdateFiles clears it on retry.
        /// </summary>
        protected void Update()
        {
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                Debug.Log("现在没网了，更新个jb");
                //只在下载中断网时报一次，重试后再断网再报
                if (m_bUpdating && !m_bSecondUpdate)
                {
                    m_bSecondUpdate = true;
                    DownloadIllegal();
                }
                return;
            }

            //正在更新
            if (m_bUpdating)
            {
                if (m_bSecondUpdate)
                    return;

                // A changed count means OnThreadCompleted removed a finished file. Example: 5
                // files are queued and the count drops from 5 to 4, so progress shows 1 of 5 and
                // the next file starts.
                if (m_iNeedUpdateCount != urlList.Count)
                {
                    m_iNeedUpdateCount = urlList.Count;
                    //更新进度提示
                    AppConst.constHotUpdateUi.DownloadResources(m_nTotalUpdateCount - urlList.Count, m_nTotalUpdateCount);
                    StartCoroutine(UpdateFiles());
                }
            }  
        }

        private string m_strLuaFilePath;
        private string m_strLuaFileName;
        private string m_strCheckFinishFun;
        private string m_strProcessFun;
        private string m_strDownloadFaild;

        public void SetLuaCrlFile(string strLuaFilePath)
        {
            m_strLuaFilePath = strLuaFilePath;

            // Keeps the text after the last '/', so "a/b/c.lua" gives "c.lua". A path with no '/'
            // is kept whole.
            string[] LuaFilePathArray = m_strLuaFilePath.Split('/');

            m_strLuaFileName = LuaFilePathArray[LuaFilePathArray.Length - 1];
        }

        public void SetCheckFinishMethod(string strCheckFinishFun)
        {
            m_strCheckFinishFun = strCheckFinishFun;
        }

        public void SetProcessMethod(string strProcessFun)
        {
            m_strProcessFun = strProcessFun;
        }

        public void SetDownloadFaild(string strDownloadFaild)
        {
            m_strDownloadFaild = strDownloadFaild;
        }

        /// <summary>
        /// 检查是否需要更新,遍历配置文件中每一个资源的MD5校验值和下载服务器上的进行比对
        /// </summary>
        public void CheckUpdate()
        {
            if (Util.GetPlatform() == 2)
            {
                StartCoroutine(IosHttpRequestUpdate());
            }
            else
            {
                StartCoroutine(CheckVersion());
            }
        }

        IEnumerator CheckApkVersion()
        {
            yield return new WaitForEndOfFrame();
        } 

        IEnumerator CheckVersion()
        {
            WWW www = new WWW("http://updates.example/luaframework/testAndroidVersion.txt");
            yield return www;
            yield return new WaitForSeconds(0.2f);
            // The text is decoded with the platform's default encoding and compared as an exact
            // string. Any difference, including whitespace, counts as a new version.
            serverResVersion = System.Text.Encoding.Default.GetString(www.bytes);

            string clientVersion = PlayerPrefs.GetString("clientVersion", "0");
            if (serverResVersion != clientVersion)
            {
                Debug.Log("开始检查更新");
                StartCoroutine(GetNeedUpdateFileNum());
            }
            else
            {
                Debug.Log("不更新");
                totalSize = 0;
                CheckFinished();
            }
        }

        /// <summary>
        /// 发送Https请求
        /// </summary>
        /// <returns></returns>
        IEnumerator IosHttpRequestUpdate()
        {
            //使用yield绑定请求协程并且需要进行返回到变量,注意此处url链接
            using (UnityWebRequest request = UnityWebRequest.Get("http://updates.example/luaframework/iosVersion.txt"))
            {
                // The timeout is in seconds. On a request error the check is treated as "no
                // update", and the game starts instead of reporting a failure.
                request.timeout = 2;

                yield return request.Send();
                if (request.isError)
                {
                    Debug.Log("不更新");
                    totalSize = 0;
                    CheckFinished();
                    yield break;
                }
                else
                {
                    serverResVersion = request.downloadHandler.text;
                    Debug.Log("serverResVersion" + serverResVersion);

                    string clientVersion = PlayerPrefs.GetString("clientVersion", "0");

                    if (serverResVersion != clientVersion)
                    {
                        Debug.Log("开始检查更新");
                        StartCoroutine(GetNeedUpdateFileNum());
                    }
                    else
                    {
                        Debug.Log("不更新");
                        totalSize = 0;
                        CheckFinished();
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the queue data from the server's file list, where each line is
        /// "relativePath|md5|size". The maps and size totals are reset first, so a repeated check
        /// starts its totals from zero.
        /// </summary>
        IEnumerator GetNeedUpdateFileNum()
        {
            Debug.Log("这里是安卓设备");
            string url = "http://updates.example/luaframework/testAndroid/";


            downloadMap = new Dictionary<string, string>();
            downloadMapSize = new Dictionary<string, long>();
            downloadedMapSize = new Dictionary<string, long>();

            fileInfos = new Dictionary<string, string>();

            currentDownloadFileSize = 0;
            totalSize = 0;
            if (!hotUpdateUI.bVerify)
            {
                hotUpdateUI.SetStatusTxt("正在为您校验本地文件...");
            }

            string dataPath = Util.DataPath;
            string message = string.Empty;
            //添加随机数，不使用缓存
            string random = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            string listUrl = url + "files.txt?v=" + random;//获取文件的名字和大小列表

            //文件协助器
            Debug.LogWarning("LoadUpdate---->>>" + listUrl);

            //和国际惯例一样获取更新内容文件存到www中
            WWW www = new WWW(listUrl);

            yield return www;

            // On failure, totalSize is set to -1 and the UI is told. m_bUpdating is still false,
            // so ReUpdate reruns the whole check.
            if (www.error != null)
            {
                totalSize = -1;
                hotUpdateUI.SetStatusTxt("下载失败");
                Debug.LogWarning("下载失败");
                hotUpdateUI.UpdateFailed();
                yield break;
            }

            //如果本地没有创建
            if (!Directory.Exists(dataPath))
            {
                Directory.CreateDirectory(dataPath);
            }

            //从www中获取更新内容存为字符串
            string filesText = www.text;

            //保存配置文件files.txt
            File.WriteAllBytes(dataPath + "files.txt", www.bytes);

            Debug.Log("下载配置文件成功，开始校验文件");

            //以回车分割
            string[] files = filesText.Split('\n');


            //检查文件是否需要更新
            for (int i = 0; i < files.Length; i++)
            {
                // Blank lines, such as one after a final newline, are skipped. Trim strips stray
                // whitespace, including a carriage return, from the local path and the MD5.
                if (string.IsNullOrEmpty(files[i]))
                {
                    continue;
                }

                //以竖线分割
                string[] keyValue = files[i].Split('|');

                //前一个为文件相对路径
                string f = keyValue[0];

                //文件在本机沙盒的路劲
                string localfile = (dataPath + f).Trim();

                string path = Path.GetDirectoryName(localfile);

                //如果本地没有创建文件夹
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                //网址 + 文件路径 + 版本名
                string fileUrl = url + f + "?v=" + random;

                // A missing file is queued without hashing, while an existing one is hashed and
                // compared. A mismatched file is deleted at once, so if this update stops early
                // the next check still sees it as missing.
                bool canUpdate = !File.Exists(localfile);

                if (!canUpdate)
                {
                    //取得第二个变量存为md5
                    string remoteMd5 = keyValue[1].Trim();

                    //本地文件存在，比对md5，根据md5是否匹配 来判断 canUpdate

                    string localMd5 = Util.md5file(localfile);
                    canUpdate = !remoteMd5.Equals(localMd5);
                    if (canUpdate)
                    {
                        File.Delete(localfile);
                    }
                }


                if (canUpdate)
                {
                    // Example: two changed files listed at 1200 and 800 bytes give a totalSize of
                    // 2000. CheckFinished shows this total through Util.CountSize.
                    totalSize += double.Parse(keyValue[2].Trim());  //总大小增加，根据本地文件对比得到

                    if (!downloadMap.ContainsKey(fileUrl))
                    {
                        downloadMap.Add(fileUrl, localfile);
                        urlList.Add(fileUrl + "," + localfile);
                    }

                    if (!downloadMapSize.ContainsKey(localfile))
                    {
                        downloadMapSize.Add(localfile, long.Parse(keyValue[2]));
                    }
                }
                Debug.Log("校验文件" + i + files.Length);
                // Waits one frame per listed file, which spreads the MD5 work across frames.
                yield return new WaitForEndOfFrame();


            }
            CheckFinished();
        }

        //检查完成
        private void CheckFinished()
        {
            // totalSize is 0 or less when no file changed, when the versions matched, or after a
            // request error in IosHttpRequestUpdate; in those cases the game starts directly.
            // Otherwise the queue length is fixed as the progress total, and the UI receives this
            // instance with an update prompt.
            if (totalSize <= 0)
            {
                //检查更新完成
                Debug.LogError("检查更新完成");
                if (!hotUpdateUI.bVerify)
                {
                    hotUpdateUI.SetStatusTxt("检查更新完成,正在解压文件...");
                }
                //直接进入游戏
                hotUpdateUI.GameStartUp();
            }
            else
            {
                m_nTotalUpdateCount = urlList.Count;
                Debug.LogWarning("检查更新完成，需要更新的文件大小为" + totalSize + "Bytes");
                hotUpdateUI.SetStatusTxt("检查更新完成，需要更新的文件大小为" + Util.CountSize((long)totalSize) + "M");
                hotUpdateUI.ShowUpdateTip(this, "检查更新完成，需要更新的文件大小为" + Util.CountSize((long)totalSize) + "M");
            }
        }

        public void StartUpdate()
        {
            StartCoroutine(UpdateFiles());
        }

        /// <summary>
        /// Runs after a failure. If downloading had begun, it retries the current head of urlList,
        /// which was never removed.
        /// </summary>
        public void ReUpdate()
        {
            if (m_bUpdating)
            {
                StartCoroutine(UpdateFiles());
            }
            else
            {
                CheckUpdate();  //检查阶段就失败了，重新检查
            }
        }

        /// <summary>
        /// Handles only the head of urlList. Clearing m_bSecondUpdate re-enables Update. Setting
        /// m_iNeedUpdateCount to the current count keeps Update from starting a second coroutine
        /// until an entry is removed. The file is first fetched with WWW: on an error the update
        /// fails, otherwise the same URL and path go to ThreadManager.
        /// </summary>
        IEnumerator UpdateFiles()
        {
            m_bSecondUpdate = false;
            m_iNeedUpdateCount = urlList.Count;
            m_bUpdating = true;

            if (urlList.Count == 0)
            {
                Debug.LogWarning("下载完成");
                m_bUpdating = false;
                // An empty queue means every file arrived, so only now is the server version
                // stored as the client's.
                PlayerPrefs.SetString("clientVersion", serverResVersion);
                hotUpdateUI.GameStartUp();
                yield break;
            }

            string[] twoUrl = urlList[0].Split(',');
            string fileUrl = twoUrl[0];
            string localUrl = twoUrl[1];

            WWW www = new WWW(fileUrl);

            yield return www;

            if (www.error != null)
            {
                DownloadIllegal();
                Debug.LogWarning("www.error is" + www.error + "url is:" + fileUrl);
                yield break;
            }

            //开始下载文件
            BeginDownload(fileUrl, localUrl);
        }

        bool IsDownOK(string file)
        {
            return downloadFiles.Contains(file);
        }

        /// <summary>
        /// Shared failure path for loss of network, a WWW error and a failed thread download. It
        /// cancels the thread download and shows the failure in the UI.
        /// </summary>
        private void DownloadIllegal()
        {
            Debug.LogWarning("下载异常");
            ThreadManager.CancleCurrentDownload();
            hotUpdateUI.UpdateFailed();
        }

        /// <summary>
        /// The thread handler receives the key "UpdateDownload" and the parameters in [url, file]
        /// order. Completion comes back to OnThreadCompleted.
        /// </summary>
        private void BeginDownload(string url, string file)
        {     //线程下载
            object[] param = new object[] { url, file };

            ThreadEvent ev = new ThreadEvent();
            ev.Key = "UpdateDownload";
            ev.evParams.AddRange(param);
            ThreadManager.AddEvent(ev, OnThreadCompleted);
        }
        

        ThreadManager ThreadManager
        {
            // Looked up from AppFacade on every access.
            get { return AppFacade.Instance.GetManager<ThreadManager>("ThreadManager"); }
        }

        /// <summary>
        /// 线程完成
        /// </summary>
        /// <param name="data"></param>
        private void OnThreadCompleted(NotiData data)
        {
            // Extraction completions are only logged. For a download, a null evParam fails the
            // update. A completion while HotUpdateUI's bDownloadingApk is set only clears that
            // flag and leaves urlList unchanged.
            switch (data.evName)
            {
                case "UpdateExtract":    //解压完成
                    {
                        Debug.Log("解压一个完成");

                        break;
                    }
                case "UpdateDownload":     //下载完成
                    {
                        if (data.evParam == null)
                        {
                            DownloadIllegal();    //这里不一定是资源包文件出错，反正有异常状态就要求重下
                        }
                        else
                        {
                            if (AppConst.constHotUpdateUi.bDownloadingApk)
                            {
                                AppConst.constHotUpdateUi.bDownloadingApk = false;
                            }
                            else
                            {
                                // Removes the head of the queue and relies on downloads running
                                // one at a time, so the head is the finished file. Update notices
                                // the shorter list on the next frame and starts the next download.
                                urlList.Remove(urlList[0]);

                                Debug.LogError("下载一个完成" + urlList.Count);
                            }
                        }
                        break;
                    }
            }
        }
    }
}
