using System;
using UnityEngine;
using UnityEngine.UI;

namespace EnergyHub
{
    /// <summary>外观：从原版「能量枢纽」窗口抓取贴图与配色，抓不到就用内置配色。</summary>
    internal static partial class Skin
    {
        private static bool _loaded;
    }
}
