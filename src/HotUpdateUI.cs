/*
 * Runs the hot-update loading screen: on the third frame it adds a HotUpdate component to this
 * object, starts the app facade and asks that component to check for updates. Other code then
 * drives the screen through the public methods: status text, a fill bar with a tortoise sprite
 * moving along it, a confirm or retry tip panel, and finally the start button. Start registers
 * this instance in AppConst.constHotUpdateUi and caches the tortoise start position before the
 * coroutine begins. While bVerify is true, progress calls change nothing and the status line
 * cycles random tips instead.
 */
using System.Collections;
using System.Collections.Generic;
using LuaFramework;
using UnityEngine;
using UnityEngine.UI;

public class HotUpdateUI : MonoBehaviour
{
    public Text statusTxt;
    public Text updateTips;
    public GameObject btnGameStart;
    public GameObject updateTipPanel;
    public Image updatePro;
    public Image updateBg;
    public Text updateProTxt;
    public GameObject imgTortoise;
    public GameObject imgLoading;
    public AudioSource audioBgm;

    private HotUpdate m_HotUpdate;

    //乌龟跑的起始位置。
    private float tortoisePosXZero;

    /// <summary>
    /// Counts Update calls; only the exact value 3 triggers the coroutine, so it starts once.
    /// </summary>
    private int currentFrame;

#region 更新定义的函数

    public bool bDownloadingApk;

#endregion

    private string updateProTxtFirst;
    
    public bool bVerify = false;
    
    /// <summary>
    /// Counts FixedUpdate steps while bVerify is set.
    /// </summary>
    private int randomTime = 0;

    void Awake()
    {
        Debug.Log("enter awake");
    }

    void FixedUpdate()
    {
        if (bVerify)
        {
            showRandomTip();
        }
    }
    
    private void showRandomTip()
    {
        randomTime++;
        // A new tip is shown on every second step: counts 2, 4, 6 and so on.
        if (randomTime % 2 == 0)
        {
            statusTxt.text = RandomTips.getTip();
        }
    }

    void Start()
    {
        Debug.Log("enter start");
        AppConst.constHotUpdateUi = this;
        updateTipPanel.SetActive(false);
        updateBg.gameObject.SetActive(false);
        btnGameStart.SetActive(false);

        updateProTxtFirst = updateProTxt.text;
        tortoisePosXZero = imgTortoise.transform.localPosition.x;

        // Uses full volume when no MusicVolume preference has been saved.
        audioBgm.volume = PlayerPrefs.GetFloat("MusicVolume", 1);
    }

    void Update()
    {
        currentFrame++;
        if (currentFrame == 3)
        {
            StartCoroutine(DoHotUpdate());
        }
    }

    IEnumerator DoHotUpdate()
    {
        gameObject.AddComponent<HotUpdate>();
        HotUpdate hotUpdate = gameObject.GetComponent<HotUpdate>();
        // The coroutine waits half a second before starting the facade, then waits until the end
        // of that frame before calling CheckUpdate.
        yield return new WaitForSeconds(0.5f);
        AppFacade.Instance.StartUp();
        yield return new WaitForEndOfFrame();

        hotUpdate.CheckUpdate();
    }

    public void StopMusic()
    {
        audioBgm.Stop();
    }

    public void GameStartUp()
    {
        Button btn = btnGameStart.GetComponent<Button>();
        // Disabling the button stops further clicks from reaching AddManager again.
        btn.interactable = false;

        AppFacade.Instance.AddManager<GameManager>("GameManager");
    }

    /// <summary>
    /// 开始游戏
    /// </summary>
    /// <returns></returns>
    IEnumerator CortouniStartGame()
    {
        Button btn = btnGameStart.GetComponent<Button>();
        btn.interactable = false;
        AppFacade.Instance.AddManager<GameManager>("GameManager");
        yield return new WaitForEndOfFrame();
    }

    public void ForUnityCallBack()
    {
        Button btn = btnGameStart.GetComponent<Button>();
        btn.interactable = false;
    }

    #region else

    public void SetStatusTxt(string value)
    {
        statusTxt.text = value;
    }

    public void SetStatusTxtEnabled(bool enabled)
    {
        statusTxt.enabled = enabled;
    }

    public void SetUpdateProTxt(string pro)
    {
        updateProTxt.text = "正在下载文件" + pro;
    }

    public void ShowUpdateTip(HotUpdate hotUpdate, string tip)
    {
        // Kept for SureUpdate, which therefore needs this method to have run first.
        m_HotUpdate = hotUpdate;
        updateTips.text = tip;
        updateTipPanel.SetActive(true);
        // The panel needs children named btnOk and btnRetry; the first-update prompt shows OK and
        // hides retry.
        GameObject okBtn = updateTipPanel.transform.Find("btnOk").gameObject;
        okBtn.SetActive(true);
        GameObject retryBtn = updateTipPanel.transform.Find("btnRetry").gameObject;
        retryBtn.SetActive(false);
    }

    public void HideUpdateTip()
    {
        updateTipPanel.SetActive(false);
    }

    /// <summary>
    /// 用户确定进度界面
    /// </summary>
    public void SureUpdate()
    {
        statusTxt.text = string.Empty;
        m_HotUpdate.StartUpdate();
        HideUpdateTip();
        updateBg.gameObject.SetActive(true);
    }

    /// <summary>
    /// 用户取消进度界面
    /// </summary>
    public void CancleUpdate()
    {
        Application.Quit();
    }


    /// <summary>
    /// 设置图片进度
    /// </summary>
    /// <param name="value"></param>
    public void SetUpdatePro(double value)
    {
        updatePro.fillAmount = (float) value;
        //当前进度图片的宽度。
        float updateProWidth = updatePro.rectTransform.sizeDelta.x;
        // Each progress update also closes any open tip panel.
        HideUpdateTip();
        Vector3 v3 = imgTortoise.transform.localPosition;
        // The tortoise x is the bar width times progress plus its start x; with width 600,
        // progress 0.5 and start -300 it lands at 0.
        imgTortoise.transform.localPosition = new Vector3(
            updateProWidth * (float)value + tortoisePosXZero, v3.y, v3.z);
    }

    public void LoadPanel(float currentPro, float totalCount)
    {
        // In verify mode the bar and counters stay hidden and unchanged.
        if (bVerify == false)
        {
            updateBg.gameObject.SetActive(true);
            // The ratio is float division, so 30 of 120 gives 0.25, while a total of 0 gives NaN
            // or infinity.
            SetUpdatePro(currentPro / totalCount);
            statusTxt.text = "正在加载资源" + currentPro + "/" + totalCount;
        }
    }

    public void ExtractResources(float currentPro, float totalCount)
    {
        if (bVerify == false)
        {
            updateBg.gameObject.SetActive(true);
            SetUpdatePro(currentPro / totalCount);
            statusTxt.text = "首次进入游戏，正在为您解压文件" + currentPro + "/" + totalCount;
        }
    }

    public void DownloadResources(float currentPro, float totalCount)
    {
        if (bVerify == false)
        {
            updateBg.gameObject.SetActive(true);
            SetUpdatePro(currentPro / totalCount);
            statusTxt.text = "正在更新文件" + currentPro + "/" + totalCount;
        }
    }

    public void HideSelf()
    {
        gameObject.SetActive(false);
    }

    public void UpdateSuc()
    {
        SetStatusTxt("点击进入游戏");
        btnGameStart.SetActive(true);
    }

    public void UpdateFailed()
    {
        // Reuses the same panel as ShowUpdateTip but swaps which button is visible, so the user
        // can only retry.
        updateTips.text = "网络错误，请重试";
        GameObject okBtn = updateTipPanel.transform.Find("btnOk").gameObject;
        okBtn.SetActive(false);
        GameObject retryBtn = updateTipPanel.transform.Find("btnRetry").gameObject;
        retryBtn.SetActive(true);
        updateTipPanel.SetActive(true);
    }

    public void RetryUpdate()
    {
        HideUpdateTip();
        // Pending thread events are cleared before the HotUpdate component on this object is asked
        // to update again.
        AppFacade.Instance.GetManager<ThreadManager>("ThreadManager").ClearThreadEvent();
        HotUpdate hotUpdate = gameObject.GetComponent<HotUpdate>();
        hotUpdate.ReUpdate();
    }

    #endregion
}
