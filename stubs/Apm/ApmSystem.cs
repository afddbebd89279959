// Stand-in for the client of the outside APM reporting service: each report is written to the log.
using UnityEngine;

namespace Zero.Plugins.Utils.LogRespondData
{
    public static class ApmSystem
    {
        public static void Send(LogRespondData code, string content)
        {
            Debug.Log(string.Format("APM {0}({1}): {2}", code, (int)code, content));
        }
    }
}
