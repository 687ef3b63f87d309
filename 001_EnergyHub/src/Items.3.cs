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
    internal static partial class Items {

        // ---- 共用的物品查询（异常兜底，查不到时返回默认值） ----------------

        private static bool Matches(string name, string key) {
            // Case-insensitive substring match, so "Lens" also hits any longer name containing it.
            return name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
