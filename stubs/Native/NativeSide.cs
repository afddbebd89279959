// Stand-in for the native (Java) side of the app: answers "checkAppReady" as UnitySendMessage would, and shows its confirm dialog on the console.
using System;
using UnityEngine;

namespace Native
{
    public static class NativeSide
    {
        public static void Call(string receiverName, string method, string param, string callbackName)
        {
            if (method == "checkAppReady")
            {
                GameObject.Find(receiverName).SendMessage(callbackName, param);
            }
            else
            {
                Debug.LogWarning("NativeSide: unknown method " + method);
            }
        }

        /// <summary>"1" picks okText; anything else, or no input, picks cancelText.</summary>
        public static bool ShowConfirm(string title, string content, string okText, string cancelText)
        {
            Console.WriteLine("{0}\n{1}\n1) {2}  2) {3}", title, content, okText, cancelText);
            return Console.ReadLine() == "1";
        }
    }
}
