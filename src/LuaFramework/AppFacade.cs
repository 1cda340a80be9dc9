/*
 * Keeps a single lazily created AppFacade that owns a GameManager object and a name-to-component
 * map. StartUp must run before AddManager, because AddManager adds components to the object
 * StartUp creates. GetManager only reads the map and gives null for an unknown name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LuaFramework
{
    /// <summary>
    /// 框架入口：创建管理器物体，按名字登记各个管理器
    /// </summary>
    public class AppFacade
    {
        private static AppFacade _instance;

        private GameObject m_Managers;
        private readonly Dictionary<string, Component> m_ManagerMap = new Dictionary<string, Component>();

        public static AppFacade Instance
        {
            get { return _instance ?? (_instance = new AppFacade()); }
        }

        /// <summary>
        /// 启动框架，添加线程管理器
        /// </summary>
        public void StartUp()
        {
            m_Managers = new GameObject("GameManager");
            GameObject.DontDestroyOnLoad(m_Managers);
            AddManager<ThreadManager>("ThreadManager");
        }

        /// <summary>
        /// 添加管理器，已登记的名字返回原有的那个
        /// </summary>
        public T AddManager<T>(string name) where T : Component
        {
            Component manager;
            // Lookup is by name alone. A second AddManager with the same name but another T
            // returns the first component, and the `as` cast then gives null if the types differ.
            if (!m_ManagerMap.TryGetValue(name, out manager))
            {
                manager = m_Managers.AddComponent<T>();
                m_ManagerMap.Add(name, manager);
            }
            return manager as T;
        }

        /// <summary>
        /// 取得管理器，没有登记时为 null
        /// </summary>
        public T GetManager<T>(string name) where T : Component
        {
            Component manager;
            return m_ManagerMap.TryGetValue(name, out manager) ? manager as T : null;
        }
    }
}
