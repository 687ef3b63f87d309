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
