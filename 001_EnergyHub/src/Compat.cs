using System;
using System.Linq;
using UnityEngine;

namespace EnergyHub
{
    public static partial class Compat
    {
        private static bool HasAssembly(string name)
        {
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                // An exact, case-sensitive match on the simple assembly name.
                if (asms[i] != null && asms[i].GetName().Name == name) return true;
            }
            return false;
        }
    }
}
