// Stand-in for the Lua binding's namespace LuaInterface: the Lua state is NuGet's NLua, with
// strings passed as UTF-8 as the binding does.
namespace LuaInterface
{
    public class LuaState : NLua.Lua
    {
        public LuaState()
        {
            State.Encoding = System.Text.Encoding.UTF8;
        }
    }
}
