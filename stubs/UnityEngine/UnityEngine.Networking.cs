// Stand-in for Unity's UnityWebRequest (namespace UnityEngine.Networking): a real HTTP GET.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        private string url;

        public int timeout { get; set; }
        /// <summary>无应答或超时</summary>
        public bool isError { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest { url = uri }; }

        public AsyncOperation Send() { return new AsyncOperation(Receive()); }

        private async Task Receive()
        {
            using CancellationTokenSource cts = new CancellationTokenSource();
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            try { downloadHandler.text = await (await WWW.Send(url, cts.Token)).Content.ReadAsStringAsync(cts.Token); }
            catch (Exception) { isError = true; }
        }

        /// <summary>
        /// Does nothing here. Unity's Dispose frees the request's resources.
        /// </summary>
        public void Dispose() { }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }
}
