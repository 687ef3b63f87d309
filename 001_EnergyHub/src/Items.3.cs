using System;
using System.Collections.Generic;
using UnityEngine;

namespace EnergyHub {
    /// <summary>
    /// 启动时按名称查找几件"消耗品"：
    ///   信息矩阵 = 名称含 "信息矩阵"（默认 6004）
    ///   引力矩阵 = 名称含 "引力矩阵"（默认 6005）
    ///   透镜组   = 名称含 "透镜"（优先暗雾透镜 1211，其次引力透镜 1209）
    ///
    /// 须在 LDB.items 已载入后扫描。
    /// 未命中时隔若干帧重试，重试用尽后保留默认值。
    /// </summary>
    internal static class Items {
        public const int DarkFogLens = 1211;
        public const int GravityLens = 1209;

        public static int InformationMatrix = 6004;
        public static int GravitonMatrix = 6005;
        public static int Warper = 1210;

        /// <summary>透镜组，顺序即优先级（暗雾 1211 ＞ 引力 1209 等）</summary>
        public static readonly List<int> Lenses = new List<int>();

        /// <summary>
        /// Used by Candidates only while Lenses is empty, so callers always get a non-empty list
        /// even before a scan succeeds.
        /// </summary>
        private static readonly List<int> Fallback = new List<int>(2) { DarkFogLens, GravityLens };
        public static List<int> Candidates => Lenses.Count > 0 ? Lenses : Fallback;
        public static int PrimaryLens => Lenses.Count > 0 ? Lenses[0] : DarkFogLens;

        public static bool IsLens(int itemId) {
            if (itemId <= 0) return false;
            if (itemId == DarkFogLens || itemId == GravityLens) return true;
            return Lenses.Contains(itemId);
        }

        /// <summary>信息页透镜行标签（有多于一种透镜时加 +n）</summary>
        public static string LensLabel {
            get {
                if (Lenses.Count == 0) return Name(DarkFogLens);
                // When the dark fog lens leads, no "+n" is shown; otherwise a single lens shows
                // its name and several show e.g. "name +2" for three lenses.
                if (Lenses[0] == DarkFogLens || Lenses.Count == 1)
                    return Name(Lenses[0]);
                return Name(Lenses[0]) + " +" + (Lenses.Count - 1);
            }
        }

        public static string Summary { get; private set; } = "未解析";

        private static bool _done;
        private static int _tries;
        /// <summary>
        /// Starts at -1000 so the first call scans at once instead of waiting 20 frames.
        /// </summary>
        private static int _lastTryFrame = -1000;

        public static void Resolve() {
            if (_done) return;
            // 未命中时不必每帧都扫；拉长重试间隔
            if (Time.frameCount - _lastTryFrame < 20) return;
            _lastTryFrame = Time.frameCount;

            ItemProto[] arr;
            try {
                // Item data may not be loaded yet; returning without touching _tries keeps the
                // retry budget for real scans.
                if (LDB.items == null || LDB.items.dataArray == null) return;
                arr = LDB.items.dataArray;
                if (arr.Length == 0) return;
            } catch {
                return;
            }

            int scanIm = -1, scanGm = -1;
            var scanLenses = new List<int>(4);

            for (int i = 0; i < arr.Length; i++) {
                ItemProto p = arr[i];
                if (p == null || p.ID <= 0) continue;
                string name;
                try { name = p.name; } catch { continue; }
                if (string.IsNullOrEmpty(name)) continue;
                name = name.Trim();
                if (name.Length == 0) continue;

                // Only the first match wins; continue keeps a matrix whose name also contains a
                // lens keyword out of the lens list.
                if (scanIm < 0 && (Matches(name, "信息矩阵") || Matches(name, "Information Matrix"))) {
                    scanIm = p.ID;
                    continue;
                }
                if (scanGm < 0 && (Matches(name, "引力矩阵") || Matches(name, "Graviton Matrix"))) {
                    scanGm = p.ID;
                    continue;
                }
                if (Matches(name, "透镜") || Matches(name, "Lens")) {
                    if (!scanLenses.Contains(p.ID)) scanLenses.Add(p.ID);
                }
            }

            // 组合成一套新列表再整体替换，避免 UI 读到半成品
            var newLenses = new List<int>(8);
            // The two known lenses go first whenever they exist, so PrimaryLens prefers 1211, then
            // 1209, regardless of scan order.
            bool haveDark = Exists(DarkFogLens);
            bool haveGrav = Exists(GravityLens);
            if (haveDark) newLenses.Add(DarkFogLens);
            if (haveGrav) newLenses.Add(GravityLens);
            scanLenses.Sort();   // 同组按 ID 排序
            for (int i = 0; i < scanLenses.Count; i++)
                if (!newLenses.Contains(scanLenses[i])) newLenses.Add(scanLenses[i]);

            // A miss on the gravity matrix alone does not count as incomplete, because its default
            // ID is still usable.
            bool incomplete = newLenses.Count == 0 && scanIm < 0;
            // With scans at least 20 frames apart, 600 tries means about 12000 frames before
            // giving up and keeping the defaults.
            if (incomplete && ++_tries < 600) return;

            if (scanIm > 0) InformationMatrix = scanIm;
            if (scanGm > 0) GravitonMatrix = scanGm;
            // Lenses is replaced in one step after the scan, and Resolve never runs again once
            // _done is set.
            Lenses.Clear();
            if (newLenses.Count > 0) Lenses.AddRange(newLenses);
            _done = true;

            var sb = new System.Text.StringBuilder();
            sb.Append("信息矩阵=").Append(InformationMatrix).Append('(').Append(Name(InformationMatrix)).Append(')');
            sb.Append(" 引力矩阵=").Append(GravitonMatrix).Append('(').Append(Name(GravitonMatrix)).Append(')');
            sb.Append(" 空间翘曲器=").Append(Warper).Append('(').Append(Name(Warper)).Append(')');
            sb.Append(" 透镜组=").Append(Lenses.Count);
            for (int i = 0; i < Lenses.Count; i++)
                sb.Append(" #").Append(Lenses[i]).Append('(').Append(Name(Lenses[i])).Append(')');
            if (Lenses.Count == 0) sb.Append(" 兜底=").Append(DarkFogLens).Append('(').Append(Name(DarkFogLens)).Append(')');
            Summary = sb.ToString();
            Plugin.Log.LogInfo("[物品] " + Summary);
        }

        private static bool Exists(int itemId) {
            try {
                ItemProto p = LDB.items.Select(itemId);
                return p != null && p.ID == itemId;
            } catch { }
            return false;
        }

        // ---- 共用的物品查询（异常兜底，查不到时返回默认值） ----------------

        private static bool Matches(string name, string key) {
            // Case-insensitive substring match, so "Lens" also hits any longer name containing it.
            return name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns "?" when the item is missing or the table is not ready, so UI text never gets
        /// null.
        /// </summary>
        public static string Name(int itemId) {
            try {
                ItemProto p = LDB.items.Select(itemId);
                if (p != null && !string.IsNullOrEmpty(p.name)) return p.name;
            } catch { }
            return "?";
        }

        public static Sprite Icon(int itemId) {
            try {
                ItemProto p = LDB.items.Select(itemId);
                if (p != null) return p.iconSprite;
            } catch { }
            return null;
        }
    }
}
