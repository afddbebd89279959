// Stands for the game that the driver loads: its main component, which the driver adds to the main camera.
using UnityEngine;

namespace MMO
{
    public class UMain : MonoBehaviour
    {
        void Start()
        {
            Debug.Log("MMO.UMain started");
            Application.Quit();
        }
    }
}
