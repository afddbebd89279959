// Stand-in for the Unity engine, not the engine: behaviours, coroutines and the frame that Application.RunFrame runs, by Unity's rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Action> endOfFrame = new List<Action>();
        internal static int frameCount;
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal void Awaken()
        {
            if (awoken) return;
            awoken = true;
            behaviours.Add(this);
            Call("Awake");
        }

        void Call(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                if (method != null) method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        /// <summary>一帧：Start、Update、协程，帧末的WaitForEndOfFrame与销毁</summary>
        internal static void RunFrame()
        {
            frameCount++;
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                // Only the object's own flag is checked, not its parents', unlike Unity's
                // activeInHierarchy.
                if (!behaviour.destroyed && !behaviour.started && behaviour.gameObject.activeSelf)
                {
                    behaviour.started = true;
                    behaviour.Call("Start");
                }
            }
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                // Update runs even while the GameObject is inactive, unlike Unity, which skips
                // inactive objects.
                if (!behaviour.destroyed && behaviour.started) behaviour.Call("Update");
            }
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutine.done && !(coroutine.wait is WaitForEndOfFrame) && coroutine.IsReady) coroutine.Step();
            }
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutine.done && coroutine.wait is WaitForEndOfFrame) coroutine.Step();
            }
            while (endOfFrame.Count > 0)
            {
                Action action = endOfFrame[0];
                endOfFrame.RemoveAt(0);
                action();
            }
            coroutines.RemoveAll(c => c.done);
            behaviours.RemoveAll(b => b.destroyed);
        }
    }

    public sealed class Coroutine
    {
        readonly MonoBehaviour _owner;
        readonly IEnumerator _routine;
        internal object wait;
        internal bool done;
        int _frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        internal bool IsReady
        {
            get
            {
                if (wait is Coroutine) return ((Coroutine)wait).done;
                if (wait is AsyncOperation) return ((AsyncOperation)wait).isDone;
                if (wait is WWW) return ((WWW)wait).isDone;
                return _frame < MonoBehaviour.frameCount;
            }
        }

        /// <summary>运行到下一个yield；异常只结束本协程，对象销毁后协程停止</summary>
        internal void Step()
        {
            try
            {
                // Deactivating the GameObject does not stop its coroutines here, unlike Unity,
                // where SetActive(false) stops them.
                done = _owner.destroyed || !_routine.MoveNext();
                wait = done ? null : _routine.Current;
                _frame = MonoBehaviour.frameCount;
                if (wait is IEnumerator) wait = _owner.StartCoroutine((IEnumerator)wait);
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogError(e);
            }
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>场景文件不存在：卸下未DontDestroyOnLoad的根对象，新场景只有一个Main Camera</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            foreach (GameObject go in GameObject.world.ToArray())
            {
                if (go.transform.parent == null && !go.keep) Object.DestroyImmediate(go);
            }
            new GameObject("Main Camera", typeof(Camera));
            // Done at once and no scene file is read, unlike Unity, where the named scene loads
            // over later frames.
            return new AsyncOperation { isDone = true };
        }
    }
}
