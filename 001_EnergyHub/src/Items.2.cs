using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace EnergyHub
{
    /// <summary>
    /// 物品 ID 解析工具。
    ///
    /// 按物品 Name 关键字匹配信息矩阵、引力矩阵与各类透镜（中英文名）；
    /// 解析失败时使用写死的兜底 ID。LDB 全部加载完成后才能访问。
    /// </summary>
    internal static class Items
    {
        // —— 兜底 ID（Name 解析失败时使用）——
        public static int InformationMatrix = 6004;        // 信息矩阵
        public static int GravitonMatrix    = 6005;        // 引力矩阵
        public static int Warper            = 1210;        // 空间翘曲器
        public const int DarkFogLens = 1211;               // 首选透镜
        public const int GravityLens = 1209;               // 引力透镜

        public static readonly List<int> Lenses = new List<int>();                 // 建筑消耗候选集合
        private static readonly List<int> Fallback = new List<int> { DarkFogLens, GravityLens };

        /// <summary>
        /// This returns the live list itself, not a copy, so callers see later changes to it.
        /// </summary>
        public static List<int> Candidates
        {
            get { return (Lenses.Count > 0) ? Lenses : Fallback; }
        }

        public static int PrimaryLens
        {
            get { return Lenses.Count > 0 ? Lenses[0] : DarkFogLens; }
        }

        public static bool IsLens(int itemId)
        {
            if (itemId <= 0) return false;
            // The two fixed IDs count as lenses even before Resolve runs or when they were not
            // found.
            if (itemId == DarkFogLens || itemId == GravityLens) return true;
            return Lenses.Contains(itemId);
        }

        // 窗口提示用：「透镜名」或「透镜名 +2」
        public static string LensLabel
        {
            get
            {
                if (Lenses.Count == 0) return Name(DarkFogLens);
                // When DarkFogLens leads, only its name is shown, with no count. Example: {1209,
                // 2001, 2002} gives "name(1209) +2", but {1211, 1209} gives just "name(1211)".
                if (Lenses[0] == DarkFogLens || Lenses.Count == 1) return Name(Lenses[0]);
                return Name(Lenses[0]) + " +" + (Lenses.Count - 1);
            }
        }

        public static string Summary { get; private set; } = "未解析";

        private static bool _done;
        private static int _tries;
        private static int _lastTryFrame = -1000;

        /// <summary>幂等解析：成功后不再重复扫描；LDB 未就绪时每 20 帧重试一次。</summary>
        public static void Resolve()
        {
            if (_done) return;
            // The 20-frame throttle keeps retries cheap while LDB is not ready. Because
            // _lastTryFrame starts at -1000, the very first call always scans.
            if (Time.frameCount - _lastTryFrame < 20) return;
            _lastTryFrame = Time.frameCount;

            ItemProto[] arr;
            try
            {
                if (LDB.items == null || LDB.items.dataArray == null) return;
                arr = LDB.items.dataArray;
                if (arr.Length == 0) return;
            }
            catch { return; }

            int foundInfo = -1;
            int foundGrav = -1;
            var foundLenses = new List<int>(4);

            for (int i = 0; i < arr.Length; i++)
            {
                ItemProto p = arr[i];
                if (p == null || p.ID <= 0) continue;
                string n;
                try { n = p.name; } catch { continue; }
                if (string.IsNullOrEmpty(n)) continue;
                n = n.Trim();
                if (n.Length == 0) continue;

                // Each matrix takes the first matching item in array order. The continue keeps a
                // matrix item from also being collected as a lens.
                if (foundInfo < 0)
                {
                    if (Hit(n, "信息矩阵") || Hit(n, "Information Matrix")) { foundInfo = p.ID; continue; }
                }
                if (foundGrav < 0)
                {
                    if (Hit(n, "引力矩阵") || Hit(n, "Graviton Matrix")) { foundGrav = p.ID; continue; }
                }
                // 名称含「透镜」/「Lens」的物品都作为候选透镜。
                if (Hit(n, "透镜") || Hit(n, "Lens"))
                {
                    if (!foundLenses.Contains(p.ID)) foundLenses.Add(p.ID);
                }
            }

            var resolved = new List<int>(foundLenses.Count + 2);
            // The order is fixed: DarkFogLens first if it exists, then GravityLens, then the other
            // hits sorted by ID with duplicates dropped. PrimaryLens relies on index 0.
            bool forceDarkFog = Exists(DarkFogLens);
            bool gravFound = Exists(GravityLens);
            if (forceDarkFog) resolved.Add(DarkFogLens);
            if (gravFound) resolved.Add(GravityLens);
            foundLenses.Sort();
            for (int i = 0; i < foundLenses.Count; i++)
                if (!resolved.Contains(foundLenses[i])) resolved.Add(foundLenses[i]);

            // Short-circuiting means _tries only grows when nothing at all was found. After 600
            // such tries, about 12000 frames at the 20-frame throttle, the fallback IDs are
            // accepted and _done is set.
            if (resolved.Count == 0 && foundInfo < 0 && ++_tries < 600)
                return;   // 可能 LDB 还没完全加载，下次再试（最多 600 次）

            // Only IDs greater than 0 replace the fallback values, so a failed lookup keeps the
            // hard-coded ID.
            if (foundInfo > 0) InformationMatrix = foundInfo;
            if (foundGrav > 0) GravitonMatrix = foundGrav;
            // If nothing resolved, Lenses stays empty and Candidates keeps returning Fallback.
            Lenses.Clear();
            if (resolved.Count > 0) Lenses.AddRange(resolved);

            _done = true;

            var sb = new StringBuilder();
            sb.Append("信息矩阵=").Append(InformationMatrix).Append('(').Append(Name(InformationMatrix)).Append(')');
            sb.Append(" 引力矩阵=").Append(GravitonMatrix).Append('(').Append(Name(GravitonMatrix)).Append(')');
            sb.Append(" 空间翘曲器=").Append(Warper).Append('(').Append(Name(Warper)).Append(')');
            sb.Append(" 透镜组=").Append(Lenses.Count);
            for (int i = 0; i < Lenses.Count; i++)
                sb.Append(" #").Append(Lenses[i]).Append('(').Append(Name(Lenses[i])).Append(')');
            if (Lenses.Count == 0)
                sb.Append(" 兜底=").Append(DarkFogLens).Append('(').Append(Name(DarkFogLens)).Append(')');
            Summary = sb.ToString();
            Plugin.Log.LogInfo("[物品] " + Summary);
        }

        private static bool Exists(int itemId)
        {
            // The returned proto must carry the requested ID; a hit on a different entry does not
            // count as existing.
            try { var p = LDB.items.Select(itemId); return p != null && p.ID == itemId; }
            catch { }
            return false;
        }

        private static bool Hit(string name, string key)
        {
            return name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string Name(int itemId)
        {
            try { var p = LDB.items.Select(itemId); if (p != null && !string.IsNullOrEmpty(p.name)) return p.name; }
            catch { }
            return "?";
        }

        public static Sprite Icon(int itemId)
        {
            try { var p = LDB.items.Select(itemId); if (p != null) return p.iconSprite; }
            catch { }
            return null;
        }
    }
}
