/*
 * Helpers shared by all tests, built on one loopback port chosen when the class first loads. That
 * port goes into HTTP_PROXY, so the game's update requests reach either a full update server on a
 * published folder or a raw socket that sends fixed replies. NewScene resets the frame loop, the
 * facade singleton and the data path before building the screen, and RunUntil then steps frames
 * until a condition holds or time runs out. Publish lays out a server folder in the shape the
 * updater reads: both version files, the files, and a files.txt of path, lowercase MD5 hex and
 * byte count.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LuaFramework;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

// 场景和帧循环都是全局的，测试一个一个跑
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Shared by the tests: a fresh scene built as the start builds it, frames run until a condition
/// holds, and an update server stand-in on the port that HTTP_PROXY names.
/// </summary>
public static class Play
{
    /// <summary>
    /// Static field initializers run before the static constructor body, so Port is set by the time
    /// HTTP_PROXY is written.
    /// </summary>
    public static readonly int Port = FreePort();
    public static readonly string Sample = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/UpdateServer/sample"));

    static Play()
    {
        // Every test shares this one proxy address, so each server helper must listen on this same
        // Port.
        Environment.SetEnvironmentVariable("HTTP_PROXY", "http://127.0.0.1:" + Port);
    }

    static int FreePort()
    {
        // Binding to port 0 lets the OS choose a free port, which is read back and then released.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string NewFolder() { return Directory.CreateTempSubdirectory("hotupdate").FullName; }

    public static WebApplication Serve(string folder) { return UpdateServer.Start(folder, Port); }

    /// <summary>Answers the requests on the port HTTP_PROXY names, one connection each, with these raw responses.</summary>
    public static Task Answer(params string[] responses)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
        // ReuseAddress lets this bind the same port again soon after an earlier listener on it has
        // closed.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        return Task.Run(() =>
        {
            // Each reply answers one connection, in order. After the last reply the listener
            // stops, so any later request fails to connect.
            foreach (string response in responses)
            {
                using TcpClient client = listener.AcceptTcpClient();
                NetworkStream stream = client.GetStream();
                string request = string.Empty;
                int b;
                while (!request.EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0) request += (char)b;
                // The reply is sent as raw ASCII, so callers write the status line, headers and
                // body themselves.
                stream.Write(Encoding.ASCII.GetBytes(response));
            }
            listener.Stop();
        });
    }

    public static HotUpdateUI NewScene(string data, bool ios = false, bool verify = false)
    {
        FrameLoop.Reset();
        // Clears the private static singleton so the next scene builds a new facade and does not
        // reuse the last test's one.
        typeof(AppFacade).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Application.persistentDataPath = data;
        // The verify and ios flags are passed on in the reverse order from this method's
        // parameters.
        return Player.BuildScreen(verify, ios);
    }

    public static bool RunUntil(Func<bool> done, double seconds = 10)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        // Always steps at least one frame, even if the condition already holds.
        do
        {
            FrameLoop.Step();
            Thread.Sleep(2);
        } while (!done() && DateTime.UtcNow < end);
        // Checks once more after the loop, so a condition that became true on the last frame still
        // returns true.
        return done();
    }

    /// <summary>A fresh start on the data folder, run until the update tip shows.</summary>
    public static HotUpdateUI UpdateTip(string data)
    {
        HotUpdateUI ui = NewScene(data);
        Assert.True(RunUntil(() => ui.updateTipPanel.activeSelf));
        return ui;
    }

    public static void AssertRetryPanel(HotUpdateUI ui)
    {
        Assert.True(ui.updateTipPanel.activeSelf);
        Assert.Equal("网络错误，请重试", ui.updateTips.text);
        Assert.False(ui.updateTipPanel.transform.Find("btnOk").gameObject.activeSelf);
        Assert.True(ui.updateTipPanel.transform.Find("btnRetry").gameObject.activeSelf);
    }

    /// <summary>A server folder: both version files, the files, and files.txt with path|md5|size a line.</summary>
    public static string Publish(string version, params (string path, byte[] content)[] files)
    {
        string root = NewFolder(), dir = root + "/luaframework/testAndroid/";
        // A 3-byte file at "a.txt" gives the line "a.txt|" followed by 32 lowercase hex digits,
        // then "|3".
        Put(dir, "files.txt", Encoding.UTF8.GetBytes(string.Concat(files.Select(f =>
            f.path + "|" + Convert.ToHexStringLower(MD5.HashData(f.content)) + "|" + f.content.Length + "\n"))));
        File.WriteAllText(root + "/luaframework/testAndroidVersion.txt", version);
        // Both platform version files get the same version, so Android and iOS scenes see the same
        // update.
        File.WriteAllText(root + "/luaframework/iosVersion.txt", version);
        foreach ((string path, byte[] content) in files) Put(dir, path, content);
        return root;
    }

    public static void Put(string folder, string path, byte[] content)
    {
        // Creates parent folders first, so paths like "lua/Main.lua" can be written into a new
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path)));
        File.WriteAllBytes(Path.Combine(folder, path), content);
    }

    /// <summary>A Main.lua whose Main() puts the mark in the status text.</summary>
    public static byte[] MainLua(string mark)
    {
        // The mark is put inside single quotes in the Lua source, so Main() calls SetStatusTxt
        // with exactly that text.
        return Encoding.UTF8.GetBytes("luanet.load_assembly('Game')\nfunction Main() "
            + "luanet.import_type('LuaFramework.AppConst').constHotUpdateUi:SetStatusTxt('" + mark + "') end\n");
    }
}
