// Stand-in for the Unity engine, not the engine: WWW downloads for real (http via HttpClient, file:// from disk); AssetBundle, Texture2D and UI are plain stand-ins.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW
    {
        static readonly HttpClient _client = new HttpClient();
        volatile bool _isDone;

        public string url { get; private set; }
        public byte[] bytes { get; private set; }
        public string error { get; private set; }
        /// <summary>
        /// progress stays 0 until the download ends and then jumps to 1, unlike Unity's WWW, which
        /// reports progress while data arrives.
        /// </summary>
        public float progress { get; private set; }

        public bool isDone
        {
            get { return _isDone; }
        }

        public string text
        {
            get { return bytes == null ? string.Empty : Encoding.UTF8.GetString(bytes); }
        }

        public WWW(string url, byte[] postData = null)
        {
            this.url = url;
            Task.Run(async delegate()
            {
                try
                {
                    Uri uri = new Uri(url);
                    bytes = uri.IsFile ? File.ReadAllBytes(uri.LocalPath) : postData == null ? await _client.GetByteArrayAsync(uri)
                        : await (await _client.PostAsync(uri, new ByteArrayContent(postData))).EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
                progress = 1;
                _isDone = true;
            });
        }
    }

    /// <summary>替身的包格式：第一行是主对象名，其后每行一个组件类型全名（代替引擎生成的prefab）</summary>
    public class AssetBundle
    {
        public Object mainAsset { get; private set; }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            string[] lines = Encoding.UTF8.GetString(binary).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            GameObject go = new GameObject(lines[0]);
            go.SetActive(false);
            GameObject.world.Remove(go);//资源不在场景中
            for (int i = 1; i < lines.Length; i++)
            {
                Type type = null;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) type = type ?? assembly.GetType(lines[i].Trim());
                go.AddComponent(type);
            }
            return new AssetBundle { mainAsset = go };
        }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
        }

        /// <summary>替身不解码图片</summary>
        public bool LoadImage(byte[] data)
        {
            // Any non-null array gives true here, unlike Unity, which returns false when the bytes
            // are not a PNG or JPG image.
            return data != null;
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Component
    {
        public float matchWidthOrHeight;
    }

    public class RawImage : Component
    {
        public Texture2D texture;
    }

    /// <summary>替身唯一的"屏幕"：每个新值写到控制台</summary>
    public class Slider : Component
    {
        float _value;

        public float value
        {
            get { return _value; }
            set
            {
                _value = value;
                Debug.Log("Slider: " + value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
