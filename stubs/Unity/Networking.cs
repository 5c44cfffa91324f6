// Stand-in for UnityEngine.Networking (UnityWebRequest, handlers, WWWForm, UnityWebRequestMultimedia):
// http(s) requests are real, sent with HttpClient in the background and polled through isDone;
// UNITY_URL_REDIRECT ("https://a.example=http://127.0.0.1:8091,...") points named hosts at this
// machine. file:// URLs read the file; audio requests decode WAV (PCM/float) and MP3 (NLayer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));

        public byte[] data => new FormUrlEncodedContent(fields).ReadAsByteArrayAsync().Result;
    }
}

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        internal readonly string url;
        internal readonly AudioType type;
        internal AudioDecoder.Pcm pcm;
        AudioClip clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { this.url = url; type = audioType; }

        public AudioClip audioClip
        {
            get
            {
                if (clip == null && pcm != null)
                {
                    clip = AudioClip.Create(pcm.name, pcm.samples.Length / pcm.channels, pcm.channels, pcm.frequency, false);
                    clip.SetData(pcm.samples, 0);
                }
                return clip;
            }
        }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false });

        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        Task<Response> task;
        bool done;

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var request = new UnityWebRequest(uri, "POST") { uploadHandler = new UploadHandlerRaw(formData.data), downloadHandler = new DownloadHandlerBuffer() };
            request.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
            return request;
        }

        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        /// <summary>
        /// This stub has no check for a request that was already sent: a second call starts another
        /// fetch. Unity throws an InvalidOperationException if a UnityWebRequest is sent twice.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string target = Redirect(url);
            byte[] body = uploadHandler?.data;
            var audio = downloadHandler as DownloadHandlerAudioClip;
            task = Task.Run(() => Fetch(target, body, audio));
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }

        public bool isDone
        {
            get
            {
                if (done || task == null) return done;
                // Simulated time would race ahead of the wall clock, so outside --realtime the frame
                // waits for the answer: every run sees it at the same frame.
                if (!Engine.Realtime) task.Wait();
                if (!task.IsCompleted) return false;
                Response r = task.Result;
                responseCode = r.code;
                error = r.error;
                result = r.result;
                if (downloadHandler != null) downloadHandler.data = r.body;
                if (downloadHandler is DownloadHandlerAudioClip a) a.pcm = r.pcm;
                done = true;
                return true;
            }
        }

        /// <summary>
        /// Empty in this stub. Unity's Dispose releases the request's native resources and, by
        /// default, its upload and download handlers.
        /// </summary>
        public void Dispose()
        {
        }

        class Response
        {
            public Result result = Result.Success;
            public long code;
            public string error;
            public byte[] body;
            public AudioDecoder.Pcm pcm;
        }

        static string Redirect(string url)
        {
            string map = Environment.GetEnvironmentVariable("UNITY_URL_REDIRECT");
            if (string.IsNullOrEmpty(map)) return url;
            foreach (string pair in map.Split(','))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                string from = pair.Substring(0, eq).Trim().TrimEnd('/');
                string to = pair.Substring(eq + 1).Trim().TrimEnd('/');
                if (url.StartsWith(from, StringComparison.OrdinalIgnoreCase)
                    && (url.Length == from.Length || "/?#:".IndexOf(url[from.Length]) >= 0))
                    return to + url.Substring(from.Length);
            }
            return url;
        }

        Response Fetch(string target, byte[] body, DownloadHandlerAudioClip audio)
        {
            var r = new Response();
            try
            {
                if (target.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    string path = FilePath(target);
                    if (path == null)
                        return new Response { result = Result.ConnectionError, error = "Cannot connect to destination host" };
                    r.body = File.ReadAllBytes(path);
                    r.code = 200;
                }
                else
                {
                    using var message = new HttpRequestMessage(new HttpMethod(method), target);
                    if (body != null) message.Content = new ByteArrayContent(body);
                    foreach (var h in headers)
                    {
                        if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            message.Content ??= new ByteArrayContent(new byte[0]);
                            message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(h.Value);
                        }
                        else message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    using HttpResponseMessage response = client.SendAsync(message).Result;
                    r.code = (long)response.StatusCode;
                    r.body = response.Content.ReadAsByteArrayAsync().Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        r.result = Result.ProtocolError;
                        r.error = "HTTP/1.1 " + r.code + " " + response.ReasonPhrase;
                        return r;
                    }
                }
                if (audio != null)
                {
                    r.pcm = AudioDecoder.Decode(r.body, audio.type, Path.GetFileNameWithoutExtension(FilePath(target) ?? new Uri(target).AbsolutePath));
                    if (r.pcm == null)
                    {
                        r.result = Result.DataProcessingError;
                        r.error = "Failed to decode audio";
                    }
                }
            }
            catch (Exception)
            {
                return new Response { result = Result.ConnectionError, error = "Cannot connect to destination host" };
            }
            return r;
        }

        // file:///C:/x, file:///tmp/x and file:////tmp/x (Player.BuildFileURL) all name a local file.
        static string FilePath(string url)
        {
            if (!url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return null;
            string path = url.Substring(5).TrimStart('/');
            if (!(path.Length > 1 && path[1] == ':')) path = "/" + path;
            if (File.Exists(path)) return path;
            string unescaped = Uri.UnescapeDataString(path);
            return File.Exists(unescaped) ? unescaped : null;
        }
    }

    // WAV (PCM 8/16/24/32-bit, float) and MP3 (NLayer) into interleaved float samples.
    internal static class AudioDecoder
    {
        internal class Pcm
        {
            public string name;
            public float[] samples;
            public int channels;
            public int frequency;
        }

        public static Pcm Decode(byte[] bytes, AudioType type, string name)
        {
            if (bytes.Length >= 12 && Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && Encoding.ASCII.GetString(bytes, 8, 4) == "WAVE")
                return Wav(bytes, name);
            if (type == AudioType.MPEG || type == AudioType.UNKNOWN)
                return Mp3(bytes, name);
            return null;
        }

        static Pcm Wav(byte[] b, string name)
        {
            int format = 0, channels = 0, rate = 0, bits = 0;
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data" && channels > 0)
                {
                    int bytesPer = bits / 8;
                    int count = Math.Min(size, b.Length - body) / bytesPer;
                    count -= count % channels;
                    var s = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        int o = body + i * bytesPer;
                        s[i] = format == 3
                            ? (bits == 64 ? (float)BitConverter.ToDouble(b, o) : BitConverter.ToSingle(b, o))
                            : bits switch
                            {
                                8 => (b[o] - 128) / 128f,
                                16 => BitConverter.ToInt16(b, o) / 32768f,
                                24 => ((b[o] | (b[o + 1] << 8) | (b[o + 2] << 16)) << 8 >> 8) / 8388608f,
                                _ => BitConverter.ToInt32(b, o) / 2147483648f,
                            };
                    }
                    return new Pcm { name = name, samples = s, channels = channels, frequency = rate };
                }
                pos = body + size + (size & 1);
            }
            return null;
        }

        static Pcm Mp3(byte[] b, string name)
        {
            try
            {
                using var mp3 = new NLayer.MpegFile(new MemoryStream(b));
                var all = new List<float>();
                var buffer = new float[mp3.SampleRate * mp3.Channels];
                int n;
                while ((n = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    for (int i = 0; i < n; i++) all.Add(buffer[i]);
                if (all.Count == 0) return null;
                return new Pcm { name = name, samples = all.ToArray(), channels = mp3.Channels, frequency = mp3.SampleRate };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
