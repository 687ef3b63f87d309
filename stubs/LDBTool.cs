// Stand-in for the LDBTool library: plug-ins queue protos before the game's tables are built;
// when the game's preload ends (VFPreload.InvokeOnLoadWorkEnded) they join LDB's tables and
// PostAddDataAction fires.
using System;
using System.Collections.Generic;

namespace xiaoye97
{
    public static class LDBTool
    {
        static readonly List<Proto> _queued = new List<Proto>();
        public static Action PostAddDataAction;

        public static void PreAddProto(Proto proto) => _queued.Add(proto);

        /// <summary>Adds the queued protos to LDB's tables, then fires PostAddDataAction.</summary>
        internal static void AddQueued()
        {
            foreach (var p in _queued)
            {
                if (p is ItemProto item) LDB.items.Add(item);
                else if (p is RecipeProto recipe) LDB.recipes.Add(recipe);
                else if (p is ModelProto model) LDB.models.Add(model);
                else if (p is TechProto tech) LDB.techs.Add(tech);
            }
            _queued.Clear();
            PostAddDataAction?.Invoke();
        }
    }
}
