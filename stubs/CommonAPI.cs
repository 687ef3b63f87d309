// Stand-in for the CommonAPI library: the submodule attribute and ProtoRegistry's string table.
using System;
using System.Collections.Generic;

namespace CommonAPI
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CommonAPISubmoduleDependency : Attribute
    {
        public string[] Modules { get; }
        public CommonAPISubmoduleDependency(params string[] modules) { Modules = modules; }
    }
}

namespace CommonAPI.Systems
{
    public static class ProtoRegistry
    {
        /// <summary>Registered strings by key: [English, Chinese].</summary>
        public static readonly Dictionary<string, string[]> Strings = new Dictionary<string, string[]>();
        public static void RegisterString(string key, string enTrans, string cnTrans) => Strings[key] = new[] { enTrans, cnTrans };
    }
}
