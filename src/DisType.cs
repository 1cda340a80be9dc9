using UnityEngine;

/// <summary>
/// 异常掉线枚举
/// </summary>
public enum DisType
{
    /// <summary>
    /// Values follow declaration order; inserting a member renumbers those after it.
    /// </summary>
    Exception,      //异常退出
    Disconnect,     //断线
    LoginOut,       //登出
    Resume,         //断线后再次登陆
}
