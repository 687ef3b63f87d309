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
    internal static partial class Items
    {
    }
}
