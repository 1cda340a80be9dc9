/*
 * getTip picks one of five fixed strings using a single shared Random, so two calls in a row can
 * return the same tip.
 */
using System;

namespace LuaFramework
{
    /// <summary>
    /// 加载时的随机提示
    /// </summary>
    public class RandomTips
    {
        private static readonly string[] tips =
        {
            "小提示：连续登录可以领取更多奖励",
            "小提示：记得每天完成日常任务",
            "小提示：更新只下载有变化的文件",
            "小提示：邀请好友一起游戏更有趣",
            "小提示：遇到问题可以联系客服",
        };

        private static readonly Random random = new Random();

        public static string getTip()
        {
            return tips[random.Next(tips.Length)];
        }
    }
}
