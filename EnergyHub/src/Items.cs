/*
 * Holds the item ids the hub uses and resolves them against the loaded item table. Resolve is
 * polled and runs at most once every 20 frames. Each run scans item names for the information and
 * graviton matrices and for lenses. It finishes once a lens or the information matrix is found, or
 * on the 600th run that found neither. Until then the default ids stay in place, and Candidates,
 * PrimaryLens and LensLabel fall back to the two built-in lens ids.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace EnergyHub
{
    // 材料
    internal static class Items
    {
        /// <summary>
        /// Defaults that Resolve overwrites only when it finds a matching item.
        /// </summary>
        public static int InformationMatrix = 6004;
        public static int GravitonMatrix = C.GravitonMatrixDefault;
        public static int Warper = 1210;
        public const int DarkFogLens = 1211;
        public const int GravityLens = 1209;

        /// <summary>
        /// Resolved lens ids; they stay empty until Resolve finishes with at least one.
        /// </summary>
        public static readonly List<int> Lenses = new List<int>();
        private static readonly List<int> Fallback = new List<int> { DarkFogLens, GravityLens };

        public static List<int> Candidates
        {
            get { return Lenses.Count > 0 ? Lenses : Fallback; }
        }

        public static int PrimaryLens
        {
            get { return Lenses.Count > 0 ? Lenses[0] : DarkFogLens; }
        }

        /// <summary>
        /// The two built-in ids count as lenses even when Resolve found neither of them.
        /// </summary>
        public static bool IsLens(int itemId)
        {
            if (itemId <= 0) { return false; }
            if (itemId == DarkFogLens || itemId == GravityLens) { return true; }
            return Lenses.Contains(itemId);
        }

        public static string Summary { get; private set; } = "未解析";

        /// <summary>
        /// Example: Lenses [1209, 1400] give the name of 1209 plus " +1", while a list starting
        /// with 1211 shows only that one name.
        /// </summary>
        public static string LensLabel
        {
            get
            {
                if (Lenses.Count == 0) { return Name(DarkFogLens); }
                if (Lenses[0] == DarkFogLens || Lenses.Count == 1) { return Name(Lenses[0]); }
                return Name(Lenses[0]) + " +" + (Lenses.Count - 1);
            }
        }

        private static bool _done;
        private static int _tries;
        /// <summary>
        /// Starting at -1000 lets the first call pass the 20-frame throttle at once.
        /// </summary>
        private static int _lastTryFrame = -1000;

        public static void Resolve()
        {
            if (_done) { return; }
            if (Time.frameCount - _lastTryFrame < 20) { return; }
            _lastTryFrame = Time.frameCount;
            ItemProto[] items;
            try
            {
                if (LDB.items == null || LDB.items.dataArray == null) { return; }
                items = LDB.items.dataArray;
                if (items.Length == 0) { return; }
            }
            catch { return; }
            // When the id chosen by Compat.ItemId exists in the table, it is used and the
            // information matrix is not searched by name.
            int info = Compat.ItemId(6004, 6278);
            int infoId = Exists(info) ? info : -1;
            int gravId = -1;
            List<int> found = new List<int>(4);
            for (int i = 0; i < items.Length; i++)
            {
                ItemProto it = items[i];
                if (it == null || it.ID <= 0) { continue; }
                string raw;
                try { raw = it.name; } catch { continue; }
                if (string.IsNullOrEmpty(raw)) { continue; }
                string n = raw.Trim();
                if (n.Length == 0) { continue; }
                // The first match wins for each matrix, and a matched matrix is not also tested as
                // a lens. Matching is a case-insensitive substring test, so any name containing a
                // key counts.
                if (infoId < 0 && (Hit(n, "信息矩阵") || Hit(n, "Information Matrix"))) { infoId = it.ID; continue; }
                if (gravId < 0 && (Hit(n, "引力矩阵") || Hit(n, "Graviton Matrix"))) { gravId = it.ID; continue; }
                if (Hit(n, "透镜") || Hit(n, "Lens"))
                {
                    if (!found.Contains(it.ID)) { found.Add(it.ID); }
                }
            }
            // Order is 1211 and then 1209 when they exist, then other name matches by ascending id
            // without duplicates. Example: found [1209, 1500, 1300] with both built-ins present
            // gives [1211, 1209, 1300, 1500].
            List<int> lenses = new List<int>(8);
            bool hasDark = Exists(DarkFogLens);
            bool hasGrav = Exists(GravityLens);
            if (hasDark) { lenses.Add(DarkFogLens); }
            if (hasGrav) { lenses.Add(GravityLens); }
            found.Sort();
            for (int i = 0; i < found.Count; i++)
            {
                if (!lenses.Contains(found[i])) { lenses.Add(found[i]); }
            }
            // A graviton match alone doesn't end the retries. Only a lens, the information matrix,
            // or _tries reaching 600 lets Resolve finish with what it has.
            if (lenses.Count == 0 && infoId < 0)
            {
                if (++_tries < 600) { return; }
            }
            // Ids are replaced only when found, so a missing item keeps its default.
            if (infoId > 0) { InformationMatrix = infoId; }
            if (gravId > 0) { GravitonMatrix = gravId; }
            Lenses.Clear();
            if (lenses.Count > 0) { Lenses.AddRange(lenses); }
            _done = true;
            StringBuilder log = new StringBuilder();
            log.Append("信息矩阵=").Append(InformationMatrix).Append('(').Append(Name(InformationMatrix)).Append(')');
            log.Append(" 引力矩阵=").Append(GravitonMatrix).Append('(').Append(Name(GravitonMatrix)).Append(')');
            log.Append(" 空间翘曲器=").Append(Warper).Append('(').Append(Name(Warper)).Append(')');
            log.Append(" 透镜组=").Append(Lenses.Count);
            for (int i = 0; i < Lenses.Count; i++) { log.Append(" #").Append(Lenses[i]).Append('(').Append(Name(Lenses[i])).Append(')'); }
            if (Lenses.Count == 0) { log.Append(" 兜底=").Append(DarkFogLens).Append('(').Append(Name(DarkFogLens)).Append(')'); }
            Summary = log.ToString();
            Plugin.Log.LogInfo("[物品] " + Summary);
        }

        /// <summary>
        /// True only when Select returns a proto carrying that exact id; lookup exceptions count as
        /// missing.
        /// </summary>
        private static bool Exists(int itemId)
        {
            try
            {
                ItemProto p = LDB.items.Select(itemId);
                return p != null && p.ID == itemId;
            }
            catch { }
            return false;
        }

        private static bool Hit(string name, string key)
        {
            return name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns "?" when the id has no proto, has an empty name, or the lookup throws.
        /// </summary>
        public static string Name(int itemId)
        {
            try
            {
                ItemProto p = LDB.items.Select(itemId);
                if (p != null && !string.IsNullOrEmpty(p.name)) { return p.name; }
            }
            catch { }
            return "?";
        }

        /// <summary>
        /// Returns null when the lookup fails or finds no proto.
        /// </summary>
        public static Sprite Icon(int itemId)
        {
            try
            {
                ItemProto p = LDB.items.Select(itemId);
                if (p != null) { return p.iconSprite; }
            }
            catch { }
            return null;
        }
    }
}
