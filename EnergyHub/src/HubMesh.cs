/*
 * Builds the energy hub's mesh and its instanced materials. Geometry helpers append quads and
 * triangles into Part buffers, and Commit merges each Part into shared vertex, normal and UV lists
 * plus one index array per material slot. The slot of each submesh is recorded in SubmeshMaterial,
 * so a mesh must be built before materials: BuildMaterials calls Get first, then sizes its array
 * from SubmeshMaterial. Each material copies a template found on item prototypes or a prefab, then
 * gets a fixed tint and emission for its slot. All vertices of one slot share a single UV taken
 * from Swatches.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace EnergyHub
{
    /// <summary>
    /// 能量中枢的机体模型与材质。
    ///
    /// 默认机体是代码拼出的六棱镜塔（BuildPrism）；另有一条读取嵌入 DLL 的
    /// hub_mesh.bin 的构建路径（Build），会剔除顶端圆球段并换成等离子球托座。
    /// 每个子网格按材质槽位（MatHull…MatGlass）取原版建筑材质模板复制，
    /// 再写入恒定的染色与自发光。
    /// </summary>
    internal static class HubMesh
    {
        /// <summary>
        /// Slot numbers index Swatches, Tints, Glows and GlowMul; each of those arrays has MatCount
        /// (6) entries, so a new slot needs an entry in all four.
        /// </summary>
        public const int MatHull = 0;
        public const int MatDark = 1;
        public const int MatEmissive = 2;
        public const int MatConduit = 3;
        public const int MatAccent = 4;
        public const int MatGlass = 5;
        public const int MatCount = 6;

        // 源模型顶端圆球段的起点 y：高于它的三角形会被剔除，
        // 托座从这里往上接（见 TrimTop / AppendOrbHead）。
        private const float TrimY = 24.2f;

        /// <summary>
        /// Cached mesh from Get, plus once-per-process flags so the material dump and the
        /// shader-swap message are each logged a single time.
        /// </summary>
        private static Mesh _mesh;
        private static bool _matLogged;
        private static bool _shaderSwapped;

        /// <summary>子网格数量（每个子网格对应一个材质槽位）。</summary>
        public static int SubmaterialCount { get { return SubmeshMaterial.Length; } }

        /// <summary>
        /// Any out-of-range slot falls back to swatch 0, e.g. slot 7 or -1 gives Swatches[0]; an
        /// in-range slot such as 2 gives Swatches[2].
        /// </summary>
        private static Vector2 Swatch(int matSlot)
        {
            return Swatches[matSlot >= 0 && matSlot < Swatches.Length ? matSlot : 0];
        }

        /// <summary>
        /// Builds the prism tower on the first call and returns that same Mesh instance afterwards;
        /// Build is not reached from here.
        /// </summary>
        public static Mesh Get()
        {
            if (_mesh != null) return _mesh;
            _mesh = BuildPrism();
            return _mesh;
        }

        /// <summary>
        /// Returns the whole manifest resource as a byte array, or logs an error and returns null
        /// when no resource has that name.
        /// </summary>
        private static byte[] ReadEmbedded(string name)
        {
            using (Stream stream = typeof(HubMesh).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    Debug.LogError("[EnergyHub] 找不到嵌入资源: " + name);
                    return null;
                }
                using (MemoryStream copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    return copy.ToArray();
                }
            }
        }

        // ----------------------------------------------------------------
        // 嵌入模型：读 hub_mesh.bin → 剔除顶端 → 压缩顶点 → 接托座与接口套筒
        // ----------------------------------------------------------------
        private static Mesh Build()
        {
            byte[] data = ReadEmbedded("EnergyHub.Assets.hub_mesh.bin");
            Mesh mesh = new Mesh();
            mesh.name = "energy-hub-mesh";
            // Fewer than 8 bytes cannot hold the 4-byte magic plus the 4-byte submesh count, so a
            // missing or short file is treated like a missing one.
            if (data == null || data.Length < 8)
            {
                // Borrows the built-in cube's shared mesh and destroys the temporary object;
                // SubmeshMaterial becomes one entry holding 0, so BuildMaterials makes a single
                // hull material.
                GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Mesh fallback = cube.GetComponent<MeshFilter>().sharedMesh;
                Object.Destroy(cube);
                SubmeshMaterial = new int[1];
                return fallback;
            }

            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                // The first four bytes must spell B, H, U, B; on a mismatch an empty mesh is
                // returned and SubmeshMaterial keeps whatever it held before.
                if (reader.ReadByte() != (byte)'B' || reader.ReadByte() != (byte)'H'
                    || reader.ReadByte() != (byte)'U' || reader.ReadByte() != (byte)'B')
                {
                    Debug.LogError("[EnergyHub] hub_mesh.bin 头部错误");
                    return mesh;
                }

                // After the magic the layout is an int32 submesh count, then per submesh an int32
                // slot, vertex count and index count, followed by the positions, the normals
                // (three floats each) and the int32 indices.
                int submeshCount = reader.ReadInt32();
                List<int> subMat = new List<int>(submeshCount);
                List<Vector3> verts = new List<Vector3>();
                List<Vector3> norms = new List<Vector3>();
                List<Vector2> uvs = new List<Vector2>();
                List<int[]> tris = new List<int[]>(submeshCount);

                for (int s = 0; s < submeshCount; s++)
                {
                    int matSlot = reader.ReadInt32();
                    int vertCount = reader.ReadInt32();
                    int indexCount = reader.ReadInt32();

                    // Every submesh is read in full, even one about to be skipped, so the reader
                    // stays aligned on the next submesh's header.
                    Vector3[] pos = new Vector3[vertCount];
                    for (int k = 0; k < vertCount; k++)
                        pos[k] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    Vector3[] nrm = new Vector3[vertCount];
                    for (int k = 0; k < vertCount; k++)
                        nrm[k] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    int[] idx = new int[indexCount];
                    for (int k = 0; k < indexCount; k++)
                        idx[k] = reader.ReadInt32();

                    // Skipped slots are dropped first, then triangles above TrimY; a submesh left
                    // with no indices is dropped so no empty submesh is created.
                    if (SkipMaterials.Contains(matSlot)) continue;
                    idx = TrimTop(idx, pos);
                    if (idx.Length == 0) continue;

                    // TrimTop leaves vertices that no kept triangle uses, so Compact shrinks the
                    // arrays before they are appended.
                    Vector3[] keptPos, keptNrm;
                    Compact(pos, nrm, ref idx, out keptPos, out keptNrm);

                    // Indices are local to this submesh; adding the current vertex total makes
                    // them global, e.g. if 100 vertices are already stored, local index 0 becomes
                    // 100.
                    int baseIndex = verts.Count;
                    verts.AddRange(keptPos);
                    norms.AddRange(keptNrm);
                    Vector2 uv = Swatch(matSlot);
                    for (int k = 0; k < keptPos.Length; k++) uvs.Add(uv);
                    for (int k = 0; k < idx.Length; k++) idx[k] += baseIndex;
                    tris.Add(idx);
                    subMat.Add(matSlot);
                }

                // Appended after the file's submeshes; Commit merges each new part into an
                // existing submesh of the same slot, such as a hull submesh read from the file.
                AppendOrbHead(verts, norms, uvs, tris, subMat);
                AppendPortSockets(verts, norms, uvs, tris, subMat);

                // tris and subMat grow together, so their shared count is the final submesh count.
                submeshCount = tris.Count;
                // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit
                // indices.
                mesh.indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.SetVertices(verts);
                mesh.SetNormals(norms);
                mesh.SetUVs(0, uvs);
                mesh.subMeshCount = submeshCount;
                for (int s = 0; s < submeshCount; s++)
                    mesh.SetTriangles(tris[s], s, false);
                mesh.RecalculateBounds();
                // SubmeshMaterial is replaced only after the mesh is complete, keeping it in step
                // with this mesh's submesh order.
                SubmeshMaterial = subMat.ToArray();
            }
            return mesh;
        }

        /// <summary>丢掉任一顶点高于 TrimY 的三角形。</summary>
        private static int[] TrimTop(int[] idx, Vector3[] pos)
        {
            List<int> kept = new List<int>(idx.Length);
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                int i0 = idx[t];
                int i1 = idx[t + 1];
                int i2 = idx[t + 2];
                if (!(pos[i0].y > TrimY) && !(pos[i1].y > TrimY) && !(pos[i2].y > TrimY))
                {
                    kept.Add(i0);
                    kept.Add(i1);
                    kept.Add(i2);
                }
            }
            return kept.ToArray();
        }

        /// <summary>只保留仍被索引引用的顶点，并就地改写索引。</summary>
        private static void Compact(Vector3[] pos, Vector3[] nrm, ref int[] idx, out Vector3[] outPos, out Vector3[] outNrm)
        {
            int[] remap = new int[pos.Length];
            for (int k = 0; k < remap.Length; k++) remap[k] = -1;
            List<Vector3> newPos = new List<Vector3>(pos.Length);
            List<Vector3> newNrm = new List<Vector3>(nrm.Length);
            for (int k = 0; k < idx.Length; k++)
            {
                int old = idx[k];
                if (old >= 0 && old < remap.Length)
                {
                    if (remap[old] < 0)
                    {
                        remap[old] = newPos.Count;
                        newPos.Add(pos[old]);
                        newNrm.Add(nrm[old]);
                    }
                    idx[k] = remap[old];
                }
            }
            outPos = newPos.ToArray();
            outNrm = newNrm.ToArray();
        }

        /// <summary>在剔除后的塔顶接上等离子球托座：颈部、压接环、托碗、发光球与四根立柱。</summary>
        private static void AppendOrbHead(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int[]> tris, List<int> subMat)
        {
            Part hull = new Part();
            Part frame = new Part();
            Part glow = new Part();

            TaperAt(hull, Vector3.zero, 23.55f, 24.4f, 0.98f, 1.6f, 8, true, false);
            TaperAt(frame, Vector3.zero, 24.4f, 26.35f, 1.6f, 0.95f, 12, false, false);
            DiscRing(hull, 25.1f, 0.95f, 1.52f, 0.1f, 16);
            DiscRing(hull, 25.95f, 0.95f, 1.52f, 0.1f, 16);
            DiscRing(hull, 26.55f, 0.95f, 2.38f, 0.26f, 24);
            TaperAt(frame, Vector3.zero, 26.68f, 27.7f, 1.9f, 2.4f, 24, true, false);
            // The orb is centred at y 29.55 with radius 2.15; 24 rings by 36 segments gives
            // 24·36·4 = 3456 vertices.
            Ball(glow, new Vector3(0f, 29.55f, 0f), 2.15f, 24, 36);
            DiscRing(hull, 29.55f, 2.16f, 2.54f, 0.18f, 24);
            for (int k = 0; k < 4; k++)
            {
                // Post angles start at 45° and step by 90° (45°, 135°, 225°, 315°); at radius 2.42
                // they run from 27.58 up to the orb's equator height 29.55.
                float ang = Mathf.PI * 2f * k / 4f + Mathf.PI / 4f;
                Vector3 off = new Vector3(Mathf.Cos(ang) * 2.42f, 0f, Mathf.Sin(ang) * 2.42f);
                TaperAt(hull, off, 27.58f, 29.55f, 0.085f, 0.085f, 6, false, false);
            }

            // Commit order decides the order of any new submeshes: hull, then dark frame, then
            // emissive orb.
            Commit(hull, MatHull, verts, norms, uvs, tris, subMat);
            Commit(frame, MatDark, verts, norms, uvs, tris, subMat);
            Commit(glow, MatEmissive, verts, norms, uvs, tris, subMat);
            Plugin.Log.LogInfo("顶端模型已改造: 剔除 y≥" + TrimY.ToString() + " 的圆球段，改为等离子球托座(顶点 壳体"
                + hull.V.Count.ToString() + "/结构" + frame.V.Count.ToString() + "/发光环" + glow.V.Count.ToString()
                + "，球心 y=29.55 r=2.15)");
        }

        // ----------------------------------------------------------------
        // 棱镜塔：六棱台分段堆叠 + 棱线支柱 + 顶端核心球
        // ----------------------------------------------------------------
        private static Mesh BuildPrism()
        {
            // Lists are pre-sized for the expected vertex count so they rarely grow while parts
            // are committed.
            Mesh mesh = new Mesh();
            mesh.name = "energy-hub-prism";
            List<Vector3> verts = new List<Vector3>(8192);
            List<Vector3> norms = new List<Vector3>(8192);
            List<Vector2> uvs = new List<Vector2>(8192);
            List<int[]> tris = new List<int[]>(8);
            List<int> subMat = new List<int>(8);

            Part hull = new Part();
            Part frame = new Part();
            Part glow = new Part();
            Part glass = new Part();

            // Each call adds one six-sided frustum band between two heights; bands with rotDeg 15
            // are turned 15° against the rest. Only the base gets a bottom cap, and some hull
            // bands get top caps.
            PrismAt(hull, 0f, 0.6f, 4.3f, 4.18f, 6, 0f, true, false);
            PrismAt(frame, 0.6f, 1.6f, 4.18f, 3.55f, 6, 0f, false, true);
            PrismAt(glass, 1.6f, 3.4f, 3.3f, 3.05f, 6, 0f, false, false);
            PrismAt(glass, 3.4f, 6.6f, 3.05f, 3.85f, 6, 0f, false, false);
            PrismAt(glass, 6.6f, 11f, 3.85f, 2.5f, 6, 0f, false, false);
            PrismAt(hull, 11f, 11.7f, 2.5f, 2.82f, 6, 0f, false, true);
            PrismAt(glass, 11.7f, 14.2f, 2.82f, 3.1f, 6, 15f, false, false);
            PrismAt(glass, 14.2f, 18.6f, 3.1f, 1.9f, 6, 15f, false, false);
            PrismAt(hull, 18.6f, 19.25f, 1.9f, 2.18f, 6, 15f, false, true);
            PrismAt(glass, 19.25f, 21.6f, 2.18f, 2.46f, 6, 0f, false, false);
            PrismAt(glass, 21.6f, 24.6f, 2.46f, 1.6f, 6, 0f, false, false);
            PrismAt(hull, 24.6f, 25.3f, 1.6f, 1.3f, 6, 0f, false, true);
            PrismAt(glass, 25.3f, 26.6f, 1.3f, 0.9f, 6, 0f, false, false);
            PrismAt(hull, 26.6f, 27.05f, 0.9f, 1.55f, 6, 0f, false, false);
            PrismAt(frame, 27.05f, 28.35f, 1.55f, 2.05f, 6, 0f, false, false);
            DiscRing(hull, 28.42f, 1.86f, 2.12f, 0.14f, 24);
            // Glowing core ball at y 29.8, radius 0.86 (20 rings by 30 segments gives 2400
            // vertices), sitting on a thin glowing stem from 28.15 to 29.2.
            Ball(glow, new Vector3(0f, 29.8f, 0f), 0.86f, 20, 30);
            TaperAt(glow, Vector3.zero, 28.15f, 29.2f, 0.24f, 0.18f, 8, false, true);
            // Emissive inner column inside the glass shell, narrowing from radius 0.55 at y 1.6 to
            // 0.3 at y 26.5.
            PrismAt(glow, 1.6f, 26.5f, 0.55f, 0.3f, 6, 0f, false, true);

            // Each strut call repeats the heights, radii and rotation of a glass band above, so
            // the struts follow that band's six edges.
            PrismStruts(frame, 1.6f, 3.4f, 3.3f, 3.05f, 0f);
            PrismStruts(frame, 3.4f, 6.6f, 3.05f, 3.85f, 0f);
            PrismStruts(frame, 6.6f, 11f, 3.85f, 2.5f, 0f);
            PrismStruts(frame, 11.7f, 14.2f, 2.82f, 3.1f, 15f);
            PrismStruts(frame, 14.2f, 18.6f, 3.1f, 1.9f, 15f);
            PrismStruts(frame, 19.25f, 21.6f, 2.18f, 2.46f, 0f);
            PrismStruts(frame, 21.6f, 24.6f, 2.46f, 1.6f, 0f);
            PrismStruts(frame, 25.3f, 26.6f, 1.3f, 0.9f, 0f);

            // Thin 0.17-high rings at the band joints, slightly wider than the joint, e.g. radius
            // 3.89 against 3.85 at y 6.6.
            PrismAt(hull, 6.55f, 6.72f, 3.89f, 3.89f, 6, 0f, false, false);
            PrismAt(hull, 14.15f, 14.32f, 3.14f, 3.14f, 6, 15f, false, false);
            PrismAt(hull, 21.55f, 21.72f, 2.5f, 2.5f, 6, 0f, false, false);

            // Sockets are committed first, so submesh 0 is dark, 1 hull, 2 emissive; the tower's
            // hull, frame and glow parts then merge into those, and glass opens submesh 3, four
            // submeshes in all.
            AppendPortSockets(verts, norms, uvs, tris, subMat);
            Commit(hull, MatHull, verts, norms, uvs, tris, subMat);
            Commit(frame, MatDark, verts, norms, uvs, tris, subMat);
            Commit(glow, MatEmissive, verts, norms, uvs, tris, subMat);
            Commit(glass, MatGlass, verts, norms, uvs, tris, subMat);

            mesh.indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            // Submesh count comes from tris.Count, which always equals subMat.Count after Commit.
            mesh.subMeshCount = tris.Count;
            for (int s = 0; s < tris.Count; s++)
                mesh.SetTriangles(tris[s], s, false);
            mesh.RecalculateBounds();
            SubmeshMaterial = subMat.ToArray();

            // Counts triangles only for the log message.
            int triCount = 0;
            for (int s = 0; s < tris.Count; s++) triCount += tris[s].Length / 3;
            Plugin.Log.LogInfo("棱镜塔已构建: submesh=" + tris.Count.ToString() + " 顶点=" + verts.Count.ToString()
                + " 三角=" + triCount.ToString() + "（玻璃 " + glass.V.Count.ToString() + " / 壳体 " + hull.V.Count.ToString()
                + " / 结构 " + frame.V.Count.ToString() + " / 发光 " + glow.V.Count.ToString() + "） 高=" + C.Height.ToString()
                + " 中心核 y=29.80 r=0.86（三颗公转球由特效层提供）");
            return mesh;
        }

        /// <summary>
        /// Builds a seg-sided frustum band. slope is radius change per unit height; the Max guard
        /// avoids division by zero for a flat band. The normal at each corner is (cos, -slope,
        /// sin), so a band narrowing upward tilts its normals up, e.g. r 4.3→4.18 over 0.6 gives
        /// slope -0.2. Adjacent sides share the normal at their common corner, so shading blends
        /// across the hexagon's faces.
        /// </summary>
        private static void PrismAt(Part p, float y0, float y1, float r0, float r1, int seg, float rotDeg, bool capBottom, bool capTop)
        {
            float rot = rotDeg * Mathf.Deg2Rad;
            float slope = (r1 - r0) / Mathf.Max(0.0001f, y1 - y0);
            for (int k = 0; k < seg; k++)
            {
                float a0 = rot + Mathf.PI * 2f * k / seg;
                float a1 = rot + Mathf.PI * 2f * (k + 1) / seg;
                float c0 = Mathf.Cos(a0);
                float s0 = Mathf.Sin(a0);
                float c1 = Mathf.Cos(a1);
                float s1 = Mathf.Sin(a1);
                Vector3 v0 = new Vector3(c0 * r0, y0, s0 * r0);
                Vector3 v1 = new Vector3(c0 * r1, y1, s0 * r1);
                Vector3 v2 = new Vector3(c1 * r1, y1, s1 * r1);
                Vector3 v3 = new Vector3(c1 * r0, y0, s1 * r0);
                Vector3 n0 = new Vector3(c0, -slope, s0).normalized;
                Vector3 n1 = new Vector3(c1, -slope, s1).normalized;
                // The averaged corner normal is passed as the wanted facing so AddQuad turns every
                // side outward.
                AddQuad(p, v0, v1, v2, v3, n0, n0, n1, n1, (n0 + n1) * 0.5f);
            }
            if (capBottom) PrismCap(p, y0, r0, seg, rot, -1f);
            if (capTop) PrismCap(p, y1, r1, seg, rot, 1f);
        }

        /// <summary>
        /// Fan of seg triangles around the axis point with a flat normal; sign -1 gives a
        /// downward-facing bottom cap, +1 an upward top cap.
        /// </summary>
        private static void PrismCap(Part p, float y, float r, int seg, float rot, float sign)
        {
            Vector3 center = new Vector3(0f, y, 0f);
            Vector3 n = new Vector3(0f, sign, 0f);
            for (int k = 0; k < seg; k++)
            {
                float a0 = rot + Mathf.PI * 2f * k / seg;
                float a1 = rot + Mathf.PI * 2f * (k + 1) / seg;
                Vector3 v0 = new Vector3(Mathf.Cos(a0) * r, y, Mathf.Sin(a0) * r);
                Vector3 v1 = new Vector3(Mathf.Cos(a1) * r, y, Mathf.Sin(a1) * r);
                AddTri(p, center, v0, v1, n, n, n, n);
            }
        }

        /// <summary>沿六条棱线贴一根细支柱（略外扩，避免与棱台面重合闪烁）。</summary>
        private static void PrismStruts(Part p, float y0, float y1, float r0, float r1, float rotDeg)
        {
            float rot = rotDeg * Mathf.Deg2Rad;
            for (int k = 0; k < 6; k++)
            {
                float ang = rot + Mathf.PI * 2f * k / 6f;
                float c = Mathf.Cos(ang);
                float s = Mathf.Sin(ang);
                Strut(p, new Vector3(c * r0 * 1.012f, y0, s * r0 * 1.012f),
                    new Vector3(c * r1 * 1.012f, y1, s * r1 * 1.012f), 0.055f, 4);
            }
        }

        /// <summary>
        /// Builds an open tube of seg sides and radius r from a to b, without end caps; a
        /// zero-length tube adds nothing.
        /// </summary>
        private static void Strut(Part p, Vector3 a, Vector3 b, float r, int seg)
        {
            Vector3 dir = b - a;
            if (dir.sqrMagnitude < 1e-08f) return;
            dir = dir.normalized;
            // A nearly vertical tube would make the cross product with up close to zero, so the
            // reference switches to the x axis when |dir.y| exceeds 0.95.
            Vector3 reference = Mathf.Abs(dir.y) > 0.95f ? Vector3.right : Vector3.up;
            Vector3 u = Vector3.Cross(dir, reference).normalized;
            Vector3 w = Vector3.Cross(dir, u);
            for (int k = 0; k < seg; k++)
            {
                // The half-segment offset π/seg rotates the sides; with seg 4 the corners sit at
                // 45°, 135°, 225° and 315° around the tube.
                float a0 = Mathf.PI * 2f * k / seg + Mathf.PI / seg;
                float a1 = Mathf.PI * 2f * (k + 1) / seg + Mathf.PI / seg;
                Vector3 n0 = u * Mathf.Cos(a0) + w * Mathf.Sin(a0);
                Vector3 n1 = u * Mathf.Cos(a1) + w * Mathf.Sin(a1);
                AddQuad(p, a + n0 * r, b + n0 * r, b + n1 * r, a + n1 * r, n0, n0, n1, n1, (n0 + n1) * 0.5f);
            }
        }

        /// <summary>底部前后两侧各一排接口套筒：主体框、口沿与灯带。</summary>
        private static void AppendPortSockets(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int[]> tris, List<int> subMat)
        {
            Part body = new Part();
            Part lip = new Part();
            Part light = new Part();

            // The body starts 0.6 inside C.BaseRadius, so it sinks into the tower, and ends
            // C.PortOut beyond it; zMid and zHalf give each box's centre and half depth, with Abs
            // needed because z flips sign on side 0.
            float inner = C.BaseRadius - 0.6f;
            float outer = C.BaseRadius + C.PortOut;
            float sideX = 0.9f;
            float sideHalf = (C.PortHalfW - C.PortInnerHalfW) * 0.5f;
            float topY = 0.87f;
            float topHalf = (C.PortHeight - C.PortInnerTop) * 0.5f;
            float bottomY = 0.07f;
            int perSide = HubPrefab.PortsPerSide;

            for (int side = 0; side < 2; side++)
            {
                float sign = side == 0 ? -1f : 1f;
                float z0 = inner * sign;
                float z1 = outer * sign;
                float zMid = (z0 + z1) * 0.5f;
                float zHalf = Mathf.Abs(z1 - z0) * 0.5f;
                for (int k = 0; k < perSide; k++)
                {
                    // Sockets are 2 units apart and centred on x 0, e.g. with 3 per side x is -2,
                    // 0 and 2.
                    float x = -2f * (perSide - 1) * 0.5f + 2f * k;
                    Box(body, new Vector3(x - sideX, 0.54f, zMid), new Vector3(sideHalf, 0.4f, zHalf));
                    Box(body, new Vector3(x + sideX, 0.54f, zMid), new Vector3(sideHalf, 0.4f, zHalf));
                    Box(body, new Vector3(x, topY, zMid), new Vector3(0.97f, topHalf, zHalf));
                    Box(body, new Vector3(x, bottomY, zMid), new Vector3(0.97f, 0.07f, zHalf));

                    // Lip plates sit 0.03 beyond the outer face with half depth 0.03, spanning
                    // from the face outward by 0.06; the light strip is centred 0.02 out with half
                    // depth 0.012.
                    float lipZ = z1 + sign * 0.03f;
                    Box(lip, new Vector3(x - (1f + C.PortInnerHalfW) * 0.5f, 0.54f, lipZ), new Vector3((1f - C.PortInnerHalfW) * 0.5f, 0.4f, 0.03f));
                    Box(lip, new Vector3(x + (1f + C.PortInnerHalfW) * 0.5f, 0.54f, lipZ), new Vector3((1f - C.PortInnerHalfW) * 0.5f, 0.4f, 0.03f));
                    Box(lip, new Vector3(x, 0.87f, lipZ), new Vector3(1f, 0.08499998f, 0.03f));
                    Box(lip, new Vector3(x, 0.055f, lipZ), new Vector3(1f, 0.085f, 0.03f));

                    Box(light, new Vector3(x, 0.765f, z1 + sign * 0.02f), new Vector3(0.77f, 0.022f, 0.012f));
                }
            }

            Commit(body, MatDark, verts, norms, uvs, tris, subMat);
            Commit(lip, MatHull, verts, norms, uvs, tris, subMat);
            Commit(light, MatEmissive, verts, norms, uvs, tris, subMat);
            Plugin.Log.LogInfo("底部接口套筒已构建: " + (perSide * 2).ToString() + " 个（前后各 " + perSide.ToString()
                + "），外凸 " + 0.55f.ToString("0.00") + " m，内孔 " + 1.66f.ToString("0.00") + "×" + 0.66f.ToString("0.00")
                + " m（顶点 主体" + body.V.Count.ToString() + "/口沿" + lip.V.Count.ToString() + "/灯带" + light.V.Count.ToString() + "）");
        }

        /// <summary>
        /// Adds an axis-aligned box from centre c and half extents h as six quads, each with its
        /// own flat normal so edges stay sharp; AddQuad orients each face, so the corner order here
        /// need not be consistent.
        /// </summary>
        private static void Box(Part p, Vector3 c, Vector3 h)
        {
            Vector3 nxNeg = new Vector3(-1f, 0f, 0f);
            Vector3 nxPos = new Vector3(1f, 0f, 0f);
            Vector3 nyNeg = new Vector3(0f, -1f, 0f);
            Vector3 nyPos = new Vector3(0f, 1f, 0f);
            Vector3 nzNeg = new Vector3(0f, 0f, -1f);
            Vector3 nzPos = new Vector3(0f, 0f, 1f);
            float x0 = c.x - h.x;
            float x1 = c.x + h.x;
            float y0 = c.y - h.y;
            float y1 = c.y + h.y;
            float z0 = c.z - h.z;
            float z1 = c.z + h.z;
            AddQuad(p, new Vector3(x0, y0, z0), new Vector3(x0, y0, z1), new Vector3(x0, y1, z1), new Vector3(x0, y1, z0), nxNeg, nxNeg, nxNeg, nxNeg, nxNeg);
            AddQuad(p, new Vector3(x1, y0, z0), new Vector3(x1, y0, z1), new Vector3(x1, y1, z1), new Vector3(x1, y1, z0), nxPos, nxPos, nxPos, nxPos, nxPos);
            AddQuad(p, new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y0, z1), new Vector3(x0, y0, z1), nyNeg, nyNeg, nyNeg, nyNeg, nyNeg);
            AddQuad(p, new Vector3(x0, y1, z0), new Vector3(x1, y1, z0), new Vector3(x1, y1, z1), new Vector3(x0, y1, z1), nyPos, nyPos, nyPos, nyPos, nyPos);
            AddQuad(p, new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y1, z0), new Vector3(x0, y1, z0), nzNeg, nzNeg, nzNeg, nzNeg, nzNeg);
            AddQuad(p, new Vector3(x0, y0, z1), new Vector3(x1, y0, z1), new Vector3(x1, y1, z1), new Vector3(x0, y1, z1), nzPos, nzPos, nzPos, nzPos, nzPos);
        }

        /// <summary>
        /// UV sphere: t runs from the +y pole (0) to the -y pole (π) and a around the axis. The top
        /// and bottom rings have two corners at the pole, so their quads collapse into triangles.
        /// Each quad adds four vertices, rings·seg·4 in total.
        /// </summary>
        private static void Ball(Part p, Vector3 c, float r, int rings, int seg)
        {
            for (int ring = 0; ring < rings; ring++)
            {
                float t0 = Mathf.PI * ring / rings;
                float t1 = Mathf.PI * (ring + 1) / rings;
                float ct0 = Mathf.Cos(t0);
                float st0 = Mathf.Sin(t0);
                float ct1 = Mathf.Cos(t1);
                float st1 = Mathf.Sin(t1);
                for (int k = 0; k < seg; k++)
                {
                    float a0 = Mathf.PI * 2f * k / seg;
                    float a1 = Mathf.PI * 2f * (k + 1) / seg;
                    float ca0 = Mathf.Cos(a0);
                    float sa0 = Mathf.Sin(a0);
                    float ca1 = Mathf.Cos(a1);
                    float sa1 = Mathf.Sin(a1);
                    Vector3 n0 = new Vector3(ca0 * st0, ct0, sa0 * st0);
                    Vector3 n1 = new Vector3(ca0 * st1, ct1, sa0 * st1);
                    Vector3 n2 = new Vector3(ca1 * st1, ct1, sa1 * st1);
                    Vector3 n3 = new Vector3(ca1 * st0, ct0, sa1 * st0);
                    Vector3 want = (n0 + n1 + n2 + n3) * 0.25f;
                    AddQuad(p, c + n0 * r, c + n1 * r, c + n2 * r, c + n3 * r, n0, n1, n2, n3, want);
                }
            }
        }

        /// <summary>
        /// Flat annulus of thickness thick centred at y, with top, bottom and outer faces; the
        /// inner edge at rIn has no wall.
        /// </summary>
        private static void DiscRing(Part p, float y, float rIn, float rOut, float thick, int seg)
        {
            Vector3 up = new Vector3(0f, 1f, 0f);
            Vector3 down = new Vector3(0f, -1f, 0f);
            float top = y + thick * 0.5f;
            float bottom = y - thick * 0.5f;
            for (int k = 0; k < seg; k++)
            {
                float a0 = Mathf.PI * 2f * k / seg;
                float a1 = Mathf.PI * 2f * (k + 1) / seg;
                float c0 = Mathf.Cos(a0);
                float s0 = Mathf.Sin(a0);
                float c1 = Mathf.Cos(a1);
                float s1 = Mathf.Sin(a1);
                AddQuad(p, new Vector3(c0 * rIn, top, s0 * rIn), new Vector3(c0 * rOut, top, s0 * rOut),
                    new Vector3(c1 * rOut, top, s1 * rOut), new Vector3(c1 * rIn, top, s1 * rIn), up, up, up, up, up);
                AddQuad(p, new Vector3(c0 * rIn, bottom, s0 * rIn), new Vector3(c0 * rOut, bottom, s0 * rOut),
                    new Vector3(c1 * rOut, bottom, s1 * rOut), new Vector3(c1 * rIn, bottom, s1 * rIn), down, down, down, down, down);
                Vector3 n0 = new Vector3(c0, 0f, s0);
                Vector3 n1 = new Vector3(c1, 0f, s1);
                AddQuad(p, new Vector3(c0 * rOut, bottom, s0 * rOut), new Vector3(c0 * rOut, top, s0 * rOut),
                    new Vector3(c1 * rOut, top, s1 * rOut), new Vector3(c1 * rOut, bottom, s1 * rOut), n0, n0, n1, n1, (n0 + n1) * 0.5f);
            }
        }

        /// <summary>把一个部件并入总顶点表；同一材质槽位合并到已有子网格。</summary>
        private static void Commit(Part p, int matSlot, List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int[]> tris, List<int> subMat)
        {
            if (p.V.Count == 0) return;
            int baseIndex = verts.Count;
            verts.AddRange(p.V);
            norms.AddRange(p.N);
            Vector2 uv = Swatch(matSlot);
            for (int k = 0; k < p.V.Count; k++) uvs.Add(uv);

            // Looks for the first submesh already using this slot; when found, the part is merged
            // into it instead of opening a new submesh.
            int sub = -1;
            for (int k = 0; k < subMat.Count; k++)
            {
                if (subMat[k] == matSlot)
                {
                    sub = k;
                    break;
                }
            }

            int[] merged;
            if (sub >= 0)
            {
                int[] existing = tris[sub];
                // Merging copies into a new array, e.g. 300 existing hull indices plus 60 from the
                // part gives 360, with the last 60 offset by baseIndex.
                merged = new int[existing.Length + p.T.Count];
                System.Array.Copy(existing, merged, existing.Length);
                for (int k = 0; k < p.T.Count; k++)
                    merged[existing.Length + k] = p.T[k] + baseIndex;
            }
            else
            {
                sub = tris.Count;
                merged = new int[p.T.Count];
                for (int k = 0; k < p.T.Count; k++)
                    merged[k] = p.T[k] + baseIndex;
                subMat.Add(matSlot);
                // Placeholder so tris stays the same length as subMat; it is replaced on the next
                // line.
                tris.Add(null);
            }
            tris[sub] = merged;
        }

        /// <summary>
        /// Same band construction as PrismAt, but shifted by off and with no rotation; used for
        /// round parts with more segments and for the off-axis posts.
        /// </summary>
        private static void TaperAt(Part p, Vector3 off, float y0, float y1, float r0, float r1, int seg, bool capBottom, bool capTop)
        {
            float slope = (r1 - r0) / Mathf.Max(0.0001f, y1 - y0);
            for (int k = 0; k < seg; k++)
            {
                float a0 = Mathf.PI * 2f * k / seg;
                float a1 = Mathf.PI * 2f * (k + 1) / seg;
                float c0 = Mathf.Cos(a0);
                float s0 = Mathf.Sin(a0);
                float c1 = Mathf.Cos(a1);
                float s1 = Mathf.Sin(a1);
                Vector3 v0 = off + new Vector3(c0 * r0, y0, s0 * r0);
                Vector3 v1 = off + new Vector3(c0 * r1, y1, s0 * r1);
                Vector3 v2 = off + new Vector3(c1 * r1, y1, s1 * r1);
                Vector3 v3 = off + new Vector3(c1 * r0, y0, s1 * r0);
                Vector3 n0 = new Vector3(c0, -slope, s0).normalized;
                Vector3 n1 = new Vector3(c1, -slope, s1).normalized;
                AddQuad(p, v0, v1, v2, v3, n0, n0, n1, n1, (n0 + n1) * 0.5f);
            }
            if (capBottom) Cap(p, off, y0, r0, seg, -1f);
            if (capTop) Cap(p, off, y1, r1, seg, 1f);
        }

        /// <summary>
        /// Fan cap like PrismCap, shifted by off and without rotation.
        /// </summary>
        private static void Cap(Part p, Vector3 off, float y, float r, int seg, float sign)
        {
            Vector3 center = off + new Vector3(0f, y, 0f);
            Vector3 n = new Vector3(0f, sign, 0f);
            for (int k = 0; k < seg; k++)
            {
                float a0 = Mathf.PI * 2f * k / seg;
                float a1 = Mathf.PI * 2f * (k + 1) / seg;
                Vector3 v0 = off + new Vector3(Mathf.Cos(a0) * r, y, Mathf.Sin(a0) * r);
                Vector3 v1 = off + new Vector3(Mathf.Cos(a1) * r, y, Mathf.Sin(a1) * r);
                AddTri(p, center, v0, v1, n, n, n, n);
            }
        }

        /// <summary>加一个四边形；若绕序与期望朝向相反则翻转。</summary>
        private static void AddQuad(Part p, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd, Vector3 want)
        {
            int start = p.V.Count;
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), want) < 0f)
            {
                p.V.Add(a);
                p.V.Add(d);
                p.V.Add(c);
                p.V.Add(b);
                p.N.Add(na);
                p.N.Add(nd);
                p.N.Add(nc);
                p.N.Add(nb);
            }
            else
            {
                p.V.Add(a);
                p.V.Add(b);
                p.V.Add(c);
                p.V.Add(d);
                p.N.Add(na);
                p.N.Add(nb);
                p.N.Add(nc);
                p.N.Add(nd);
            }
            p.T.Add(start);
            p.T.Add(start + 1);
            p.T.Add(start + 2);
            p.T.Add(start);
            p.T.Add(start + 2);
            p.T.Add(start + 3);
        }

        /// <summary>
        /// Same facing rule as AddQuad for a single triangle: b and c are swapped when the cross
        /// product of (b-a, c-a) points away from want.
        /// </summary>
        private static void AddTri(Part p, Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc, Vector3 want)
        {
            int start = p.V.Count;
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), want) < 0f)
            {
                p.V.Add(a);
                p.V.Add(c);
                p.V.Add(b);
                p.N.Add(na);
                p.N.Add(nc);
                p.N.Add(nb);
            }
            else
            {
                p.V.Add(a);
                p.V.Add(b);
                p.V.Add(c);
                p.N.Add(na);
                p.N.Add(nb);
                p.N.Add(nc);
            }
            p.T.Add(start);
            p.T.Add(start + 1);
            p.T.Add(start + 2);
        }

        // ----------------------------------------------------------------
        // 材质：取原版建筑材质为模板，按槽位写恒定染色/自发光
        // ----------------------------------------------------------------
        public static Material[] BuildMaterials()
        {
            Get();
            Material[] templates = TemplateMaterials();
            // Without templates, baseMat and glassMat are null and CreateFor builds every material
            // from a fallback shader.
            HasTemplate = templates.Length != 0;
            if (!HasTemplate)
                Plugin.Log.LogError("找不到可用的原版建筑材质模板，将退化为无实例化材质（建筑可能不显示）");

            Material baseMat = PickBase(templates);
            Material glassMat = PickGlass(templates);
            if (baseMat != null)
            {
                Plugin.Log.LogInfo("材质模板: " + baseMat.name + " shader=" + (baseMat.shader != null ? baseMat.shader.name : "null")
                    + " / 玻璃模板: " + (glassMat != null ? glassMat.name : "未找到，按 shader 兜底"));
            }

            int count = SubmeshMaterial.Length;
            Material[] mats = new Material[count];
            for (int s = 0; s < count; s++)
                mats[s] = CreateFor(SubmeshMaterial[s] == MatGlass && glassMat != null ? glassMat : baseMat, SubmeshMaterial[s]);

            StringBuilder sb = new StringBuilder("[配色] 参考近程电浆塔(turret-plasma-ground):");
            for (int s = 0; s < count; s++)
            {
                int slot = SubmeshMaterial[s];
                // Clamping keeps an out-of-range slot from throwing while the log is written; it
                // clamps the same way as CreateFor.
                sb.Append(" #").Append(s).Append("(slot").Append(slot).Append(") 染色=")
                    .Append(Tints[Mathf.Clamp(slot, 0, Tints.Length - 1)])
                    .Append(" 自发光=").Append(Glows[Mathf.Clamp(slot, 0, Glows.Length - 1)])
                    .Append("×").Append(GlowMul[Mathf.Clamp(slot, 0, GlowMul.Length - 1)]);
            }
            Plugin.Log.LogInfo(sb.ToString());
            return mats;
        }

        public static bool HasTemplate { get; private set; }

        /// <summary>
        /// Three sources in order: power-exchanger items, then any item, then the prefab; the first
        /// non-empty result wins.
        /// </summary>
        private static Material[] TemplateMaterials()
        {
            Material[] mats = ScanProtoMaterials(true);
            if (mats.Length != 0) return mats;
            mats = ScanProtoMaterials(false);
            if (mats.Length != 0) return mats;
            return MaterialsFromPrefab();
        }

        /// <summary>
        /// Returns the first-LOD material array of the first suitable item in data order, skipping
        /// the item whose ID is C.ItemId and items without a prefab description. The array is
        /// returned as is, not copied; CreateFor copies materials before changing them.
        /// </summary>
        private static Material[] ScanProtoMaterials(bool onlyExchanger)
        {
            if (LDB.items == null || LDB.items.dataArray == null) return new Material[0];
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item == null || item.ID == C.ItemId || item.prefabDesc == null) continue;
                if (onlyExchanger && !item.prefabDesc.isPowerExchanger) continue;
                Material[][] lods = item.prefabDesc.lodMaterials;
                if (lods != null && lods.Length != 0 && lods[0] != null && lods[0].Length != 0)
                    return lods[0];
            }
            return new Material[0];
        }

        /// <summary>
        /// A missing prefab, missing LOD data or any exception all give an empty array; exceptions
        /// are logged as warnings.
        /// </summary>
        private static Material[] MaterialsFromPrefab()
        {
            try
            {
                GameObject prefab = Resources.Load<GameObject>("Entities/Prefabs/energy-exchanger");
                if (prefab == null) return new Material[0];
                LODModelDesc desc = prefab.GetComponentInChildren<LODModelDesc>(true);
                if (desc == null || desc.lodMeshDatas == null || desc.lodMeshDatas.Length == 0) return new Material[0];
                Material[] mats = desc.lodMeshDatas[0].materials;
                if (mats == null || mats.Length == 0) return new Material[0];
                Plugin.Log.LogInfo("材质模板取自 prefab: Entities/Prefabs/energy-exchanger，共 " + mats.Length.ToString() + " 个");
                return mats;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("从 prefab 取材质失败: " + ex.Message);
                return new Material[0];
            }
        }

        /// <summary>
        /// Case-insensitive name match: the first material whose name contains "glass" but not
        /// "black", or null when none does.
        /// </summary>
        private static Material PickGlass(Material[] src)
        {
            if (src == null) return null;
            for (int k = 0; k < src.Length; k++)
            {
                Material mat = src[k];
                if (mat == null) continue;
                string name = (mat.name ?? string.Empty).ToLowerInvariant();
                if (name.Contains("glass") && !name.Contains("black")) return mat;
            }
            return null;
        }

        /// <summary>按三轮放宽条件挑主体模板：先找交换器主体材质，再找任意非特殊材质，最后取第一个非空。</summary>
        private static Material PickBase(Material[] src)
        {
            if (src == null || src.Length == 0) return null;
            for (int pass = 0; pass < 3; pass++)
            {
                for (int k = 0; k < src.Length; k++)
                {
                    Material mat = src[k];
                    if (mat == null) continue;
                    string name = (mat.name ?? string.Empty).ToLowerInvariant();
                    bool special = name.Contains("glass") || name.Contains("effect") || name.Contains("black")
                        || name.Contains("ruins") || name.Contains("wreck") || name.Contains("mcl");
                    if (pass == 0)
                    {
                        if (!special && name.Contains("exchanger")) return mat;
                    }
                    else if (pass == 1)
                    {
                        if (!special) return mat;
                    }
                    else
                    {
                        return mat;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Slots are clamped into the table range, e.g. 9 becomes 5 and is styled as glass, while
        /// the material name keeps the raw number. The template is copied, so the shared original
        /// stays unchanged.
        /// </summary>
        private static Material CreateFor(Material baseMat, int matSlot)
        {
            int slot = Mathf.Clamp(matSlot, 0, Tints.Length - 1);
            Material mat;
            if (baseMat != null)
            {
                mat = new Material(baseMat);
            }
            else
            {
                // Without a template, the first shader found among these names is used for a fresh
                // material.
                Shader fallback = Shader.Find("VF Shaders/Forward/PBR Standard");
                if (fallback == null) fallback = Shader.Find("Standard");
                mat = new Material(fallback != null ? fallback : Shader.Find("Diffuse"));
            }
            mat.name = "energy-hub-mat-" + matSlot.ToString();
            mat.enableInstancing = true;

            Shader original = mat.shader;
            // Non-glass slots leave the exchanger shader for plain PBR when that shader can be
            // found; otherwise the copied shader stays.
            if (slot != MatGlass && original != null && original.name.Contains("Energy Exchanger"))
            {
                Shader pbr = Shader.Find("VF Shaders/Forward/PBR Standard") ?? Shader.Find("VF Shaders/Forward/PBR Standard (Instanced)");
                if (pbr != null)
                {
                    mat.shader = pbr;
                    if (!_shaderSwapped)
                    {
                        _shaderSwapped = true;
                        Plugin.Log.LogInfo("材质 shader 已从 " + original.name + " 切换为 " + pbr.name + "（去掉按工作状态调制的自发光，配色恒定）");
                    }
                }
            }

            // A glass slot whose shader name lacks "Glass" is moved to the glass shader when it
            // exists.
            if (slot == MatGlass)
            {
                if (mat.shader == null || !mat.shader.name.Contains("Glass"))
                {
                    Shader glassShader = Shader.Find("VF Shaders/Forward/PBR Standard Glass");
                    if (glassShader != null) mat.shader = glassShader;
                }
            }
            // Glass is set up for alpha blending: rim colour, no alpha clip, transparent tag and
            // queue 3000, and alpha-blend keywords; each property is written only if the shader
            // declares it.
            if (slot == MatGlass)
            {
                if (mat.HasProperty("_RimColor")) mat.SetColor("_RimColor", new Color(0.74f, 0.64f, 1f, 1f));
                if (mat.HasProperty("_AlphaClip")) mat.SetFloat("_AlphaClip", 0f);
                if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", 2f);
                if (mat.HasProperty("_Mode")) mat.SetFloat("_Mode", 3f);
                mat.SetOverrideTag("RenderType", "Transparent");
                mat.renderQueue = 3000;
                mat.DisableKeyword("_ALPHATEST_ON");
                mat.EnableKeyword("_ALPHABLEND_ON");
            }

            if (mat.HasProperty("_ToggleVerta")) mat.SetFloat("_ToggleVerta", 0f);
            // Runs after any shader change, so it scans the shader the material finally uses.
            ClearEmissionModulators(mat, slot);

            // Glass tint carries alpha 0.19; the other tints are opaque.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Tints[slot]);
            // A GlowMul of 0 turns emission off. A positive value turns it on with emission colour
            // white, so the glow colour comes from the solid texture, e.g. slot 2 uses Glows[2] at
            // ×1.8.
            float glowMul = GlowMul[slot];
            if (mat.HasProperty("_EmissionSwitch")) mat.SetFloat("_EmissionSwitch", glowMul > 0f ? 1f : 0f);
            if (mat.HasProperty("_EmissionMultiplier")) mat.SetFloat("_EmissionMultiplier", glowMul > 0f ? glowMul : 0f);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.white);
            if (mat.HasProperty("_EmissionTex"))
            {
                mat.SetTexture("_EmissionTex", SolidTex(Glows[slot]));
                if (glowMul > 0f) mat.EnableKeyword("_EMISSION");
                else mat.DisableKeyword("_EMISSION");
            }
            if (mat.HasProperty("_EmissionUsePower")) mat.SetFloat("_EmissionUsePower", 0f);
            if (mat.HasProperty("_EmissionJitter")) mat.SetFloat("_EmissionJitter", 0f);

            // Logs only the first material created in this process, with the settings above
            // already applied.
            if (!_matLogged)
            {
                _matLogged = true;
                DumpMaterial(mat);
            }
            return mat;
        }

        /// <summary>按颜色缓存的 4×4 纯色贴图（用作自发光贴图）。</summary>
        private static Texture2D SolidTex(Color c)
        {
            int key = (int)(Mathf.Clamp01(c.r) * 255f) << 16 | (int)(Mathf.Clamp01(c.g) * 255f) << 8 | (int)(Mathf.Clamp01(c.b) * 255f);
            Texture2D tex;
            // A cached texture that has been destroyed compares equal to null and is rebuilt.
            if (_solidTex.TryGetValue(key, out tex) && tex != null) return tex;

            tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[16];
            Color32 px = new Color32((byte)(Mathf.Clamp01(c.r) * 255f), (byte)(Mathf.Clamp01(c.g) * 255f), (byte)(Mathf.Clamp01(c.b) * 255f), 255);
            for (int k = 0; k < pixels.Length; k++) pixels[k] = px;
            tex.SetPixels32(pixels);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "hub-glow-" + key.ToString("X6");
            _solidTex[key] = tex;
            return tex;
        }

        /// <summary>把 shader 里会随工作状态变化的自发光调制参数清零，让配色恒定。</summary>
        private static void ClearEmissionModulators(Material m, int slot)
        {
            if (m == null || m.shader == null) return;
            Shader shader = m.shader;
            int propCount;
            try
            {
                propCount = shader.GetPropertyCount();
            }
            catch
            {
                return;
            }

            StringBuilder cleared = null;
            for (int k = 0; k < propCount; k++)
            {
                string prop;
                try
                {
                    if (shader.GetPropertyType(k) != ShaderPropertyType.Float) continue;
                    prop = shader.GetPropertyName(k);
                }
                catch
                {
                    continue;
                }
                if (string.IsNullOrEmpty(prop)) continue;

                string lower = prop.ToLowerInvariant();
                if (lower.IndexOf("_emission", System.StringComparison.Ordinal) != 0
                    || prop == "_EmissionMultiplier" || prop == "_EmissionSwitch") continue;

                bool isModulator = false;
                for (int n = 0; n < ModulatorKeys.Length && !isModulator; n++)
                    isModulator = lower.IndexOf(ModulatorKeys[n], System.StringComparison.Ordinal) >= 0;
                if (!isModulator) continue;

                float value;
                try
                {
                    value = m.GetFloat(prop);
                }
                catch
                {
                    continue;
                }
                if (Mathf.Approximately(value, 0f)) continue;

                m.SetFloat(prop, 0f);
                if (cleared == null) cleared = new StringBuilder();
                if (cleared.Length > 0) cleared.Append(", ");
                cleared.Append(prop).Append('=').Append(value.ToString("0.###"));
            }

            if (cleared != null)
                Plugin.Log.LogInfo("材质#" + slot.ToString() + " 已关闭自发光调制开关（会跟着工作状态闪）: " + cleared.ToString());
        }

        /// <summary>
        /// Logs the listed colour, float and texture properties that the material declares; any
        /// exception while reading turns into a warning.
        /// </summary>
        private static void DumpMaterial(Material m)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("材质自检(原版参数): name=").Append(m.name).Append(" shader=").Append(m.shader != null ? m.shader.name : "null");
                sb.Append(" tex=[").Append(string.Join(",", m.GetTexturePropertyNames())).Append(']');

                string[] colorProps = { "_Color", "_TintColor", "_EmissionColor", "_EmissionMask", "_SpecularColor" };
                for (int k = 0; k < colorProps.Length; k++)
                {
                    if (m.HasProperty(colorProps[k]))
                        sb.Append(' ').Append(colorProps[k]).Append('=').Append(m.GetColor(colorProps[k]));
                }

                string[] floatProps = { "_AlbedoMultiplier", "_EmissionMultiplier", "_EmissionSwitch", "_EmissionUsePower",
                    "_EmissionJitter", "_Metallic", "_Glossiness", "_SmoothMultiplier", "_ToggleVerta" };
                for (int k = 0; k < floatProps.Length; k++)
                {
                    if (m.HasProperty(floatProps[k]))
                        sb.Append(' ').Append(floatProps[k]).Append('=').Append(m.GetFloat(floatProps[k]));
                }

                string[] texProps = { "_MainTex", "_EmissionTex", "_MS_Tex", "_NormalTex", "_EmissionJitterTex" };
                for (int k = 0; k < texProps.Length; k++)
                {
                    string prop = texProps[k];
                    if (!m.HasProperty(prop)) continue;
                    Texture2D tex = m.GetTexture(prop) as Texture2D;
                    sb.Append(' ').Append(prop).Append('=').Append(tex != null ? tex.name + "(" + tex.width.ToString() + ")" : "null");
                }

                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("材质自检失败: " + ex.Message);
            }
        }

        // 嵌入模型里整段丢弃的材质槽位。
        private static readonly HashSet<int> SkipMaterials = new HashSet<int> { MatConduit };

        // 每个子网格对应的材质槽位。
        public static int[] SubmeshMaterial = new int[0];

        /// <summary>
        /// Indexed by slot; slots 1, 4 and 5 share the same UV.
        /// </summary>
        private static readonly Vector2[] Swatches = {
            new Vector2(0.2532f, 0.948f),
            new Vector2(0.927f, 0.9968f),
            new Vector2(0.7161f, 0.8914f),
            new Vector2(0.9036f, 0.8718f),
            new Vector2(0.927f, 0.9968f),
            new Vector2(0.927f, 0.9968f),
        };
        /// <summary>
        /// Indexed by slot and written to _Color; only the glass entry has alpha below 1.
        /// </summary>
        private static readonly Color[] Tints = {
            new Color(0.98f, 0.93f, 0.86f),
            new Color(0.82f, 0.79f, 0.93f),
            new Color(0.26f, 0.18f, 0.42f),
            new Color(0.55f, 0.3f, 0.22f),
            new Color(1f, 0.36f, 0.3f),
            new Color(0.58f, 0.62f, 0.95f, 0.19f),
        };
        /// <summary>
        /// Indexed by slot and baked into the emission texture; hull and dark are black, and slots
        /// 3 and 4 share one colour and so one texture.
        /// </summary>
        private static readonly Color[] Glows = {
            Color.black,
            Color.black,
            new Color(0.753f, 0.565f, 0.992f),
            new Color(1f, 0.363f, 0.297f),
            new Color(1f, 0.363f, 0.297f),
            new Color(0.62f, 0.5f, 1f),
        };
        /// <summary>
        /// Emission multiplier by slot; 0 turns emission off for that slot.
        /// </summary>
        private static readonly float[] GlowMul = { 0f, 0f, 1.8f, 2f, 2f, 0.55f };

        /// <summary>
        /// Textures from SolidTex, keyed by packed RGB.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> _solidTex = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Plain substrings matched anywhere in lower-cased property names, so a short key such as
        /// "use" matches any name containing those letters.
        /// </summary>
        private static readonly string[] ModulatorKeys = {
            "use", "jitter", "anim", "state", "speed", "flow", "scroll", "pulse", "time", "power", "breath", "blink", "flicker"
        };

        /// <summary>
        /// One part's geometry: V and N always grow together, one normal per vertex, and T holds
        /// triangle indices local to this part, which Commit shifts into the shared lists.
        /// </summary>
        private class Part
        {
            public readonly List<Vector3> V = new List<Vector3>(256);
            public readonly List<Vector3> N = new List<Vector3>(256);
            public readonly List<int> T = new List<int>(512);
        }
    }
}
