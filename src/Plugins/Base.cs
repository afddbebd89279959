/*
 * Logging that checks a shared flag set before writing to the Unity console, and a singleton
 * bridge to the native layer that passes the receiver object's name with each call so answers can
 * be routed back to it. Init must run before Instance is used, since Instance is null until then.
 * showConfirm waits on NativeSide.ShowConfirm and then runs exactly one of its two callbacks
 * before it returns.
 */
using System;
using Native;
using UnityEngine;

namespace Zero.Plugins.Base
{
    [Flags]
    public enum LogLevel
    {
        DEBUG = 1,
        INFO = 2,
        WARNING = 4,
        ERROR = 8,
        EXCEPT = 16,
        CRITICAL = 32
    }

    public static class BaseLogger
    {
        /// <summary>
        /// All six flags are on by default; clearing one, e.g. currentLogLevels &amp;=
        /// ~LogLevel.INFO, silences only the matching method.
        /// </summary>
        public static LogLevel currentLogLevels = LogLevel.DEBUG | LogLevel.INFO | LogLevel.WARNING | LogLevel.ERROR | LogLevel.EXCEPT | LogLevel.CRITICAL;

        public static void Info(string format, params object[] args)
        {
            if ((currentLogLevels & LogLevel.INFO) != 0) Debug.Log(Format(format, args));
        }

        public static void Warning(string format, params object[] args)
        {
            if ((currentLogLevels & LogLevel.WARNING) != 0) Debug.LogWarning(Format(format, args));
        }

        public static void Error(string format, params object[] args)
        {
            if ((currentLogLevels & LogLevel.ERROR) != 0) Debug.LogError(Format(format, args));
        }

        static string Format(string format, object[] args)
        {
            // With no arguments the text is printed as given, so a message such as "{0} done" logs
            // literally instead of throwing FormatException.
            return args.Length == 0 ? format : string.Format(format, args);
        }
    }

    /// <summary>与原生平台（Java）交互的代理，原生回调通过UnitySendMessage发到接收对象上</summary>
    public class BaseNativeProxy
    {
        public delegate void showConfirmCallback();

        public static BaseNativeProxy Instance { get; private set; }

        private string _receiverName;

        public static void Init(GameObject receiver)
        {
            Instance = new BaseNativeProxy();
            Instance._receiverName = receiver.name;
        }

        public void CsCallNative(string method, string param, string callbackName)
        {
            NativeSide.Call(_receiverName, method, param, callbackName);
        }

        public void showConfirm(string title, string content, string okText, string cancelText, showConfirmCallback onOk, showConfirmCallback onCancel)
        {
            if (NativeSide.ShowConfirm(title, content, okText, cancelText))
            {
                onOk();
            }
            else
            {
                onCancel();
            }
        }

        public void exit()
        {
            Application.Quit();
        }
    }
}
