/*
 * Runs download events one at a time on a single background worker and hands their results back on
 * the main thread. AddEvent queues an event and wakes the worker. The worker runs the event
 * outside the lock, then queues the callback and result only if the generation it recorded at
 * dequeue is still current. Update drains the results each frame and calls the callbacks there.
 * CancleCurrentDownload and ClearThreadEvent both raise the generation, and ClearThreadEvent also
 * empties both queues.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace LuaFramework
{
    /// <summary>
    /// 线程事件
    /// </summary>
    public class ThreadEvent
    {
        /// <summary>
        /// Chooses the handler in OnWork. Only "UpdateDownload" is handled, and any other key
        /// produces no result, so its callback never runs.
        /// </summary>
        public string Key;
        public List<object> evParams = new List<object>();
    }

    /// <summary>
    /// 线程完成后交回的数据
    /// </summary>
    public class NotiData
    {
        public string evName;
        /// <summary>
        /// Holds the local file path on success.
        /// </summary>
        public object evParam;

        public NotiData(string name, object param)
        {
            evName = name;
            evParam = param;
        }
    }

    /// <summary>
    /// 线程管理器：事件在一个工作线程上依次执行，结果在主线程的 Update 里交回（回调会操作界面）
    /// </summary>
    public class ThreadManager : Base
    {
        private readonly object m_lock = new object();
        private readonly Queue<KeyValuePair<ThreadEvent, Action<NotiData>>> m_events = new Queue<KeyValuePair<ThreadEvent, Action<NotiData>>>();
        private readonly Queue<KeyValuePair<Action<NotiData>, NotiData>> m_results = new Queue<KeyValuePair<Action<NotiData>, NotiData>>();

        /// <summary>
        /// 取消和清理时加一，之前开始的事件的结果不再交回
        /// </summary>
        private int m_generation;

        void Awake()
        {
            // Started in Awake, so the worker exists as soon as AddComponent adds the manager. It
            // loops forever, and being a background thread it does not keep the process alive.
            Thread thread = new Thread(OnWork);
            thread.IsBackground = true;
            thread.Start();
        }

        public void AddEvent(ThreadEvent ev, Action<NotiData> func)
        {
            lock (m_lock)
            {
                m_events.Enqueue(new KeyValuePair<ThreadEvent, Action<NotiData>>(ev, func));
                // There is a single worker, so one Pulse under the lock is enough to wake it.
                Monitor.Pulse(m_lock);
            }
        }

        /// <summary>
        /// 放弃正在进行的下载，它的结果不再交回（临时文件留着，下次断点续传）
        /// </summary>
        public void CancleCurrentDownload()
        {
            // The running download is not stopped; it runs to its end and only its result is
            // dropped. For example, generation 3 is taken at dequeue, the cancel makes it 4, and
            // the check fails. Events still in the queue run as usual.
            lock (m_lock) m_generation++;
        }

        /// <summary>
        /// 丢掉排队的事件和还没交回的结果
        /// </summary>
        public void ClearThreadEvent()
        {
            lock (m_lock)
            {
                m_generation++;
                // A download already running still finishes, and its result is then refused by the
                // generation check.
                m_events.Clear();
                m_results.Clear();
            }
        }

        void OnWork()
        {
            while (true)
            {
                KeyValuePair<ThreadEvent, Action<NotiData>> item;
                int generation;
                lock (m_lock)
                {
                    while (m_events.Count == 0) Monitor.Wait(m_lock);
                    item = m_events.Dequeue();
                    // Read in the same lock as the dequeue, so any cancel after this point drops
                    // the result.
                    generation = m_generation;
                }
                NotiData data = null;
                switch (item.Key.Key)
                {
                    case "UpdateDownload":
                        data = OnDownloadFile(item.Key.evParams);
                        break;
                }
                lock (m_lock)
                {
                    if (data != null && generation == m_generation)
                        m_results.Enqueue(new KeyValuePair<Action<NotiData>, NotiData>(item.Value, data));
                }
            }
        }

        /// <summary>
        /// 下载文件，参数为 网址、本地文件；失败时交回的 evParam 为 null
        /// </summary>
        NotiData OnDownloadFile(List<object> evParams)
        {
            string url = evParams[0].ToString();
            string file = evParams[1].ToString();
            // evParam becomes the file path only if downloadItem invokes the callback. An
            // exception leaves it null. In both cases a result is returned, so a failure reaches
            // the callback instead of vanishing.
            NotiData data = new NotiData("UpdateDownload", null);
            try
            {
                new DownloadItem().downloadItem(url, file + ".tmp", file, () => data.evParam = file);
            }
            catch (Exception e)
            {
                Debug.LogWarning("下载失败 " + url + " " + e.Message);
            }
            return data;
        }

        /// <summary>
        /// The lock is held only to dequeue, and callbacks run outside it so the worker is never
        /// held up by UI work. The loop drains every result, including ones queued while it runs.
        /// If a callback calls ClearThreadEvent, the queue is emptied and the loop returns.
        /// </summary>
        void Update()
        {
            while (true)
            {
                KeyValuePair<Action<NotiData>, NotiData> result;
                lock (m_lock)
                {
                    if (m_results.Count == 0) return;
                    result = m_results.Dequeue();
                }
                result.Key(result.Value);
            }
        }
    }
}
