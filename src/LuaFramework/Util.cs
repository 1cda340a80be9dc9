/*
 * Static helpers that keep no state of their own. They read Application's platform and data path,
 * hash and size files, and reach the running Lua through the GameManager registered in AppFacade.
 * Until that manager and its state exist, Lua calls do nothing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using NLua;
using UnityEngine;

namespace LuaFramework
{
    /// <summary>
    /// 工具类
    /// </summary>
    public class Util
    {
        /// <summary>
        /// 平台：iOS 为 2，Android 为 1，其他为 0
        /// </summary>
        public static int GetPlatform()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer: return 2;
                case RuntimePlatform.Android: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// 数据目录，热更新的文件放在这里，以 / 结尾
        /// </summary>
        public static string DataPath
        {
            get { return Application.persistentDataPath + "/"; }
        }

        /// <summary>
        /// 文件的 MD5（小写十六进制）
        /// </summary>
        public static string md5file(string file)
        {
            using (FileStream fs = File.OpenRead(file))
            {
                // Hashes the stream as it is read and gives 32 lowercase hex characters.
                return Convert.ToHexStringLower(MD5.HashData(fs));
            }
        }

        /// <summary>
        /// 字节数换算成兆，保留两位小数，单位由调用者加上
        /// </summary>
        public static string CountSize(long bytes)
        {
            // For example, 1,572,864 bytes is 1.5, which prints as "1.50". "F2" uses the current
            // culture, so some locales print a comma instead of the point.
            return (bytes / 1024.0 / 1024.0).ToString("F2");
        }

        /// <summary>
        /// 调用 Lua 模块里的函数，游戏还没启动时什么也不做
        /// </summary>
        public static void CallMethod(string module, string func, params object[] args)
        {
            GameManager gameMgr = AppFacade.Instance.GetManager<GameManager>("GameManager");
            if (gameMgr == null || gameMgr.luaState == null) return;
            // 先取模块表：NLua 取不存在的表里的函数会让进程崩溃
            LuaTable table = gameMgr.luaState[module] as LuaTable;
            LuaFunction function = table == null ? null : table[func] as LuaFunction;
            // Arguments go to Lua in order and return values are discarded. A missing function is
            // skipped without any message.
            if (function != null) function.Call(args);
        }
    }
}
