// Stand-in for UnityEngine.Networking: UnityWebRequest loading local files (file://), audio clips from Ogg Vorbis files.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>A request for a URL; only local files (file://) are served.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        /// <summary>Loads the file; the returned operation finishes on the next frame.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = null;
            if (url != null && url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                path = Uri.UnescapeDataString(url.Substring(5)).TrimStart('/');
                if (!(path.Length > 1 && path[1] == ':')) path = "/" + path;
            }
            if (path == null || !File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else
            {
                try
                {
                    downloadHandler?.Receive(path, File.ReadAllBytes(path));
                    result = Result.Success;
                }
                catch (Exception e)
                {
                    result = Result.DataProcessingError;
                    error = e.Message;
                }
            }
            return new UnityWebRequestAsyncOperation { webRequest = this, isDone = true };
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas Unity's releases the request and its download
        /// handler.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>The operation a coroutine yields while a request runs.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    /// <summary>Receives a request's data.</summary>
    public class DownloadHandler
    {
        public byte[] data { get; private set; }

        internal virtual void Receive(string path, byte[] bytes) => data = bytes;
    }

    /// <summary>Makes an AudioClip from the received file.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        /// <summary>
        /// The URI and audio type are ignored here; the clip is always built from the file name and
        /// the Ogg length, whereas Unity decodes the file according to the given audio type.
        /// </summary>
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { }

        public AudioClip audioClip { get; private set; }

        internal override void Receive(string path, byte[] bytes)
        {
            base.Receive(path, bytes);
            audioClip = new AudioClip(Path.GetFileNameWithoutExtension(path), OggLength(bytes));
        }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;

        /// <summary>Length in seconds: last Ogg page's granule position over the Vorbis sample rate.</summary>
        private static float OggLength(byte[] b)
        {
            int rate = 0;
            for (int i = 0; i + 16 < b.Length && i < 512; i++)
                if (b[i] == 1 && b[i + 1] == (byte)'v' && b[i + 2] == (byte)'o' && b[i + 3] == (byte)'r') { rate = BitConverter.ToInt32(b, i + 12); break; }
            for (int i = b.Length - 14; i >= 0 && rate > 0; i--)
                if (b[i] == (byte)'O' && b[i + 1] == (byte)'g' && b[i + 2] == (byte)'g' && b[i + 3] == (byte)'S')
                    return BitConverter.ToInt64(b, i + 6) / (float)rate;
            return 0f;
        }
    }

    /// <summary>Requests for media files.</summary>
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
    }
}
