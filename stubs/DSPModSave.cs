// Stand-in for the DSPModSave library: the save interface a plug-in implements, its settings
// attribute, and the host's save / load / switch-save calls that go to each saving plug-in.
using System;
using System.IO;

namespace crecheng.DSPModSave
{
    public enum LoadOrder { PreInitialize, Preload, Postload }

    [AttributeUsage(AttributeTargets.Class)]
    public class ModSaveSettings : Attribute { public LoadOrder LoadOrder { get; set; } }

    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }
}

namespace crecheng.DSPModSave
{
    using System.Collections.Generic;
    using BepInEx.Bootstrap;

    /// <summary>The host's side: on save each saving plug-in writes its block (by GUID) to the
    /// mod-save file; on load each reads its own block, and one with no block, or a new game or
    /// another save, gets IntoOtherSave.</summary>
    public static class DSPModSave
    {
        static IEnumerable<(string guid, IModCanSave mod)> Mods()
        {
            foreach (var kv in Chainloader.PluginInfos)
                if (kv.Value.Instance is IModCanSave mod) yield return (kv.Key, mod);
        }

        public static void Save(string path)
        {
            using (var w = new BinaryWriter(File.Create(path)))
                foreach (var (guid, mod) in Mods())
                {
                    var ms = new MemoryStream();
                    using (var bw = new BinaryWriter(ms)) mod.Export(bw);
                    byte[] block = ms.ToArray();
                    w.Write(guid); w.Write(block.Length); w.Write(block);
                }
        }

        public static void Load(string path)
        {
            var blocks = new Dictionary<string, byte[]>();
            using (var r = new BinaryReader(File.OpenRead(path)))
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string guid = r.ReadString();
                    blocks[guid] = r.ReadBytes(r.ReadInt32());
                }
            foreach (var (guid, mod) in Mods())
            {
                if (!blocks.TryGetValue(guid, out var block)) { mod.IntoOtherSave(); continue; }
                using (var br = new BinaryReader(new MemoryStream(block))) mod.Import(br);
            }
        }

        public static void IntoOtherSave() { foreach (var (_, mod) in Mods()) mod.IntoOtherSave(); }
    }
}
