/*
 * Tracks whether the game is a networked session by probing for a loaded NebulaAPI assembly
 * through reflection alone, and by loading a companion assembly from DSPEnergyHub.Nebula.bin next
 * to this plugin. Init runs once at startup. After that, Poll samples the companion's IsActive and
 * IsClient every half second into the public flags, and Broadcast asks the companion to send state
 * only on the host of an active session. Any failure sets _broken, which stops both for the rest
 * of the process and leaves the flags reading single-player. BridgeEnabled is readonly and never
 * assigned, so it holds false, and Init only records HasNebula and sets _broken.
 */
using System;
using System.IO;
using System.Reflection;

namespace EnergyHub {
    /// <summary>
    /// 联机状态桥（反射发现 NebulaAPI）。
    ///
    ///   不引用任何 Nebula 类型，全反射探测：发现 NebulaAPI 程序集后加载
    ///   插件目录下的联机子模块文件 DSPEnergyHub.Nebula.bin。
    ///   没装 Nebula、子模块缺失或联机桥关闭时一律按单机运行。
    /// </summary>
    public static class MP {
        /// <summary>
        /// Written only by Poll. It stays false whenever the bridge is not loaded or has broken,
        /// which keeps IsHost true.
        /// </summary>
        public static bool Active;        // 当前局为联机局（主机或客户端）
        public static bool IsClient;      // 本机是联机客户端（权威在主机）
        public static bool HasNebula;     // 装了 NebulaAPI（与是否开局无关）

        // 联机子模块方法缓存
        private static MethodInfo _mActive, _mIsClient, _mBroadcast;
        /// <summary>
        /// _loaded means the companion's Init ran and all four methods were found. _broken is
        /// sticky and makes Poll and Broadcast return at once.
        /// </summary>
        private static bool _loaded, _broken;
        /// <summary>
        /// _timer builds up frame time toward the next sample, and _retry counts down in PollSec
        /// steps to the next load attempt.
        /// </summary>
        private static float _timer, _retry;
        private const float PollSec = 0.5f;
        // 联机桥开关：1.19.0 起关闭（联机子模块已移除），始终按单机运行
        private static readonly bool BridgeEnabled;

        /// <summary>主机或单机 = 可以结算</summary>
        public static bool IsHost => !Active || !IsClient;

        /// <summary>
        /// The first branch is the only place that sets _broken without a failure. With the bridge
        /// on, a failed first load is not final, because Poll keeps retrying TryLoad.
        /// </summary>
        public static void Init() {
            if (!BridgeEnabled) {
                HasNebula = FindNebulaApi() != null;
                if (HasNebula)
                    Plugin.Log.LogInfo("检测到 Nebula，但本版本不含联机子模块（1.19.0 起移除），按单机运行");
                _broken = true;
                return;
            }
            TryLoad();
            if (_loaded) Plugin.Log.LogInfo("联机兼容层已就绪（Nebula 已安装，结算将以主机为准）");
            else if (HasNebula) Plugin.Log.LogWarning("检测到 Nebula，但联机子模块加载失败（DSPEnergyHub.Nebula.bin 缺失？）——按单机运行");
        }

        /// <summary>采样联机状态（每 0.5s 一次，仅反射取值）</summary>
        public static void Poll(float dt) {
            if (_broken) return;
            _timer += dt;
            // Time left over beyond PollSec is dropped when the timer resets, so samples are at
            // least half a second apart rather than averaging to it.
            if (_timer < PollSec) return;
            _timer = 0f;
            if (!_loaded) {
                // _retry starts at 0, so the first sample loads at once. After that it reads 2.5,
                // 2, 1.5, 1, 0.5 and 0, so the retry comes on the sixth sample, about every 3
                // seconds.
                _retry -= PollSec;
                if (_retry <= 0f) { _retry = 3f; TryLoad(); }
                return;
            }
            try {
                Active = (bool)_mActive.Invoke(null, null);
                // The client probe is only invoked while a session is active, so IsClient is never
                // true while Active is false.
                IsClient = Active && (bool)_mIsClient.Invoke(null, null);
            } catch (Exception e) {
                // A failed probe turns sampling off for good instead of retrying, and resets both
                // flags so IsHost reads true again.
                _broken = true;
                Active = false;
                IsClient = false;
                Plugin.Log.LogWarning("联机状态探测失败，回退单机模式: " + e.Message);
            }
        }

        /// <summary>主机广播状态（客户端权威在主机）</summary>
        public static void Broadcast(float dt) {
            // Only the host of an active session broadcasts. Single-player games and clients
            // return without calling into the companion.
            if (_broken || !_loaded || !Active || IsClient || _mBroadcast == null) return;
            try {
                _mBroadcast.Invoke(null, new object[] { dt });
            } catch (Exception e) {
                _broken = true;
                Plugin.Log.LogWarning("联机状态广播失败，本局不再同步: " + e.Message);
            }
        }

        // ---- 子模块加载 -------------------------------------------------

        private static void TryLoad() {
            if (!BridgeEnabled) return;
            // Every early return below leaves _loaded false, so Poll tries again on its next
            // retry. An exception is only logged and does not set _broken.
            if (_loaded || _broken) return;
            try {
                if (FindNebulaApi() == null) return;   // 无 Nebula，按单机运行即可
                HasNebula = true;
                string dir = Path.GetDirectoryName(typeof(MP).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return;
                string bin = Path.Combine(dir, "DSPEnergyHub.Nebula.bin");
                if (!File.Exists(bin)) return;
                // The companion is loaded from raw bytes, and its bridge type and static methods
                // are looked up by name, so this assembly needs no compile-time reference to it.
                Assembly sub = Assembly.Load(File.ReadAllBytes(bin));
                Type bridge = sub.GetType("EnergyHub.Nebula.NebulaBridge", false);
                if (bridge == null) return;
                MethodInfo init = bridge.GetMethod("Init", BindingFlags.Public | BindingFlags.Static);
                _mActive = bridge.GetMethod("IsActive", BindingFlags.Public | BindingFlags.Static);
                _mIsClient = bridge.GetMethod("IsClient", BindingFlags.Public | BindingFlags.Static);
                _mBroadcast = bridge.GetMethod("Broadcast", BindingFlags.Public | BindingFlags.Static);
                // All four entry points must exist before Init is invoked. A partial set leaves
                // the bridge unloaded, and with Poll retrying, this warning repeats every 3
                // seconds.
                if (init == null || _mActive == null || _mIsClient == null || _mBroadcast == null) {
                    Plugin.Log.LogWarning("联机子模块入口不完整，按单机运行");
                    return;
                }
                init.Invoke(null, null);
                _loaded = true;
            } catch (Exception e) {
                Plugin.Log.LogWarning("加载联机子模块失败（按单机运行）: " + e.Message);
            }
        }

        /// <summary>
        /// Matches by simple assembly name among the assemblies already loaded in the current
        /// AppDomain, so it returns null if NebulaAPI is not loaded yet at the time of the call.
        /// </summary>
        private static Assembly FindNebulaApi() {
            Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < all.Length; i++) {
                Assembly a = all[i];
                if (a == null) continue;
                if (a.GetName().Name == "NebulaAPI") return a;
            }
            return null;
        }
    }
}
