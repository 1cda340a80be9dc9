/*
 * Checks the update screen after one frame has run its start-up. The panel methods should show the
 * progress bar, set its fill, move the tortoise and write the step text. Verify mode should hide
 * the bar and show tips on later frames instead. Other checks cover the start button, the status
 * text switch and the music volume, which is read from PlayerPrefs when the scene starts.
 * DragScript is tested for moving the background within its edges, and EventPass for sending
 * pointer events to the later-created object that has the target name.
 */
using System.Collections.Generic;
using LuaFramework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>The screen's panels, DragScript and EventPass.</summary>
public class ScreenTests
{
    [Fact]
    public void PanelsShowTheBarFillItAndMoveTheTortoise()
    {
        HotUpdateUI ui = Play.NewScene(Play.NewFolder());
        // One frame runs the scene's start-up, after which the bar is still hidden.
        FrameLoop.Step();
        Assert.False(ui.updateBg.gameObject.activeSelf);

        ui.LoadPanel(1, 4);
        Assert.True(ui.updateBg.gameObject.activeSelf);
        Assert.Equal(0.25f, ui.updatePro.fillAmount);
        // For a step of 3/4 the same formula gives 600 × 0.75 − 300 = 150.
        Assert.Equal(-150, ui.imgTortoise.transform.localPosition.x); // 600 × 0.25 − 300
        Assert.Equal("正在加载资源1/4", ui.statusTxt.text);
        ui.ExtractResources(3, 4);
        Assert.Equal(150, ui.imgTortoise.transform.localPosition.x);
        Assert.Equal("首次进入游戏，正在为您解压文件3/4", ui.statusTxt.text);
        ui.DownloadResources(2, 4);
        Assert.Equal("正在更新文件2/4", ui.statusTxt.text);
    }

    [Fact]
    public void VerifyModeHidesTheBarAndShowsATipEverySecondStep()
    {
        HotUpdateUI ui = Play.NewScene(Play.NewFolder(), verify: true);
        FrameLoop.Step();
        ui.LoadPanel(1, 4);
        Assert.False(ui.updateBg.gameObject.activeSelf);
        // In verify mode LoadPanel writes no status text at all, so the text stays null until the
        // next frame.
        Assert.Null(ui.statusTxt.text);

        FrameLoop.Step();
        Assert.False(string.IsNullOrEmpty(ui.statusTxt.text));
    }

    [Fact]
    public void StartButtonHideSelfStatusTextAndMusic()
    {
        string data = Play.NewFolder();
        HotUpdateUI ui = Play.NewScene(data);
        FrameLoop.Step();
        // The volume defaults to 1 because no MusicVolume key has been saved.
        Assert.Equal(1, ui.audioBgm.volume); // 没存过音量

        ui.UpdateSuc();
        Assert.Equal("点击进入游戏", ui.statusTxt.text);
        Assert.True(ui.btnGameStart.activeSelf);
        ui.SetStatusTxtEnabled(false);
        Assert.False(ui.statusTxt.enabled);
        ui.StopMusic();
        Assert.False(ui.audioBgm.isPlaying);
        ui.HideSelf();
        Assert.False(ui.gameObject.activeSelf);

        ui = Play.NewScene(data);
        // Saved after the scene is built but before its first frame, so start-up reads 0.3.
        PlayerPrefs.SetFloat("MusicVolume", 0.3f);
        FrameLoop.Step();
        Assert.Equal(0.3f, ui.audioBgm.volume);
    }

    [Fact]
    public void DragMovesTheBackgroundWithinItsEdgesFromWhereItStopped()
    {
        FrameLoop.Reset();
        GameObject bg = new GameObject("bg");
        DragScript drag = bg.AddComponent<DragScript>();
        drag.img = bg.AddComponent<Image>();
        drag.img.rectTransform.sizeDelta = new Vector2(1350, 0); // 最多偏移 (1350 − 750) / 2 = 300
        FrameLoop.Step();

        // Moving the pointer from 500 to 450 moves the image by −50.
        Drag(drag, 500, 450);
        Assert.Equal(-50, bg.transform.localPosition.x);
        // The new drag starts from the stopped position: −50 + (600 − 500) = 50.
        Drag(drag, 500, 600);
        Assert.Equal(50, bg.transform.localPosition.x);
        // 50 + 1000 = 1050 is clamped to the right edge at 300. The next drag, 300 − 2000, is
        // clamped to −300.
        Drag(drag, 500, 1500);
        Assert.Equal(300, bg.transform.localPosition.x);
        Drag(drag, 500, -1500);
        Assert.Equal(-300, bg.transform.localPosition.x);
    }

    static void Drag(DragScript drag, float from, float to)
    {
        // One full gesture, with only the x position set; the end event uses the same position as
        // the last drag.
        drag.OnBeginDrag(new PointerEventData(null) { position = new Vector2(from, 0) });
        drag.OnDrag(new PointerEventData(null) { position = new Vector2(to, 0) });
        drag.OnEndDrag(new PointerEventData(null) { position = new Vector2(to, 0) });
    }

    /// <summary>
    /// Records the order in which each pointer or submit handler is called on its object.
    /// </summary>
    class Recorder : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, ISubmitHandler
    {
        public readonly List<string> events = new List<string>();
        public void OnPointerDown(PointerEventData eventData) { events.Add("down"); }
        public void OnPointerUp(PointerEventData eventData) { events.Add("up"); }
        public void OnPointerClick(PointerEventData eventData) { events.Add("click"); }
        public void OnSubmit(BaseEventData eventData) { events.Add("submit"); }
    }

    [Fact]
    public void OverlayPassesPointerEventsToTheTopObjectOfTheTargetNameOnly()
    {
        FrameLoop.Reset();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        Recorder below = new GameObject("Target").AddComponent<Recorder>();
        // Two objects share the target name; only this later-created one should receive the
        // events.
        Recorder target = new GameObject("Target").AddComponent<Recorder>();
        Recorder other = new GameObject("Other").AddComponent<Recorder>();
        GameObject overlay = new GameObject("Overlay");
        overlay.AddComponent<EventPass>().SetTargetName("Target");
        // The raycast hit is the overlay itself, so EventPass has to pick the object underneath by
        // name.
        PointerEventData data = new PointerEventData(EventSystem.current)
        {
            pointerCurrentRaycast = new RaycastResult { gameObject = overlay },
        };

        ExecuteEvents.Execute(overlay, data, ExecuteEvents.pointerDownHandler);
        ExecuteEvents.Execute(overlay, data, ExecuteEvents.pointerUpHandler);
        ExecuteEvents.Execute(overlay, data, ExecuteEvents.pointerClickHandler);
        // A submit is expected between up and click, on top of the three pointer events that were
        // sent.
        Assert.Equal(new[] { "down", "up", "submit", "click" }, target.events);
        Assert.Empty(below.events);
        Assert.Empty(other.events);
    }
}
