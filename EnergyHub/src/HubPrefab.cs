/*
 * Builds once, and then caches, the building description for the energy hub. The description wraps
 * a hidden GameObject that carries the combined mesh, the materials from HubMesh and two box
 * colliders, and is set up as a power exchanger, power node and storage with eight side ports.
 * GetDesc is the entry point: the first call does the full build, and later calls return the
 * cached description. While HubMesh still reports no template, each later call first retries
 * building the materials. The retry puts the new materials into both the cached description and
 * the stored GameObject's renderer, so the two static fields must stay in step.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace EnergyHub
{
    /// <summary>
    /// 构建"能源交换器"的 PrefabDesc。
    /// </summary>
    internal static class HubPrefab
    {
        /// <summary>
        /// Kept next to the description so that a later material retry can also update this
        /// object's MeshRenderer.
        /// </summary>
        private static GameObject? _prefab;
        /// <summary>
        /// Cached result. Once it is non-null, the full build has already run and GetDesc only
        /// returns it.
        /// </summary>
        private static PrefabDesc? _desc;

        // 兜底建筑路径
        public const string FallbackPrefabPath = "Entities/Prefabs/energy-exchanger";

        // 接口数量：8 个。每侧 4 个接口。
        public const int PortCount = 8;
        public const int PortsPerSide = 4;

        // 接口高度（相邻接口中心间距 = 2u）
        public const float PortY = 0.2f;

        public static PrefabDesc GetDesc()
        {
            // The build runs only once, but materials are rebuilt on every later call until
            // HubMesh has a template, so the vanilla materials can still be applied after the
            // fact.
            if (_desc != null)
            {
                if (!HubMesh.HasTemplate) TryRetryMaterials();
                return _desc;
            }

            Mesh combined = HubMesh.Get();
            Material[] mats = HubMesh.BuildMaterials();

            GameObject go = new GameObject("energy-hub");
            // The object is deactivated before components are added, so the template stays inert
            // instead of appearing in the scene as a live building.
            go.SetActive(false);

            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = combined;

            MeshRenderer rend = go.AddComponent<MeshRenderer>();
            rend.sharedMaterials = mats;
            rend.shadowCastingMode = ShadowCastingMode.On;
            rend.receiveShadows = true;
            rend.lightProbeUsage = LightProbeUsage.Off;
            rend.reflectionProbeUsage = ReflectionProbeUsage.Off;

            // 碰撞体
            BuildColliders(go);

            _prefab = go;

            var desc = new PrefabDesc(666, go);

            // 建筑渲染：一层 LOD，整块模型
            desc.lodCount = 1;
            // The one combined mesh and one material array serve as the only LOD and as the
            // blueprint materials, so each of these LOD arrays has exactly one entry.
            desc.lodMeshes = new Mesh[] { combined };
            desc.lodMaterials = new Material[][] { mats };
            desc.lodBlueprintMaterials = new Material[][] { mats };
            // 每个材质对应一个 submesh 忽略标记，需要填充
            desc.lodSubmeshIgnores = new bool[][] { new bool[mats.Length] };
            desc.lodVertas = new VertaBuffer[1];
            desc.lodDistances = new float[] { 5000f, 5000f, 5000f, 5000f };
            desc.cullingHeight = 34f;
            desc.startInstCapacity = 16;
            desc.batchCapacity = 2048;
            desc.castShadow = 99;
            desc.recvShadow = 99;

            // These are filled only when still unset, so any mesh or materials the PrefabDesc
            // constructor already set are kept.
            if (desc.mesh == null)
            {
                desc.mesh = combined;
            }
            if (desc.materials == null || desc.materials.Length == 0)
            {
                desc.materials = mats;
            }

            // 能源交换器属性：池设得很大（1e11 J）
            desc.isPowerExchanger = true;
            desc.exchangeEnergyPerTick = 833_333_333_333L;
            desc.maxExcEnergy = 100_000_000_000L;
            desc.emptyId = 0;
            desc.fullId = 0;

            // 电力节点
            desc.isPowerNode = true;
            desc.powerConnectDistance = C.PowerConnectDistance;
            desc.powerCoverRadius = 0f;
            // 电力连接点高度
            desc.powerPoint = new Vector3(0f, 2f, 0f);

            // 仓储
            desc.isStorage = true;
            desc.storageCol = C.SlotCols;
            desc.storageRow = C.SlotRows;

            // 碰撞与尺寸
            desc.roughRadius = 4.3f;
            desc.roughHeight = C.Height;
            desc.roughWidth = 8.6f;
            desc.dragBuild = false;
            desc.blueprintBoxSize = new Vector2(8.6f, 8.6f);
            desc.buildingGizmoCenter = new Vector3(0f, 16f, 0f);
            desc.buildingGizmoExt = new Vector3(4.3f, 16f, 4.3f);
            desc.barWidth = 8.6f;
            desc.barHeight = C.Height;

            // 接口（两侧各 4 个）
            desc.portPoses = BuildPortPoses(PortCount);

            // 填充所有 null 数组字段
            FillNullArrays(desc);

            _desc = desc;
            Plugin.Log.LogInfo($"建筑 prefab 构建完成: submesh={HubMesh.SubmaterialCount} " +
                               $"接口={_desc.portPoses.Length} 电力节点={_desc.isPowerNode} " +
                               $"池={_desc.maxExcEnergy}");
            return _desc;
        }

        private static Pose[] BuildPortPoses(int count)
        {
            // 2 侧（-z 侧 / +z 侧），每侧 4 个
            var poses = new Pose[count];
            // With count 8, per is 4 and z0 is -3, so along x each side's ports sit at -3, -1, 1
            // and 3. With an odd count, per rounds down and the last entry keeps a default Pose.
            int per = count / 2;                      // 每侧数量 = 4
            float z0 = -2f * (per - 1) * 0.5f;        // -3
            float zOff = C.BaseRadius + 0.57f;        // 约 4.87（壳 4.3 + 余量）
            for (int side = 0, idx = 0; side < 2 && idx < count; side++)
            {
                // Side 0 sits at -zOff and faces Vector3.back, and side 1 sits at +zOff facing
                // forward, so every port points away from the body. Indices 0 to 3 are the -z
                // side.
                float sg = (side == 0) ? -zOff : zOff;
                Quaternion rot = Quaternion.LookRotation(side == 0 ? Vector3.back : Vector3.forward, Vector3.up);
                for (int r = 0; r < per && idx < count; r++, idx++)
                {
                    Vector3 pos = new Vector3(z0 + 2f * r, PortY, sg);
                    poses[idx] = new Pose(pos, rot);
                }
            }
            return poses;
        }

        private static void FillNullArrays(PrefabDesc desc)
        {
            try
            {
                var t = typeof(PrefabDesc);
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    var ft = f.FieldType;
                    if (!ft.IsArray) continue;
                    // Only null fields are replaced. For a jagged field such as Material[][], the
                    // element type is itself an array, so the field gets an empty outer array.
                    if (f.GetValue(desc) == null)
                    {
                        Type elem = ft.GetElementType()!;
                        f.SetValue(desc, Array.CreateInstance(elem, 0));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop: fields reached before it stay filled, the remaining
                // ones stay null, and the build still returns the description.
                Plugin.Log.LogWarning("填充 PrefabDesc 空数组失败: " + ex.Message);
            }
        }

        private static void TryRetryMaterials()
        {
            try
            {
                Material[] mats = HubMesh.BuildMaterials();
                // Nothing changes while the template is still missing, so the retry happens again
                // on the next GetDesc call.
                if (!HubMesh.HasTemplate || mats == null || mats.Length == 0) return;
                // Slot 0 of the existing LOD arrays is replaced in place; the arrays themselves
                // are not reallocated.
                if (_desc.lodMaterials != null && _desc.lodMaterials.Length > 0) _desc.lodMaterials[0] = mats;
                if (_desc.lodBlueprintMaterials != null && _desc.lodBlueprintMaterials.Length > 0) _desc.lodBlueprintMaterials[0] = mats;
                _desc.materials = mats;
                // 已构建过 _prefab 的话，也同步更新它的 renderer
                if (_prefab != null)
                {
                    var renderer = _prefab.GetComponent<MeshRenderer>();
                    if (renderer != null) renderer.sharedMaterials = mats;
                }
                Plugin.Log.LogInfo("已补上原版建筑材质（instancing 可用）");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("补材质失败: " + ex.Message); }
        }

        private static void BuildColliders(GameObject root)
        {
            // 碰撞：Build 用触发体，Physics 用略小的实心体
            GameObject buildObj = new GameObject("collider-build");
            // Passing false for worldPositionStays keeps the local centre, so both colliders are
            // placed relative to the building root.
            buildObj.transform.SetParent(root.transform, false);
            var trig = buildObj.AddComponent<BoxCollider>();
            trig.isTrigger = true;
            trig.center = new Vector3(0f, 16f, 0f);
            trig.size = new Vector3(8.6f, C.Height, 8.6f);

            GameObject physObj = new GameObject("collider-physics");
            physObj.transform.SetParent(root.transform, false);
            var phys = physObj.AddComponent<BoxCollider>();
            phys.isTrigger = false;
            phys.center = new Vector3(0f, 16f, 0f);
            // At 8.17 wide, the solid box is slightly narrower than the 8.6 trigger and
            // roughWidth.
            phys.size = new Vector3(8.17f, C.Height, 8.17f);
        }
    }
}
