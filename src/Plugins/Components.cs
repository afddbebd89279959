/*
 * A plain data component: a public GameObject list, empty by default, with no behaviour.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zero.Plugins.Components
{
    /// <summary>GameStartData中的对象列表，游戏启动时逐个实例化</summary>
    public class AssetList : MonoBehaviour
    {
        public List<GameObject> list = new List<GameObject>();
    }
}
