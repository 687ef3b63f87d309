using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace EnergyHub
{
    public static partial class Compat
    {
    }
}
