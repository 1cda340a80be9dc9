using UnityEngine;

namespace LuaFramework
{
    /// <summary>
    /// 框架脚本的基类
    /// </summary>
    public class Base : MonoBehaviour
    {
    }
}
