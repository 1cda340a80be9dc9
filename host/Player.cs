// The start: the player's part of the hot-update scene. It builds the screen the scene would,
// runs frames until Application.Quit, turns typed words into the screen's button taps
// (ok, cancel, retry, start; quit closes the player) and prints the screen whenever it changes.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Console lines are read on a background thread and handed over through a ConcurrentQueue, so
/// frames keep running while ReadLine waits. The main loop drains the queue between frames, which
/// means every tap runs on the same thread as FrameLoop and the scripts.
/// </summary>
public static class Player
{
    /// <summary>usage: Host [DATA_FOLDER] [verify] [ios]</summary>
    public static void Main(string[] args)
    {
        // Takes the first argument that is neither "verify" nor "ios" as the data folder, or falls
        // back to a "player" folder under the temp path. Matching is exact, so "Verify" would
        // become the folder. For example, `Host verify /tmp/d` gives "/tmp/d" with verify on. The
        // path is set before BuildScreen because its AddComponent calls already run each Awake.
        Application.persistentDataPath = args.FirstOrDefault(a => a != "verify" && a != "ios")
            ?? Path.Combine(Path.GetTempPath(), "player");
        HotUpdateUI ui = BuildScreen(args.Contains("verify"), args.Contains("ios"));
        ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        // IsBackground lets the process end at quit while ReadLine is still blocked. When input
        // ends, ReadLine gives null and the reader stops, but the loop keeps running until quit.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) typed.Enqueue(line.Trim());
        }) { IsBackground = true }.Start();

        // Starts as null, so the first Describe result, which is never null, is always printed.
        string shown = null;
        while (!FrameLoop.quit)
        {
            // Each pass runs a frame, then the queued taps, then the description. A tap's direct
            // changes are printed in the same pass, and anything it starts continues in the next
            // Step.
            FrameLoop.Step();
            while (typed.TryDequeue(out string word)) Tap(ui, word);
            string screen = Describe(ui);
            if (screen != shown) Console.WriteLine(shown = screen);
            // 16 ms gives roughly 60 frames a second.
            Thread.Sleep(16);
        }
    }

    /// <summary>Builds the hot-update screen as the scene holds it; iOS scenes also hold IOSIAPMgr.</summary>
    public static HotUpdateUI BuildScreen(bool verify, bool ios)
    {
        // Platform and EventSystem come before the screen. AddComponent runs Awake at once, and
        // EventSystem's Awake sets EventSystem.current.
        Application.platform = ios ? RuntimePlatform.IPhonePlayer : RuntimePlatform.LinuxPlayer;
        new GameObject("EventSystem").AddComponent<EventSystem>();
        if (ios) new GameObject("IOSIAPMgr").AddComponent<IOSIAPMgr>();

        GameObject screen = new GameObject("HotUpdateUI");
        HotUpdateUI ui = screen.AddComponent<HotUpdateUI>();
        ui.bVerify = verify;
        ui.statusTxt = Child<Text>(screen, "statusTxt");
        ui.updateProTxt = Child<Text>(screen, "updateProTxt");
        ui.btnGameStart = Child<Button>(screen, "btnGameStart").gameObject;
        ui.updateTipPanel = Child<Image>(screen, "updateTipPanel").gameObject;
        ui.updateTips = Child<Text>(ui.updateTipPanel, "updateTips");
        // btnOk and btnRetry are kept in no field. Describe finds btnOk by name through
        // Transform.Find.
        Child<Button>(ui.updateTipPanel, "btnOk");
        Child<Button>(ui.updateTipPanel, "btnRetry");
        ui.updateBg = Child<Image>(screen, "updateBg");
        ui.updatePro = Child<Image>(ui.updateBg.gameObject, "updatePro");
        // A width of 600 also sets RectTransform.rect.width. The tortoise starts at x −300, which
        // is half that width left of centre.
        ui.updatePro.rectTransform.sizeDelta = new Vector2(600, 30);
        ui.imgTortoise = Child<Image>(ui.updateBg.gameObject, "imgTortoise").gameObject;
        ui.imgTortoise.transform.localPosition = new Vector3(-300, 0, 0);
        ui.imgLoading = Child<Image>(screen, "imgLoading").gameObject;
        ui.audioBgm = screen.AddComponent<AudioSource>();
        return ui;
    }

    /// <summary>
    /// Each call creates a new object, which joins the scene list after its parent, and gives it
    /// type T under that parent.
    /// </summary>
    static T Child<T>(GameObject parent, string name) where T : Component
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child.AddComponent<T>();
    }

    // 按钮的异常和 Unity 一样只记日志
    static void Tap(HotUpdateUI ui, string word)
    {
        try
        {
            // Unknown words are ignored. Matching is exact and case-sensitive on the trimmed line.
            switch (word)
            {
                case "ok": ui.SureUpdate(); break;
                case "cancel": ui.CancleUpdate(); break;
                case "retry": ui.RetryUpdate(); break;
                case "start": ui.GameStartUp(); break;
                // Quit only raises FrameLoop.quit. The current pass still describes the screen and
                // sleeps before the loop ends.
                case "quit": Application.Quit(); break;
            }
        }
        catch (Exception e) { Debug.LogError(e); }
    }

    static string Describe(HotUpdateUI ui)
    {
        if (!ui.gameObject.activeSelf) return "[screen hidden]";
        string tip = "hidden";
        if (ui.updateTipPanel.activeSelf)
            tip = ui.updateTips.text + (ui.updateTipPanel.transform.Find("btnOk").gameObject.activeSelf ? " [ok] [cancel]" : " [retry]");
        string bar = ui.updateBg.gameObject.activeSelf
            ? (int)(ui.updatePro.fillAmount * 100) + "%, tortoise x " + ui.imgTortoise.transform.localPosition.x
            : "hidden";
        // A disabled status Text prints as empty rather than showing its old text.
        return "status: " + (ui.statusTxt.enabled ? ui.statusTxt.text : "") + " | tip: " + tip + " | bar: " + bar
            + " | start button: " + (ui.btnGameStart.activeSelf ? "shown" : "hidden");
    }
}
