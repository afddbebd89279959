// The start: does the engine's part (builds the driver scene and runs frames until Application.Quit).
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    public static void Main(string[] args)
    {
        BuildDriverScene(args);
        while (Application.RunFrame())
        {
            Thread.Sleep(1000 / Application.targetFrameRate);
        }
    }

    /// <summary>The driver scene: "Driver" with the Driver component, its child "UDriverRoot" (canvas) and that one's "PreBG"; fields from name=value arguments.</summary>
    public static void BuildDriverScene(string[] args)
    {
        GameObject driverGO = new GameObject("Driver");
        driverGO.SetActive(false);
        Driver driver = driverGO.AddComponent<Driver>();
        GameObject root = new GameObject("UDriverRoot", typeof(RectTransform), typeof(CanvasScaler));
        root.transform.SetParent(driverGO.transform);
        new GameObject("PreBG", typeof(RectTransform)).transform.SetParent(root.transform);
        driver.uDriverRoot = root;
        driver.isLoadDll = true;
        foreach (string arg in args)
        {
            string[] pair = arg.Split('=');
            var field = typeof(Driver).GetField(pair[0]);
            if (field == null) throw new ArgumentException("Driver has no field " + pair[0]);
            field.SetValue(driver, Convert.ChangeType(pair[1], field.FieldType));
        }
        driverGO.SetActive(true);
    }
}
