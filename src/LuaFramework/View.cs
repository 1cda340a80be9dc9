namespace LuaFramework
{
    /// <summary>
    /// 界面脚本的基类
    /// </summary>
    public class View : Base
    {
    }
}
