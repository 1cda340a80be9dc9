// Stand-in for the Unity engine (namespace UnityEngine): only the members that src/, host/ and
// tests call, plus FrameLoop, which runs the scene a frame at a time as the player does. Nothing
// is drawn; WWW does a real HTTP GET.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FrameLoop.Live().OfType<T>().FirstOrDefault();
        }

        // 只有一个场景，没有要卸载的
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            FrameLoop.scene.Add(this);
            // Every object gets a RectTransform here, while in Unity only UI objects have one.
            transform = AddComponent<RectTransform>();
        }

        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        /// <summary>
        /// Only the flag changes. No OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component
        {
            T component = Activator.CreateInstance<T>();
            component.gameObject = this;
            components.Add(component);
            // Awake runs at once even on an inactive object. Unity delays Awake until the object
            // is first active.
            FrameLoop.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        // 原生插件就是这样把消息送到脚本的
        public void SendMessage(string methodName, object value)
        {
            // A method that no component has is skipped silently. Unity's SendMessage logs an
            // error by default when there is no receiver.
            foreach (Component component in components.ToList())
                FrameLoop.Call(component, methodName, value);
        }
    }

    public class Component : Object
    {
        internal bool started;
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine) { FrameLoop.StartCoroutine(routine); }
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parent;

        public Vector3 localPosition { get; set; }

        /// <summary>
        /// Only direct children are searched, by exact name. Unity's Find also accepts paths such
        /// as "a/b".
        /// </summary>
        public Transform Find(string name) { return children.FirstOrDefault(c => c.gameObject.name == name); }

        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Rect rect { get { return new Rect { width = sizeDelta.x }; } }
    }

    /// <summary>
    /// 帧循环（不是 Unity 的接口）：宿主和测试用它一帧一帧地跑场景。
    /// 每帧：新组件的 Start、FixedUpdate、Update，然后协程，最后等帧末的协程。
    /// </summary>
    public static class FrameLoop
    {
        private class Routine
        {
            public IEnumerator body;
            public int frame;
        }

        internal static readonly List<GameObject> scene = new List<GameObject>();
        private static readonly List<Routine> routines = new List<Routine>();
        private static int frameCount;

        /// <summary>Application.Quit 被调用过</summary>
        public static bool quit { get; internal set; }

        public static void Step()
        {
            frameCount++;
            foreach (Component c in Live().Where(c => !c.started))
            {
                c.started = true;
                Call(c, "Start");
            }
            // FixedUpdate runs exactly once per Step. Unity runs it zero or more times per frame,
            // depending on its fixed timestep.
            foreach (Component c in Live()) Call(c, "FixedUpdate");
            foreach (Component c in Live()) Call(c, "Update");
            foreach (Routine r in routines.ToList())
            {
                object wait = r.body.Current;
                bool waiting = wait is WaitForEndOfFrame || (wait == null && r.frame == frameCount)
                    || (wait is YieldInstruction y && y.keepWaiting);
                if (!waiting) Advance(r);
            }
            foreach (Routine r in routines.Where(r => r.body.Current is WaitForEndOfFrame).ToList()) Advance(r);
        }

        /// <summary>清空场景：每个组件收到 OnDestroy，协程全部停止</summary>
        public static void Reset()
        {
            foreach (Component c in scene.SelectMany(g => g.components).ToList()) Call(c, "OnDestroy");
            scene.Clear();
            routines.Clear();
            quit = false;
        }

        internal static List<Component> Live()
        {
            return scene.Where(g => g.activeSelf).SelectMany(g => g.components)
                .Where(c => !(c is Behaviour b) || b.enabled).ToList();
        }

        // 脚本里的异常记下来，循环照常进行，和 Unity 一样
        internal static void Call(Component c, string method, params object[] args)
        {
            MethodInfo m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) return;
            try { m.Invoke(c, m.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        internal static void StartCoroutine(IEnumerator body)
        {
            Routine r = new Routine { body = body };
            routines.Add(r);
            Advance(r);
        }

        private static void Advance(Routine r)
        {
            try
            {
                if (r.body.MoveNext())
                {
                    r.frame = frameCount;
                    return;
                }
            }
            catch (Exception e) { Debug.LogError(e); }
            routines.Remove(r);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float width;
    }

    public static class Mathf
    {
        /// <summary>
        /// Math.Clamp throws when min is greater than max. Unity's Mathf.Clamp never throws.
        /// </summary>
        public static float Clamp(float value, float min, float max) { return Math.Clamp(value, min, max); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("[warning] " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("[error] " + message); }
    }

    public enum RuntimePlatform { LinuxPlayer, Android, IPhonePlayer }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    /// <summary>platform、internetReachability、persistentDataPath 由宿主和测试设置</summary>
    public static class Application
    {
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static string persistentDataPath { get; set; }
        /// <summary>
        /// Only the flag is set, and code keeps running until the host checks it. No
        /// OnApplicationQuit is sent, unlike Unity.
        /// </summary>
        public static void Quit() { FrameLoop.quit = true; }
    }

    /// <summary>存在 persistentDataPath 下的文件里，下次启动还记得</summary>
    public static class PlayerPrefs
    {
        private static string file;
        private static Dictionary<string, string> prefs;

        private static Dictionary<string, string> Prefs
        {
            get
            {
                string path = Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
                if (path != file)
                {
                    file = path;
                    prefs = File.Exists(path)
                        ? File.ReadAllLines(path).Select(l => l.Split('\t', 2)).ToDictionary(p => p[0], p => p[1])
                        : new Dictionary<string, string>();
                }
                return prefs;
            }
        }

        private static void Set(string key, string value)
        {
            Prefs[key] = value;
            Directory.CreateDirectory(Application.persistentDataPath);
            // Every set rewrites the whole file at once. Unity keeps changes in memory until
            // PlayerPrefs.Save or quit.
            File.WriteAllLines(file, prefs.Select(p => p.Key + "\t" + p.Value));
        }

        public static bool HasKey(string key) { return Prefs.ContainsKey(key); }
        public static string GetString(string key, string defaultValue) { return Prefs.GetValueOrDefault(key, defaultValue); }
        public static void SetString(string key, string value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value.ToString(CultureInfo.InvariantCulture)); }

        public static float GetFloat(string key, float defaultValue)
        {
            // Any stored value is parsed, so a non-number throws FormatException. Unity's GetFloat
            // returns the default for a key that holds a string.
            return Prefs.TryGetValue(key, out string v) ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        }
    }

    public class YieldInstruction
    {
        internal virtual bool keepWaiting { get { return false; } }
    }

    public class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>按真实时间等待</summary>
    public class WaitForSeconds : YieldInstruction
    {
        private readonly DateTime end;
        public WaitForSeconds(float seconds) { end = DateTime.UtcNow.AddSeconds(seconds); }
        internal override bool keepWaiting { get { return DateTime.UtcNow < end; } }
    }

    public class AsyncOperation : YieldInstruction
    {
        private readonly Task task;
        internal AsyncOperation(Task task) { this.task = task; }
        internal override bool keepWaiting { get { return !task.IsCompleted; } }
    }

    public class WWW : YieldInstruction
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly Task<byte[]> download;
        private string m_error;

        public WWW(string url) { download = Get(url); }

        // 和真机一样，没网时请求失败
        internal static Task<HttpResponseMessage> Send(string url, CancellationToken token)
        {
            if (Application.internetReachability == NetworkReachability.NotReachable)
                throw new HttpRequestException("no network");
            return http.GetAsync(url, token);
        }

        private async Task<byte[]> Get(string url)
        {
            try
            {
                HttpResponseMessage response = await Send(url, CancellationToken.None);
                if (response.IsSuccessStatusCode) return await response.Content.ReadAsByteArrayAsync();
                m_error = (int)response.StatusCode + " " + response.ReasonPhrase;
            }
            catch (Exception e) { m_error = e.Message; }
            return new byte[0];
        }

        internal override bool keepWaiting { get { return !download.IsCompleted; } }
        public byte[] bytes { get { return download.Result; } }
        public string text { get { return Encoding.UTF8.GetString(bytes); } }
        public string error { get { return download.IsCompleted ? m_error : null; } }
    }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1;
        /// <summary>
        /// Starts as true with no clip. In Unity, a source without a clip is not playing.
        /// </summary>
        public bool isPlaying { get; private set; } = true;
        public void Stop() { isPlaying = false; }
    }
}
