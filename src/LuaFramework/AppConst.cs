namespace LuaFramework
{
    /// <summary>
    /// 全局常量
    /// </summary>
    public class AppConst
    {
        /// <summary>
        /// 热更新界面，在 HotUpdateUI.Start 里设置
        /// </summary>
        public static HotUpdateUI constHotUpdateUi;
    }
}
