/*
 * Drives the hot update through HotUpdateUI the way a player would. Each test prepares a local
 * data folder and a published server folder, presses buttons by calling the screen's handlers, and
 * runs frames until a condition holds. It then checks screen text, files on disk, PlayerPrefs or
 * AppFacade's managers. Failures are staged by deleting published files, switching
 * Application.internetReachability or sending hand-written HTTP replies, and the retry tests
 * remove the cause before calling RetryUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LuaFramework;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

/// <summary>The hot update from the screen's start, over the update server stand-in.</summary>
public class HotUpdateTests
{
    [Fact]
    public void SameVersionStartsTheGameWithoutUpdating()
    {
        string data = Play.NewFolder();
        Play.Put(data, "lua/Main.lua", Play.MainLua("started"));
        // 服务器上的 Main.lua 不同：只有版本号相同才不会去更新它
        using WebApplication server = Play.Serve(Play.Publish("7", ("lua/Main.lua", Play.MainLua("new"))));
        HotUpdateUI ui = Play.NewScene(data);
        // Set after the scene is built but before any frame runs, so every Start already sees
        // version 7; only the Awake calls ran earlier.
        PlayerPrefs.SetString("clientVersion", "7");

        // The marker "started" comes from the local Main.lua, not the server's "new" one. Reaching
        // it shows the local Lua ran without an update.
        Assert.True(Play.RunUntil(() => ui.statusTxt.text == "started"));
        Assert.False(ui.updateTipPanel.activeSelf);
        GameManager game = AppFacade.Instance.GetManager<GameManager>("GameManager");
        Assert.NotNull(game);
        ui.GameStartUp(); // 再点一次：还是原来那个
        // AddManager returns the component already registered under "GameManager", so the second
        // start reuses the same manager.
        Assert.Same(game, AppFacade.Instance.GetManager<GameManager>("GameManager"));
    }

    [Fact]
    public void UpdatesOnlyChangedFilesOneByOneThenStartsTheNewLua()
    {
        // 1536 × 1024 = 1,572,864 bytes, which is 1.50 M. The fixed seed 1 gives the same bytes on
        // every run.
        byte[] same = Encoding.UTF8.GetBytes("-- 没变的文件"), big = new byte[1536 * 1024];
        new Random(1).NextBytes(big);
        string root = Play.Publish("2", ("lua/Main.lua", Play.MainLua("v2")), ("lua/Same.lua", same), ("res/big.bin", big));
        File.Delete(root + "/luaframework/testAndroid/lua/Same.lua"); // 去取它的话更新就会失败
        string data = Play.NewFolder();
        Play.Put(data, "lua/Main.lua", Play.MainLua("v1"));
        Play.Put(data, "lua/Same.lua", same);
        using WebApplication server = Play.Serve(root);

        HotUpdateUI ui = Play.UpdateTip(data);
        // big.bin plus the small changed Main.lua still rounds to 1.50. Same.lua matches the local
        // copy and is left out.
        Assert.Equal("检查更新完成，需要更新的文件大小为1.50M", ui.updateTips.text);
        ui.SureUpdate();
        List<string> seen = new List<string>();
        Assert.True(Play.RunUntil(() => { seen.Add(ui.statusTxt.text); return ui.statusTxt.text == "v2"; }));
        // Distinct keeps first-seen order. Exactly two counters means only the two changed files
        // were fetched, in turn.
        Assert.Equal(new[] { "正在更新文件1/2", "正在更新文件2/2" }, seen.Where(s => s.StartsWith("正在更新")).Distinct());
        Assert.Equal(big, File.ReadAllBytes(data + "/res/big.bin"));
        Assert.Equal("2", PlayerPrefs.GetString("clientVersion", "0"));

        // 第二次启动记得版本，不再校验
        ui = Play.NewScene(data);
        seen.Clear();
        Assert.True(Play.RunUntil(() => { seen.Add(ui.statusTxt.text); return ui.statusTxt.text == "v2"; }));
        // The remembered version lets the second start skip the local file check.
        Assert.DoesNotContain("正在为您校验本地文件...", seen);
    }

    [Fact]
    public void MissingFilesListGivesTheRetryPanelAndRetryChecksAgain()
    {
        string root = Play.Publish("2", ("lua/Main.lua", Play.MainLua("v2")));
        string list = root + "/luaframework/testAndroid/files.txt";
        byte[] files = File.ReadAllBytes(list);
        File.Delete(list);
        using WebApplication server = Play.Serve(root);
        HotUpdateUI ui = Play.NewScene(Play.NewFolder());

        // With files.txt gone, the check cannot finish, and the tip panel is expected in its retry
        // form.
        Assert.True(Play.RunUntil(() => ui.updateTipPanel.activeSelf));
        Play.AssertRetryPanel(ui);
        File.WriteAllBytes(list, files);
        ui.RetryUpdate(); // 重新检查
        Assert.True(Play.RunUntil(() => ui.updateTipPanel.activeSelf));
        // The restored list lets the retried check reach the normal "check done" tip.
        Assert.StartsWith("检查更新完成", ui.updateTips.text);
    }

    [Fact]
    public void MissingFileGivesTheRetryPanelAndRetryCompletesOnceItIsThere()
    {
        string root = Play.Publish("2", ("lua/Main.lua", Play.MainLua("v2")));
        string file = root + "/luaframework/testAndroid/lua/Main.lua";
        byte[] main = File.ReadAllBytes(file);
        File.Delete(file);
        using WebApplication server = Play.Serve(root);
        HotUpdateUI ui = Play.UpdateTip(Play.NewFolder());

        ui.SureUpdate();
        Assert.True(Play.RunUntil(() => ui.updateTipPanel.activeSelf));
        Play.AssertRetryPanel(ui);
        File.WriteAllBytes(file, main);
        ui.RetryUpdate();
        Assert.True(Play.RunUntil(() => ui.statusTxt.text == "v2"));
    }

    [Fact]
    public void PartialTempFileIsResumedWithARangeRequest()
    {
        // Values cycle from 1 to 251 and are never 0. Any zero byte in the result can therefore
        // only come from the kept partial file.
        byte[] content = Enumerable.Range(0, 1000).Select(i => (byte)(i % 251 + 1)).ToArray();
        using WebApplication server = Play.Serve(Play.Publish("2", ("lua/Main.lua", Play.MainLua("v2")), ("res/data.bin", content)));
        string data = Play.NewFolder();
        Play.Put(data, "res/data.bin.tmp", new byte[400]); // 上次下到 400 字节（零，和服务器的不同）
        HotUpdateUI ui = Play.UpdateTip(data);

        ui.SureUpdate();
        Assert.True(Play.RunUntil(() => ui.statusTxt.text == "v2"));
        // The result is 400 zero bytes followed by server bytes 400 to 999. This proves only the
        // rest was requested, starting at offset 400, and the partial file was kept rather than
        // fetched again.
        Assert.Equal(new byte[400].Concat(content.Skip(400)), File.ReadAllBytes(data + "/res/data.bin"));
    }

    [Fact]
    public void NoNetworkGivesTheRetryPanelAndRetryResumesTheDownload()
    {
        using WebApplication server = Play.Serve(Play.Publish("2", ("lua/Main.lua", Play.MainLua("v2"))));
        HotUpdateUI ui = Play.UpdateTip(Play.NewFolder());

        // Turned off only after the tip is up, so the check has already succeeded and the failure
        // falls on the download.
        Application.internetReachability = NetworkReachability.NotReachable;
        ui.SureUpdate();
        Assert.True(Play.RunUntil(() => ui.updateTipPanel.activeSelf));
        Play.AssertRetryPanel(ui);
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        ui.RetryUpdate();
        Assert.True(Play.RunUntil(() => ui.statusTxt.text == "v2"));
    }

    [Fact]
    public async Task DownloadKeepsTheWholeBodyAndACutOneIsResumedOnRetry()
    {
        string file = Play.NewFolder() + "/data.bin", url = "http://updates.example/data.bin";
        Task server = Play.Answer("HTTP/1.1 200 OK\r\nConnection: close\r\n\r\n0123456789", // 没有 Content-Length
            "HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\n01234", // 下到一半断了
            "HTTP/1.1 206 Partial Content\r\nContent-Range: bytes 5-9/10\r\nContent-Length: 5\r\n\r\n56789");
        // The first reply has no length and ends with the closed connection. All ten bytes must
        // still reach the final file.
        new DownloadItem().downloadItem(url, file + ".tmp", file, null);
        Assert.Equal("0123456789", File.ReadAllText(file));

        File.Delete(file);
        // The second reply promises 10 bytes but sends 5. The call must throw and leave no final
        // file.
        Assert.ThrowsAny<IOException>(() => new DownloadItem().downloadItem(url, file + ".tmp", file, null));
        Assert.False(File.Exists(file));
        // Only "56789" is sent this time. The full text is possible only if the earlier five bytes
        // were kept and the request resumed from byte 5.
        new DownloadItem().downloadItem(url, file + ".tmp", file, null);
        Assert.Equal("0123456789", File.ReadAllText(file));
        // Fails the test if the reply task has not ended within five seconds.
        await server.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void LosingTheNetworkOutsideTheDownloadLeavesTheScreenAlone()
    {
        using WebApplication server = Play.Serve(Play.Publish("2", ("lua/Main.lua", Play.MainLua("v2"))));
        HotUpdateUI ui = Play.UpdateTip(Play.NewFolder());

        Application.internetReachability = NetworkReachability.NotReachable;
        // Runs frames until the 0.2 limit. The false result is ignored on purpose, since only the
        // screen afterwards matters.
        Play.RunUntil(() => false, 0.2);
        Assert.True(ui.updateTipPanel.transform.Find("btnOk").gameObject.activeSelf); // 还是更新提示
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        ui.SureUpdate();
        Assert.True(Play.RunUntil(() => ui.statusTxt.text == "v2"));
        Application.internetReachability = NetworkReachability.NotReachable;
        Play.RunUntil(() => false, 0.2);
        Assert.False(ui.updateTipPanel.activeSelf); // 更新完了，不再弹重试
    }

    [Fact]
    public void CancelOnTheTipQuitsThePlayer()
    {
        using WebApplication server = Play.Serve(Play.Publish("2", ("lua/Main.lua", Play.MainLua("v2"))));
        HotUpdateUI ui = Play.UpdateTip(Play.NewFolder());

        ui.CancleUpdate();
        // CancleUpdate must reach Application.Quit, which only raises FrameLoop.quit.
        Assert.True(FrameLoop.quit);
    }

    [Fact]
    public void IosWithoutAnAnswerStartsTheGame()
    {
        string data = Play.NewFolder();
        Play.Put(data, "lua/Main.lua", Play.MainLua("started"));
        // No update server is started in this test, yet the local Main.lua must still run.
        HotUpdateUI ui = Play.NewScene(data, ios: true);

        Assert.True(Play.RunUntil(() => ui.statusTxt.text == "started"));
    }

    [Fact]
    public void IosComparesTheIosVersion()
    {
        string root = Play.Publish("2", ("lua/Main.lua", Play.MainLua("v2")));
        // This file's value equals the client version of 1, while the published version is 2.
        // Since the tip still appears, this file must not decide the iOS check.
        File.WriteAllText(root + "/luaframework/testAndroidVersion.txt", "1");
        using WebApplication server = Play.Serve(root);
        HotUpdateUI ui = Play.NewScene(Play.NewFolder(), ios: true);
        PlayerPrefs.SetString("clientVersion", "1");

        Assert.True(Play.RunUntil(() => ui.updateTipPanel.activeSelf));
        Assert.StartsWith("检查更新完成", ui.updateTips.text);
    }
}
