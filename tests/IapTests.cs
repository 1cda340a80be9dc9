/*
 * Tests the iOS purchase manager through two imported native functions, one that opens or closes
 * the store and one that returns the log of plug-in calls made so far. The first test checks that
 * init, and the product requests that come later in frames, reach the plug-in only while the store
 * is open. The second builds a scene from the sample Lua files, then sends receipts by SendMessage
 * before and after the game starts. It checks that a receipt is held first and shown in the status
 * text once Lua runs.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using LuaFramework;
using UnityEngine;
using Xunit;

/// <summary>IOSIAPMgr over the purchase plug-in stand-in, and the receipt reaching the Lua shop.</summary>
public class IapTests
{
    [DllImport("__Internal")]
    static extern void IAPStandIn_SetAvailable(int on);
    [DllImport("__Internal")]
    static extern IntPtr IAPStandIn_Calls();

    /// <summary>
    /// The log only grows, so tests note its length first and compare only the part added after
    /// that.
    /// </summary>
    static string Calls() { return Marshal.PtrToStringUTF8(IAPStandIn_Calls()); }

    [Fact]
    public void InitsThePluginThenAsksForTheProductsOnlyWhenTheStoreIsOpen()
    {
        FrameLoop.Reset();
        int before = Calls().Length;
        IAPStandIn_SetAvailable(1);
        IOSIAPMgr mgr = new GameObject("IOSIAPMgr").AddComponent<IOSIAPMgr>();
        // Only init is logged when the component is added; the product requests arrive later,
        // during frames.
        Assert.Equal("InitIAPManager \n", Calls().Substring(before));

        // Steps frames for up to 8 seconds until the last of the four product ids shows up in the
        // log.
        Assert.True(Play.RunUntil(() => Calls().Contains("buy_gold_2800"), 8));
        Assert.Equal("InitIAPManager \nRequstProductInfo buy_gold_400\nRequstProductInfo buy_gold_1000\n"
            + "RequstProductInfo buy_gold_1800\nRequstProductInfo buy_gold_2800\n", Calls().Substring(before));

        // With the store closed, a direct request for all products must add nothing to the log.
        IAPStandIn_SetAvailable(0);
        before = Calls().Length;
        mgr.RequstALLProductInfo();
        Assert.Equal(before, Calls().Length);
    }

    [Fact]
    public void ReceiptIsKeptAndReachesTheLuaShopOnceTheGameRuns()
    {
        string data = Play.NewFolder();
        foreach (string file in Directory.GetFiles(Play.Sample + "/luaframework/testAndroid/lua"))
            Play.Put(data, "lua/" + Path.GetFileName(file), File.ReadAllBytes(file));
        HotUpdateUI ui = Play.NewScene(data, ios: true);
        GameObject iap = IOSIAPMgr.Instance.gameObject;

        // Sent before Lua's Main has run, so the receipt is only stored as the voucher.
        iap.SendMessage("ProvideContent", "early"); // 游戏还没启动：只记下凭证
        Assert.Equal("early", IOSIAPMgr.Instance.getVoucher());
        // Waits until the Lua Main in the sample files has put the version text in the status
        // line.
        Assert.True(Play.RunUntil(() => ui.statusTxt.text == "游戏已启动：版本 1.0.1"));

        iap.SendMessage("ProvideContent", "receipt-42");
        Assert.Equal("收到回执：receipt-42", ui.statusTxt.text);
        // Passes as long as calling a method on a Lua module that does not exist throws nothing.
        Util.CallMethod("NoSuchCtrl", "SetPaymentState", iap); // 没有这个模块：什么也不做
    }
}
