/*
 * Loading-screen parts: a singleton that drives a Slider and keeps the last progress value so one
 * set before the view exists is applied in Init, and a lazily created background image that loads
 * its texture in a coroutine and moves itself behind the other children of a parent. The texture
 * appears only after the load finishes, some frames after Init or Reload.
 */
using UnityEngine;
using UnityEngine.UI;
using Zero.Plugins.Base;
using Zero.Plugins.Utils;

namespace Zero.Plugins.UI
{
    /// <summary>driver加载界面：进度条（0到100）</summary>
    public class DriverLoadView
    {
        public static readonly DriverLoadView Instance = new DriverLoadView();

        private GameObject _view;
        private Slider _slider;
        private float _progress;

        /// <summary>界面加载前设置的进度在此显示</summary>
        public void Init(GameObject view)
        {
            _view = view;
            _slider = view.GetComponent<Slider>();
            SetProgress(_progress);
        }

        public void SetParent(RectTransform parent)
        {
            _view.transform.SetParent(parent);
        }

        public void SetProgress(float progress)
        {
            _progress = progress;
            // Maps 0..100 to the slider's 0..1, e.g. 45 gives 0.45; with no view or no Slider the
            // value is only stored.
            if (_slider != null) _slider.value = progress / 100;
        }

        public void Destroy()
        {
            Object.Destroy(_view);
        }
    }

    /// <summary>加载界面的背景图</summary>
    public class CommonBG : MonoBehaviour
    {
        private static CommonBG _instance;

        public static CommonBG Instance
        {
            get
            {
                // Created on first use; since a destroyed object compares equal to null, a
                // destroyed background is replaced by a new one.
                if (_instance == null)
                {
                    _instance = new GameObject("CommonBG", typeof(RectTransform), typeof(RawImage)).AddComponent<CommonBG>();
                }
                return _instance;
            }
        }

        public void Init(string filePath)
        {
            Reload(filePath);
        }

        /// <summary>作为第一个子节点放到界面下，显示在界面之后</summary>
        public void AddBG(Transform parent)
        {
            transform.SetParent(parent);
            transform.SetAsFirstSibling();
        }

        public void Reload(string filePath)
        {
            StartCoroutine(SimpleLoader.LoadBytes(filePath, delegate(object obj)
            {
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image.
                Texture2D texture = new Texture2D(2, 2);
                if (texture.LoadImage(SimpleLoader.GetBytes(obj)))
                {
                    gameObject.GetComponent<RawImage>().texture = texture;
                }
                else
                {
                    BaseLogger.Error("背景图加载失败 {0}", filePath);
                }
            }, null, true));
        }
    }
}
