/*
 * Starts the game's Lua. Start opens a state with CLR access, puts the data folder's lua directory
 * ahead of the default package.path, runs lua/Main.lua and calls its global Main. OnDestroy
 * disposes the state.
 */
using LuaInterface;

namespace LuaFramework
{
    /// <summary>
    /// 游戏管理器：运行热更新下载到数据目录里的 Lua 游戏逻辑
    /// </summary>
    public class GameManager : Base
    {
        public LuaState luaState { get; private set; }

        void Start()
        {
            luaState = new LuaState();
            luaState.LoadCLRPackage();
            luaState["package.path"] = Util.DataPath + "lua/?.lua;" + luaState["package.path"];
            luaState.DoFile(Util.DataPath + "lua/Main.lua");
            luaState.GetFunction("Main").Call();
        }

        void OnDestroy()
        {
            if (luaState != null) luaState.Dispose();
        }
    }
}
