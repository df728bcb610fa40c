/*
 * Replaces the look of vanilla weapon prefabs with meshes read from embedded resources, while
 * keeping each prefab's attach transform, so the vanilla hand pivot and animations still apply.
 * Each Apply method follows the same order. Measure finds the vanilla renderers and their combined
 * box in attach space. The method then derives length, width and facing axes plus a scale from
 * that box. It disables the vanilla renderers, builds a WA_Model child with its own mesh and
 * materials, and returns an FxAnchor for effects. Materials are cleaned copies of the vanilla
 * material or of a cached iron sword material. Two static fields are shared across calls: that
 * cached material and a once-only shader log flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace WhisperArsenal
{
    /// <summary>
    /// Troca os modelos das armas vanilla por modelos próprios, lidos de recursos
    /// embutidos na DLL.
    /// 
    /// <para>O modelo novo toma o lugar do vanilla dentro do mesmo <c>attach</c>:
    /// o pivô na mão e a animação dos donos vanilla seguem valendo. O que o
    /// vanilla desenha é escondido, e os efeitos passam a medir o modelo novo.</para>
    /// </summary>
    internal static class CustomModels
    {
        /// <summary>
        /// Set by LogShaderOnce on its first call with a material; because it is static, the shader
        /// report is logged once per process, not once per weapon.
        /// </summary>
        private static bool _loggedShader;
        /// <summary>
        /// Palette rows that BowDrawDeltas treats as the bow string. Vertices whose UV falls in
        /// either row get the string's pull motion instead of the limb bend.
        /// </summary>
        private const int StringRowSteel = 31;
        private const int StringRowGlow = 51;

        /// <summary>Material vanilla do cabo da espada.</summary>
        private static Material _swordTemplate;

        /// <summary>
        /// Result of Measure. Attach is the transform new objects are parented to. Renderers holds
        /// every vanilla mesh renderer found under it, including ones without a mesh. Box is their
        /// combined bounds in Attach's local space. Apply methods take Renderers[0] as the source
        /// of layer, shadow settings and base material.
        /// </summary>
        private struct Frame
        {
            public Transform Attach;
            public List<Renderer> Renderers;
            public Bounds Box;
        }

        /// <summary>
        /// Face of the vanilla shield in attach space. Normal runs along the thinnest axis, Up
        /// along the longer face axis, and FaceSize is that longer axis's length.
        /// </summary>
        private struct ShieldPlane
        {
            public Vector3 Center;
            public Vector3 Normal;
            public Vector3 Up;
            public float FaceSize;
            public float HalfThickness;
        }

        /// <summary>
        /// Vertex data of one .wamesh resource in model space, kept apart from Unity's Mesh so
        /// callers can read positions and UVs, re-split triangles or bake transforms before
        /// building the real mesh. Bounds covers every position and drives the staff, bow and
        /// shield scaling.
        /// </summary>
        private sealed class RawMesh
        {
            public string Name;
            public Vector3[] Positions;
            public Vector3[] Normals;
            public Vector2[] Uvs;
            public int[] Indices;
            public Bounds Bounds;

            /// <summary>
            /// The resource layout is an int32 vertex count, then 8 floats per vertex (position
            /// xyz, normal xyz, uv xy), then an int32 index count and that many int32 indices, read
            /// in little-endian order by BinaryReader. Returns null after logging if the resource
            /// is missing or unreadable.
            /// </summary>
            public static RawMesh Load(string model)
            {
                byte[] data = TextureTools.ReadResource(model + ".wamesh");
                if (data == null)
                {
                    Plugin.Log.LogError("Modelo '" + model + "' não encontrado dentro da DLL.");
                    return null;
                }
                // Reading past the end of data, a negative count or an empty vertex list all throw
                // inside this block and land in the catch below, so a truncated resource yields
                // null instead of a half-filled mesh.
                try
                {
                    using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
                    {
                        int vertexCount = r.ReadInt32();
                        RawMesh mesh = new RawMesh
                        {
                            Name = model,
                            Positions = new Vector3[vertexCount],
                            Normals = new Vector3[vertexCount],
                            Uvs = new Vector2[vertexCount]
                        };
                        for (int i = 0; i < vertexCount; i++)
                        {
                            mesh.Positions[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            mesh.Normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            mesh.Uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                        }
                        int indexCount = r.ReadInt32();
                        mesh.Indices = new int[indexCount];
                        for (int i = 0; i < indexCount; i++) mesh.Indices[i] = r.ReadInt32();
                        // Bounds is seeded from the first position with zero size, so it hugs the
                        // data exactly instead of always including the origin; zero vertices
                        // throws here.
                        Bounds b = new Bounds(mesh.Positions[0], Vector3.zero);
                        foreach (Vector3 p in mesh.Positions) b.Encapsulate(p);
                        mesh.Bounds = b;
                        return mesh;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Modelo '" + model + "' corrompido: " + e.Message);
                    return null;
                }
            }

            /// <summary>
            /// Single-submesh mesh with the file's UVs unchanged; triangle indices are used as
            /// read, three per triangle.
            /// </summary>
            public Mesh ToMesh()
            {
                Mesh mesh = new Mesh { name = "WA_" + Name };
                // 16-bit index buffers can address at most 65535 vertices, so larger meshes switch
                // to 32-bit indices before any index data is assigned.
                if (Positions.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.vertices = Positions;
                mesh.normals = Normals;
                mesh.uv = Uvs;
                mesh.triangles = Indices;
                mesh.RecalculateBounds();
                return mesh;
            }

            /// <summary>Como <see cref="ToMesh()"/>, mas com o material escolhido pela
            /// posição do vértice na textura.</summary>
            public Mesh ToMesh(Func<Vector2, bool> second)
            {
                // Two submeshes: triangles for which the predicate returns true go to submesh 1,
                // the rest to submesh 0, matching a two-material array.
                return ToMesh(uv => second(uv) ? 1 : 0, 2);
            }

            /// <summary>Versão geral: cada parte vira um sub-modelo próprio.</summary>
            public Mesh ToMesh(Func<Vector2, int> part, int count)
            {
                // One index list per submesh. A triangle's submesh is decided by the UV of its
                // first vertex only, so a triangle straddling two palette zones follows that
                // vertex.
                List<int>[] buckets = new List<int>[count];
                for (int i = 0; i < count; i++) buckets[i] = new List<int>();
                for (int i = 0; i < Indices.Length; i += 3)
                {
                    // Out-of-range zone numbers are clamped, so a part function returning -1 or
                    // count lands in the first or last submesh instead of throwing.
                    int zone = Mathf.Clamp(part(Uvs[Indices[i]]), 0, count - 1);
                    List<int> b = buckets[zone];
                    b.Add(Indices[i]);
                    b.Add(Indices[i + 1]);
                    b.Add(Indices[i + 2]);
                }
                Mesh mesh = new Mesh { name = "WA_" + Name };
                if (Positions.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
                // Every submesh shares the full vertex array; only the triangle lists differ, so
                // vertex indices need no remapping.
                mesh.vertices = Positions;
                mesh.normals = Normals;
                mesh.uv = Uvs;
                mesh.subMeshCount = count;
                for (int i = 0; i < count; i++) mesh.SetTriangles(buckets[i], i);
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        /// <summary>Perfil da lâmina ao longo do comprimento: pomo, guarda e início
        /// da lâmina, medidos pela largura de cada fatia.</summary>
        private struct BladeProfile
        {
            public float Length;
            public float PommelTop;
            public float GuardBottom;
            public float GuardTop;

            /// <summary>
            /// Slices the model into 50 equal rows along y, from 0 up to the highest vertex. The
            /// guard is taken as the first run of rows in the lower 25 that are at least 40% as
            /// wide as the widest lower row.
            /// </summary>
            public static BladeProfile Of(RawMesh raw)
            {
                // Rows are measured from y = 0, not from the lowest vertex, so the model is
                // expected to stand with its pommel near the origin; vertices below 0 fall into
                // row 0.
                float length = raw.Positions.Max(p => p.y);
                float[] width = Enumerable.Repeat(-1f, 50).ToArray();
                float[] minX = Enumerable.Repeat(float.MaxValue, 50).ToArray();
                float[] maxX = Enumerable.Repeat(float.MinValue, 50).ToArray();
                foreach (Vector3 v in raw.Positions)
                {
                    // Example: length 2, v.y 0.83 gives (0.83 / 2 × 50) = 20.75, so row 20. The
                    // top vertex gives row 50 and is clamped into row 49.
                    int row = Mathf.Clamp((int)(v.y / length * 50f), 0, 49);
                    minX[row] = Mathf.Min(minX[row], v.x);
                    maxX[row] = Mathf.Max(maxX[row], v.x);
                }
                // Rows no vertex reached keep width -1. That value is below any threshold, so they
                // neither count as guard nor stop the start scan early.
                for (int i = 0; i < 50; i++)
                    if (maxX[i] >= minX[i]) width[i] = maxX[i] - minX[i];

                // A guarda é a fatia mais larga da metade de baixo.
                int half = 25;
                float widest = 0f;
                // Only the lower half is searched for the widest row, so a wide blade tip in the
                // upper half cannot be mistaken for the guard.
                for (int i = 0; i < half; i++) widest = Mathf.Max(widest, width[i]);
                int start = 0;
                while (start < half && width[start] < widest * 0.4f) start++;
                int end = start;
                while (end < 50 && width[end] >= widest * 0.4f) end++;
                // No lower row reached the mark, so fixed fractions are used: pommel top at 4%,
                // guard from 20% to 25% of the length.
                if (start >= half)
                {
                    return new BladeProfile
                    {
                        Length = length,
                        PommelTop = length * 0.04f,
                        GuardBottom = length * 0.2f,
                        GuardTop = length * 0.25f
                    };
                }
                // Example: length 2 and start 10 give guardBottom 10 × 2 / 50 = 0.4, and the
                // pommel top becomes min(0.08, 0.2) = 0.08.
                float guardBottom = start * length / 50f;
                return new BladeProfile
                {
                    Length = length,
                    PommelTop = Mathf.Min(length * 0.04f, guardBottom * 0.5f),
                    GuardBottom = guardBottom,
                    GuardTop = end * length / 50f
                };
            }
        }

        // ------------------------------------------------------------------ lâmina

        /// <summary>
        /// Aplica o modelo de lâmina no <c>attach</c> do prefab da espada, no lugar do
        /// mesh vanilla, com o alcance medido do prefab vanilla.
        /// </summary>
        public static bool ApplyBlade(GameObject prefab, WeaponDefinition def, out FxAnchor fx)
        {
            // The model is loaded and the vanilla prefab measured before anything is changed, so
            // an early false return leaves the prefab as it was.
            fx = null;
            RawMesh raw = RawMesh.Load(def.Model);
            Frame f;
            if (raw == null || !Measure(prefab, out f)) return false;

            Vector3 size = f.Box.size;
            // The vanilla box's longest axis is the blade length and its second longest the blade
            // width; the model's x, y and z are mapped onto width, length and the remaining
            // thickness axis.
            int lengthAxis = LargestAxis(size);
            int width = Enumerable.Range(0, 3).Where(a => a != lengthAxis)
                .OrderByDescending(a => size[a]).First();
            // The hand sits at the attach origin, so the end of the box farther from the origin is
            // taken as the tip. On a tie the positive end wins.
            float sign = Mathf.Abs(f.Box.max[lengthAxis]) >= Mathf.Abs(f.Box.min[lengthAxis]) ? 1f : -1f;
            Vector3 along = Axis(lengthAxis) * sign;
            Vector3 up = Axis(width);

            BladeProfile p = BladeProfile.Of(raw);
            // GripBias, clamped to 0..1, places the hand between the pommel top (0) and the guard
            // bottom (1). HandAt and BladeStartAt are fractions of the model length and override
            // the measured values when positive.
            float handAt = Mathf.Lerp(p.PommelTop, p.GuardBottom, Mathf.Clamp01(def.GripBias));
            if (def.HandAt > 0f) handAt = def.HandAt * p.Length;   // posição explícita na receita
            if (def.BladeStartAt > 0f) p.GuardTop = def.BladeStartAt * p.Length;
            // Reach is the vanilla distance from hand to tip. ReachFrom borrows it from another
            // prefab and is silently ignored if that prefab is missing or unmeasurable.
            float reach = Reach(f);
            if (!string.IsNullOrEmpty(def.ReachFrom))
            {
                GameObject shared = PrefabManager.Instance.GetPrefab(def.ReachFrom);
                Frame sf;
                if (shared != null && Measure(shared, out sf)) reach = Reach(sf);
            }
            // The model from the hand up to its top is scaled to cover the vanilla reach. Example:
            // reach 1.2, ModelLengthScale 1, length 2, handAt 0.4 gives 1.2 / 1.6 = 0.75 game
            // units per model unit. The 0.0001 floor avoids dividing by zero when the hand is at
            // the top.
            float modelToGame = reach * def.ModelLengthScale / Mathf.Max(0.0001f, p.Length - handAt);

            // Keeps the vanilla box's cross-section centre but zeroes the length coordinate, then
            // steps back along the blade by the scaled handAt, so the model's grip point lands on
            // the attach origin.
            Vector3 vanillaCenter = f.Box.center;
            vanillaCenter[lengthAxis] = 0f;
            Vector3 origin = vanillaCenter - along * (handAt * modelToGame);

            // The first vanilla renderer provides the layer, shadow settings and base material for
            // everything built below.
            Renderer main = f.Renderers[0];
            LogShaderOnce(main.sharedMaterial);
            // Vanilla renderers are only disabled, not destroyed. MeshRenderers still finds them
            // on a later pass, while the WA_ objects added here are filtered out.
            foreach (Renderer r in f.Renderers) r.enabled = false;

            Texture2D paletteTex = TextureTools.RecoloredPalette(def.Palette, def.Tint, def.AccentMinSaturation);
            // The unrecoloured palette is passed here, so the metal colour comes from the
            // palette's own colours, not the tinted copy used by the hilt material.
            Mesh altMesh = BuildBladeMesh(raw, p, TextureTools.Palette(def.Palette), out Color metalColor);

            GameObject obj = new GameObject("WA_Model") { layer = main.gameObject.layer };
            obj.transform.SetParent(f.Attach, false);
            obj.transform.localPosition = origin;
            // LookRotation puts model y on the blade direction and model z on cross(up, along);
            // the resulting model x is the width axis. This is why localScale below is (width,
            // length, thickness).
            obj.transform.localRotation = Quaternion.LookRotation(Vector3.Cross(up, along), along);
            // Espessura e largura são escalas independentes; a espessura usa a
            // largura quando não vem na receita.
            float scaleW = modelToGame * def.ModelWidthScale;
            float scaleT = modelToGame * (def.ModelThicknessScale > 0f
                ? def.ModelThicknessScale : def.ModelWidthScale);
            obj.transform.localScale = new Vector3(scaleW, modelToGame, scaleT);

            Texture2D bladeAlbedo = TextureTools.BladeTexture(metalColor, def.Tint, def.Element,
                def.BladeDarkness, out Texture2D bladeGlow);
            // Material order must match BuildBladeMesh's submeshes: index 0 is the hilt with
            // palette UVs, index 1 the blade with its generated UVs.
            Material[] mats = { PaletteMaterial(main.sharedMaterial, paletteTex),
                BladeMaterial(main.sharedMaterial, bladeAlbedo, bladeGlow, def.Tint, def.Glow) };

            List<(Mesh, Vector3, int)> pieces = new List<(Mesh, Vector3, int)>();
            // Splitting runs on the finished two-submesh mesh, so each piece keeps both submeshes
            // and can share the same material array.
            if (def.FloatingPieces) altMesh = SplitPieces(altMesh, p.GuardTop, pieces);

            obj.AddComponent<MeshFilter>().sharedMesh = altMesh;
            MeshRenderer altRenderer = obj.AddComponent<MeshRenderer>();
            altRenderer.shadowCastingMode = main.shadowCastingMode;
            altRenderer.receiveShadows = main.receiveShadows;
            altRenderer.sharedMaterials = mats;
            // Added only when an element is set. The floating pieces below follow the same rule,
            // so every blade part behaves alike.
            if (def.Element != Element.None) obj.AddComponent<WABladeScroll>();

            // Pedaços que flutuam, cada um com o seu próprio movimento.
            for (int i = 0; i < pieces.Count; i++)
            {
                // Pieces are children of WA_Model, so they inherit its rotation and non-uniform
                // scale, and their positions and float distances are in model units.
                GameObject pieceObj = new GameObject("WA_Piece" + i) { layer = obj.layer };
                pieceObj.transform.SetParent(obj.transform, false);
                pieceObj.transform.localPosition = pieces[i].Item2;
                pieceObj.AddComponent<MeshFilter>().sharedMesh = pieces[i].Item1;
                var pr = pieceObj.AddComponent<MeshRenderer>();
                pr.shadowCastingMode = main.shadowCastingMode;
                pr.receiveShadows = main.receiveShadows;
                pr.sharedMaterials = mats;
                if (def.Element != Element.None) pieceObj.AddComponent<WABladeScroll>();
                var fp = pieceObj.AddComponent<WAFloatPiece>();
                fp.Base = pieces[i].Item2;
                fp.Along = p.Length * 0.025f;           // sobe e desce ~2,5% da lâmina
                fp.Side = p.Length * 0.02f;             // vai e volta pro lado, ~2%
                fp.Tilt = 25f;
                // Example: the third piece (i = 2) spins at 74 with phase 2.74, so neighbouring
                // pieces never move in step.
                fp.Spin = 60f + i * 7f;                 // cada um no seu ritmo
                fp.Speed = 1.6f;
                fp.Phase = i * 1.37f;
            }
            if (pieces.Count > 0) Plugin.Log.LogInfo(prefab.name + ": " + pieces.Count + " pedaço(s) da lâmina flutuando.");

            // Effects cover the blade from its start (GuardTop) to 97% of the model length,
            // converted to attach space with the same origin and scale as the model.
            Vector3 fxA = origin + along * (p.GuardTop * modelToGame);
            Vector3 fxB = origin + along * (p.Length * 0.97f * modelToGame);
            fx = new FxAnchor
            {
                Parent = f.Attach,
                Center = (fxA + fxB) * 0.5f,
                Rotation = Quaternion.FromToRotation(Vector3.right, along),
                HalfLength = (fxB - fxA).magnitude * 0.5f
            };

            Plugin.Log.LogInfo(prefab.name + ": cabo em " + (handAt / p.Length).ToString("P0") + " do modelo, guarda " +
                (p.GuardBottom / p.Length).ToString("P0") + "-" + (p.GuardTop / p.Length).ToString("P0") +
                ", alcance " + reach.ToString("F2") + ", escala " + modelToGame.ToString("F4"));
            return true;
        }

        /// <summary>
        /// Pedaços soltos, que não tocam os demais, saem da malha numa malha própria,
        /// centrada no pedaço e devolvida em <paramref name="pieces"/>.
        /// </summary>
        private static Mesh SplitPieces(Mesh mesh, float bladeStart, List<(Mesh, Vector3, int)> pieces)
        {
            // Finds connected parts of the mesh by shared vertex positions and detaches the
            // qualifying ones into their own meshes. Returns the original mesh when none qualify,
            // so callers can always assign the result.
            Vector3[] pos = mesh.vertices;
            Vector3[] nrm = mesh.normals;
            Vector2[] uv = mesh.uv;
            float len = mesh.bounds.size.y;

            // Vértices na mesma posição (em 1/2000 do comprimento) contam como um só.
            float weldTol = 2000f;
            Dictionary<Vector3Int, int> grid = new Dictionary<Vector3Int, int>();
            int[] weldId = new int[pos.Length];
            for (int i = 0; i < pos.Length; i++)
            {
                // Positions are snapped to a grid of 1/2000 of the mesh height, so duplicated seam
                // vertices weld. Example: height 2 gives cells of 0.001; points 0.0004 apart
                // usually share a key but can fall on either side of a rounding boundary.
                Vector3Int key = Vector3Int.RoundToInt(pos[i] / len * weldTol);
                if (!grid.TryGetValue(key, out int gi)) grid[key] = gi = grid.Count;
                weldId[i] = gi;
            }
            int[] parent = Enumerable.Range(0, grid.Count).ToArray();
            // Union-find with path halving: each step points a node at its grandparent, keeping
            // later lookups short.
            int Root(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            var tris = new List<(int sub, int a, int b, int c)>();
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                int[] idx = mesh.GetTriangles(s);
                for (int i = 0; i < idx.Length; i += 3)
                {
                    tris.Add((s, idx[i], idx[i + 1], idx[i + 2]));
                    int ra = Root(weldId[idx[i]]), rb = Root(weldId[idx[i + 1]]), rc = Root(weldId[idx[i + 2]]);
                    // Joins the three vertices' sets under the first vertex's root, so every
                    // triangle ends in a single set with all triangles it touches.
                    parent[rb] = ra; parent[rc] = ra;
                }
            }
            // Each group is one connected part, keyed by the final root of its first vertex;
            // triangles of all submeshes are grouped together.
            var groups = tris.GroupBy(t => Root(weldId[t.a])).ToList();

            var keep = new List<(int, int, int, int)>();
            // Grupos de 20 ou mais triângulos, acima de 45% do comprimento e acima do
            // início da lâmina, viram pedaços flutuantes.
            float yMin = mesh.bounds.min.y;
            foreach (var g in groups)
            {
                // The group's lowest point decides eligibility. A part must have at least 20
                // triangles and lie wholly above 45% of the mesh height and above the blade start;
                // the hilt and the main blade usually touch the bottom and stay.
                float gMinY = g.Min(t => Mathf.Min(pos[t.a].y, Mathf.Min(pos[t.b].y, pos[t.c].y)));
                if (g.Count() >= 20 && gMinY > yMin + len * 0.45f && gMinY > bladeStart)
                {
                    var map = new Dictionary<int, int>();
                    var pv = new List<Vector3>(); var pn = new List<Vector3>(); var pu = new List<Vector2>();
                    var subIdx = new List<int>[mesh.subMeshCount];
                    for (int s = 0; s < subIdx.Length; s++) subIdx[s] = new List<int>();
                    // The group's bounds centre becomes the piece origin. Vertices are stored
                    // relative to it, and it is returned as the piece's offset, so placing the
                    // child there reproduces the original spot.
                    Bounds pb = new Bounds(pos[g.First().a], Vector3.zero);
                    foreach (var t in g) { pb.Encapsulate(pos[t.a]); pb.Encapsulate(pos[t.b]); pb.Encapsulate(pos[t.c]); }
                    Func<int, int> addP = i =>
                    {
                        // Each source vertex is copied once per piece through map, so shared
                        // vertices stay shared and indices point into the new arrays.
                        if (!map.TryGetValue(i, out int ni)) { map[i] = ni = pv.Count; pv.Add(pos[i] - pb.center); pn.Add(nrm[i]); pu.Add(uv[i]); }
                        return ni;
                    };
                    foreach (var t in g) { subIdx[t.sub].Add(addP(t.a)); subIdx[t.sub].Add(addP(t.b)); subIdx[t.sub].Add(addP(t.c)); }
                    Mesh pm = new Mesh { name = mesh.name + "_piece" };
                    pm.SetVertices(pv); pm.SetNormals(pn); pm.SetUVs(0, pu);
                    pm.subMeshCount = subIdx.Length;
                    for (int s = 0; s < subIdx.Length; s++) pm.SetTriangles(subIdx[s], s);
                    pm.RecalculateBounds();
                    pieces.Add((pm, pb.center, g.Count()));
                }
                else keep.AddRange(g);
            }

            if (pieces.Count == 0) return mesh;
            // The remaining mesh reuses the full vertex arrays; vertices of detached pieces stay
            // in them unreferenced, which keeps the kept triangle indices valid without remapping.
            Mesh remaining = new Mesh { name = mesh.name, indexFormat = mesh.indexFormat,
                vertices = pos, normals = nrm, uv = uv };
            remaining.subMeshCount = mesh.subMeshCount;
            for (int s = 0; s < mesh.subMeshCount; s++)
                remaining.SetTriangles(keep.Where(t => t.Item1 == s).SelectMany(t => new[] { t.Item2, t.Item3, t.Item4 }).ToList(), s);
            remaining.RecalculateBounds();
            return remaining;
        }

        /// <summary>Distância do cabo até a ponta do modelo vanilla.</summary>
        private static float Reach(Frame f)
        {
            // Reach is the vanilla box's extent from the attach origin toward its farther end
            // along the longest axis, using the same tip rule as ApplyBlade. Example: box -0.3 to
            // 0.9 gives 0.9.
            Vector3 size = f.Box.size;
            int axis = LargestAxis(size);
            float sign = Mathf.Abs(f.Box.max[axis]) >= Mathf.Abs(f.Box.min[axis]) ? 1f : -1f;
            float reach = sign > 0f ? f.Box.max[axis] : -f.Box.min[axis];
            return reach < size[axis] * 0.4f ? size[axis] * 0.8f : reach;
        }

        /// <summary>
        /// Separa o cabo (sub-malha 0) da lâmina (sub-malha 1). A lâmina ganha UV
        /// própria — largura relativa em x, comprimento em y — e a cor mais comum
        /// dela na paleta sai em <paramref name="metal"/>.
        /// </summary>
        private static Mesh BuildBladeMesh(RawMesh raw, BladeProfile p, Texture2D palette, out Color metal)
        {
            // The cut sits 0.5% of the length above the guard top, so triangles lying right on the
            // guard stay with the hilt.
            float split = p.GuardTop + p.Length * 0.005f;
            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> hilt = new List<int>();
            List<int> blade = new List<int>();
            Dictionary<int, int> hiltMap = new Dictionary<int, int>();
            Dictionary<int, int> bladeMap = new Dictionary<int, int>();
            Dictionary<Color, int> colors = new Dictionary<Color, int>();
            // Half-width of the blade in 40 rows from the guard top to the model top, measured as
            // the largest |x|, so the blade is expected to be centred on model x = 0.
            float[] halfWidth = new float[40];

            for (int t = 0; t < raw.Indices.Length; t += 3)
            {
                // First pass: only blade triangles, those with an average height above the cut,
                // set the widths, so the wider guard cannot inflate the blade's edge UVs.
                if (Centroid(raw, t) <= split) continue;
                for (int k = 0; k < 3; k++)
                {
                    Vector3 v = raw.Positions[raw.Indices[t + k]];
                    // Example: GuardTop 0.5, Length 2, v.y 1.25 gives (0.75 / 1.5) × 40 = row 20.
                    int row = Mathf.Clamp((int)((v.y - p.GuardTop) / (p.Length - p.GuardTop) * 40f), 0, 39);
                    halfWidth[row] = Mathf.Max(halfWidth[row], Mathf.Abs(v.x));
                }
            }
            // Rows no blade vertex reached stay 0. FillGaps fills them so the UV division below
            // never uses an empty row.
            FillGaps(halfWidth);

            for (int t = 0; t < raw.Indices.Length; t += 3)
            {
                bool isBlade = Centroid(raw, t) > split;
                for (int k = 0; k < 3; k++)
                {
                    int src = raw.Indices[t + k];
                    // Hilt and blade keep separate index maps, so a vertex used by both parts is
                    // copied once into each. Each copy can then carry its own UVs, palette for the
                    // hilt and generated for the blade.
                    Dictionary<int, int> map = isBlade ? bladeMap : hiltMap;
                    int idx;
                    if (!map.TryGetValue(src, out idx))
                    {
                        idx = verts.Count;
                        map[src] = idx;
                        Vector3 v = raw.Positions[src];
                        verts.Add(v);
                        norms.Add(raw.Normals[src]);
                        if (isBlade)
                        {
                            // Blade UV y runs 0 at the guard top to 1 at the model top; x is 0 on
                            // the centre line and 1 at the row's edge. Example: |x| 0.03 in a row
                            // with half-width 0.06 gives u 0.5.
                            float along = Mathf.Clamp01((v.y - p.GuardTop) / Mathf.Max(0.0001f, p.Length - p.GuardTop));
                            int row = Mathf.Clamp((int)(along * 40f), 0, 39);
                            float across = Mathf.Clamp01(Mathf.Abs(v.x) / Mathf.Max(0.0001f, halfWidth[row]));
                            uvs.Add(new Vector2(across, along));
                            Vector2 uv = raw.Uvs[src];
                            // Reads the palette at the vertex's original UV, wrapped into 0..1 and
                            // clamped to the last pixel. Each unique blade vertex votes once for
                            // its colour.
                            Color c = palette.GetPixel(
                                Mathf.Clamp((int)(Mathf.Repeat(uv.x, 1f) * palette.width), 0, palette.width - 1),
                                Mathf.Clamp((int)(Mathf.Repeat(uv.y, 1f) * palette.height), 0, palette.height - 1));
                            int n;
                            colors[c] = colors.TryGetValue(c, out n) ? n + 1 : 1;
                        }
                        else uvs.Add(raw.Uvs[src]);
                    }
                    (isBlade ? blade : hilt).Add(idx);
                }
            }

            // The most voted colour is the blade's metal; with no blade vertices a fixed grey is
            // used. Colours must match exactly to share a vote.
            metal = colors.Count > 0
                ? colors.OrderByDescending(kv => kv.Value).First().Key
                : new Color(0.7f, 0.72f, 0.75f);
            Mesh mesh = new Mesh { name = "WA_" + raw.Name };
            if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(hilt, 0);
            mesh.SetTriangles(blade, 1);
            mesh.RecalculateBounds();
            // Tangents come from the new normals and UVs, so they match the generated blade UVs.
            mesh.RecalculateTangents();
            return mesh;
        }

        // ----------------------------------------------------------------- cajado

        /// <summary>Aplica o modelo de cajado no <c>attach</c>, do pé do vanilla para cima.</summary>
        public static bool ApplyStaff(GameObject prefab, WeaponDefinition def, out FxAnchor fx)
        {
            // As in ApplyBlade, loading and measuring happen before any change, so a false return
            // leaves the prefab untouched.
            fx = null;
            RawMesh raw = RawMesh.Load(def.Model);
            Frame f;
            if (raw == null || !Measure(prefab, out f)) return false;

            Vector3 size = f.Box.size;
            int lengthAxis = LargestAxis(size);
            int width = Enumerable.Range(0, 3).Where(a => a != lengthAxis)
                .OrderByDescending(a => size[a]).First();
            float sign = Mathf.Abs(f.Box.max[lengthAxis]) >= Mathf.Abs(f.Box.min[lengthAxis]) ? 1f : -1f;
            Vector3 along = Axis(lengthAxis) * sign;
            Vector3 up = Axis(width);

            Bounds mb = raw.Bounds;
            // The model's full height is fitted to the full vanilla length, not just the part
            // beyond the hand. Example: vanilla 1.8, model height 1.2, scale 1 gives 1.5.
            float scale = size[lengthAxis] * def.ModelLengthScale / Mathf.Max(0.0001f, mb.size.y);
            Vector3 foot = f.Box.center;
            // The foot is the end of the vanilla box opposite the tip chosen by sign.
            foot[lengthAxis] = sign > 0f ? f.Box.min[lengthAxis] : f.Box.max[lengthAxis];
            // Shifts the origin so the model's lowest point lands on the vanilla foot. Example:
            // mb.min.y -0.1 and scale 1.5 put the origin 0.15 beyond the foot toward the tip.
            Vector3 origin = foot - along * (mb.min.y * scale);

            Renderer main = f.Renderers[0];
            foreach (Renderer r in f.Renderers) r.enabled = false;

            GameObject obj = new GameObject("WA_Model") { layer = main.gameObject.layer };
            obj.transform.SetParent(f.Attach, false);
            obj.transform.localPosition = origin;
            obj.transform.localRotation = Quaternion.LookRotation(Vector3.Cross(up, along), along);
            float scaleW = scale * def.ModelWidthScale;
            // Width scale applies to both x and z, so the staff's cross-section keeps its
            // proportions.
            obj.transform.localScale = new Vector3(scaleW, scale, scaleW);
            // Three submeshes by palette row (colour, glow, matte), in the same order
            // ModelMaterials returns its materials.
            obj.AddComponent<MeshFilter>().sharedMesh = raw.ToMesh(PartOf, 3);
            MeshRenderer mr = obj.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = main.shadowCastingMode;
            mr.receiveShadows = main.receiveShadows;
            Texture2D paletteTex = TextureTools.RecoloredPalette(def.Palette, def.Tint, def.AccentMinSaturation);
            // Falls back to the vanilla material when the iron sword template cannot be found.
            Material baseMat = SwordTemplateMaterial() ?? main.sharedMaterial;
            mr.sharedMaterials = ModelMaterials(baseMat, paletteTex, def.Tint, def.Glow);

            // Efeitos no topo do cajado.
            Vector3 fxA = origin + along * (Mathf.Lerp(mb.min.y, mb.max.y, 0.82f) * scale);
            Vector3 fxB = origin + along * (mb.max.y * scale);
            // Effects cover the top 18% of the model, from 82% of its height to the top, in attach
            // space.
            fx = new FxAnchor
            {
                Parent = f.Attach,
                Center = (fxA + fxB) * 0.5f,
                Rotation = Quaternion.FromToRotation(Vector3.right, along),
                HalfLength = (fxB - fxA).magnitude * 0.5f
            };

            // Distance from the foot to the attach origin, used only to log where the hand sits as
            // a share of the vanilla length.
            float hand = sign > 0f ? -f.Box.min[lengthAxis] : f.Box.max[lengthAxis];
            Plugin.Log.LogInfo(prefab.name + ": cajado vanilla " + size[lengthAxis].ToString("F2") +
                " de comprimento, mão a " + (hand / size[lengthAxis]).ToString("P0") + " do pé, escala " + scale.ToString("F4"));
            return true;
        }

        // ----------------------------------------------------------------- arco

        /// <summary>
        /// Aplica o modelo de arco no lugar do vanilla. Com ossos no vanilla, o
        /// modelo é preso a eles; sem ossos, a puxada copia o blend shape do vanilla.
        /// </summary>
        public static bool ApplyBow(GameObject prefab, WeaponDefinition def, out FxAnchor fx)
        {
            // As in the other Apply methods, loading, measuring and finding a mesh all happen
            // before anything is changed.
            fx = null;
            RawMesh raw = RawMesh.Load(def.Model);
            Frame f;
            if (raw == null || !Measure(prefab, out f)) return false;
            Renderer bowRenderer;
            Mesh bowMesh;
            // The bow is measured from its single largest mesh, not from the combined box, so
            // small extra parts such as arrows do not skew the axes.
            if (!LargestMesh(f, out bowRenderer, out bowMesh)) return false;

            // Maps the chosen renderer's local space into attach space. Multiplying each unit axis
            // and taking its length gives how big a mesh-local unit is in attach units.
            Matrix4x4 toLocal = f.Attach.worldToLocalMatrix * bowRenderer.transform.localToWorldMatrix;
            Bounds vb = bowMesh.bounds;
            // Mesh bounds size along each of the renderer's local axes, converted to attach units;
            // the axes stay the renderer's own, not the attach's.
            Vector3 real = new Vector3(
                toLocal.MultiplyVector(Vector3.right).magnitude * vb.size.x,
                toLocal.MultiplyVector(Vector3.up).magnitude * vb.size.y,
                toLocal.MultiplyVector(Vector3.forward).magnitude * vb.size.z);
            int lengthAxis = LargestAxis(real);
            int thinAxis = SmallestAxis(real);
            // Axis indices 0, 1 and 2 sum to 3, so the depth axis is whichever index is neither
            // length nor thinnest.
            int depthAxis = 3 - lengthAxis - thinAxis;
            Vector3 up = toLocal.MultiplyVector(Axis(lengthAxis)).normalized;
            Vector3 depth = toLocal.MultiplyVector(Axis(depthAxis)).normalized;
            // Centre of the vanilla bow in attach space; only its component along up is used, both
            // for the model offset and for the effect anchor.
            Vector3 center = toLocal.MultiplyPoint3x4(vb.center);
            BowDraw draw = ReadVanillaDraw(f);

            // Lado da corda: para onde a puxada vanilla anda, ou o lado mais longe da mão.
            float side;
            // With a vanilla draw, the string side is where the draw moves the vertices along
            // depth.
            if (draw.Pull > 0.0001f)
            {
                side = Vector3.Dot(draw.Dir, depth) >= 0f ? 1f : -1f;
            }
            else
            {
                // Without a draw, the attach origin (the grip) is expressed in the renderer's
                // local space, and the string is put on the depth side with more mesh beyond the
                // grip.
                Vector3 grip = toLocal.inverse.MultiplyPoint3x4(Vector3.zero);
                side = vb.max[depthAxis] - grip[depthAxis] >= grip[depthAxis] - vb.min[depthAxis] ? 1f : -1f;
            }
            if (def.BowFlip) side = -side;
            // Projected off the up axis so LookRotation gets a forward perpendicular to up. Model
            // +z will face the string side.
            Vector3 stringDir = Vector3.ProjectOnPlane(depth * side, up).normalized;

            Bounds mb = raw.Bounds;
            // The model's full height is fitted to the vanilla bow length along the renderer's
            // length axis.
            float scale = real[lengthAxis] * def.ModelLengthScale / Mathf.Max(0.0001f, mb.size.y);
            // Only an up component is set: the model's vertical centre meets the vanilla centre's
            // height, while the model stays centred on the attach origin sideways.
            Vector3 offset = up * (Vector3.Dot(center, up) - mb.center.y * scale);
            // Model z turns to the string direction and y to up. Width scale applies to model x
            // only.
            Matrix4x4 place = Matrix4x4.TRS(offset, Quaternion.LookRotation(stringDir, up),
                new Vector3(scale * def.ModelWidthScale, scale, scale));
            // Normals use the inverse transpose, so they stay perpendicular to the surface under
            // the non-uniform scale of place.
            Matrix4x4 placeN = place.inverse.transpose;

            Renderer main = f.Renderers[0];
            // The first skinned renderer with a non-empty bone array, if any, decides whether the
            // new bow is skinned to the vanilla bones.
            SkinnedMeshRenderer skinned = f.Renderers.OfType<SkinnedMeshRenderer>()
                .FirstOrDefault(sr => sr.bones != null && sr.bones.Length != 0);
            foreach (Renderer r in f.Renderers) r.enabled = false;

            // place is baked into the vertices, so the mesh is already in attach space and
            // WA_Model keeps an identity local transform.
            Vector3[] verts = raw.Positions.Select(p => place.MultiplyPoint3x4(p)).ToArray();
            Vector3[] norms = raw.Normals.Select(n => placeN.MultiplyVector(n).normalized).ToArray();
            Mesh mesh = raw.ToMesh(PartOf, 3);
            mesh.vertices = verts;
            mesh.normals = norms;
            if (draw.Pull > 0.0001f)
            {
                // The vanilla pull is in attach units. Dividing by scale gives model units for
                // BowDrawDeltas, and place.MultiplyVector rotates and scales the deltas back into
                // attach space.
                Vector3[] deltas = BowDrawDeltas(raw, draw.Pull / scale)
                    .Select(d => place.MultiplyVector(d)).ToArray();
                // Reusing the vanilla frame weight means the same weight value that fully draws
                // the vanilla bow fully draws this one.
                mesh.AddBlendShapeFrame("WA_draw", draw.FrameWeight, deltas, null, null);
            }
            mesh.RecalculateBounds();

            // Parented with worldPositionStays false and never moved, so its local transform stays
            // identity, matching the baked vertices.
            GameObject obj = new GameObject("WA_Model") { layer = main.gameObject.layer };
            obj.transform.SetParent(f.Attach, false);
            Texture2D paletteTex = TextureTools.RecoloredPalette(def.Palette, def.Tint, def.AccentMinSaturation);
            Material[] mats = ModelMaterials(SwordTemplateMaterial() ?? main.sharedMaterial, paletteTex, def.Tint, def.Glow);

            if (skinned != null)
            {
                // Cada vértice segue os dois ossos vanilla mais próximos.
                Transform[] bones = skinned.bones;
                // Bone positions in attach space, the same space as the baked vertices. Missing
                // bones are placed far away so NearestBones never picks them.
                Vector3[] joints = bones.Select(b => b != null
                    ? f.Attach.InverseTransformPoint(b.position)
                    : new Vector3(1e6f, 1e6f, 1e6f)).ToArray();
                Matrix4x4 goToWorld = obj.transform.localToWorldMatrix;
                // Bind poses use the bones' current pose, so the mesh shows unchanged at rest and
                // follows the bones only as they move away from it. This relies on WA_Model
                // already being parented.
                mesh.bindposes = bones.Select(b => b != null ? b.worldToLocalMatrix * goToWorld : Matrix4x4.identity).ToArray();
                mesh.boneWeights = verts.Select(v => NearestBones(v, joints)).ToArray();
                SkinnedMeshRenderer smr = obj.AddComponent<SkinnedMeshRenderer>();
                smr.bones = bones;
                smr.rootBone = skinned.rootBone;
                smr.sharedMesh = mesh;
                smr.sharedMaterials = mats;
                smr.shadowCastingMode = main.shadowCastingMode;
                smr.receiveShadows = main.receiveShadows;
                // Keeps rendering and bounds updated even when the renderer's bounds are off
                // screen, so a deformed bow is not culled early.
                smr.updateWhenOffscreen = true;
                Plugin.Log.LogInfo(string.Format("{0}: arco preso a {1} ossos: ", prefab.name, bones.Length) +
                    string.Join(", ", bones.Select((b, i) => b == null ? "?" : string.Format("{0}@{1:F2}", b.name, joints[i]))));
            }
            else if (draw.Source != null)
            {
                // No bones but a vanilla blend shape: a boneless skinned renderer holds the
                // WA_draw shape, and WABowDraw gets the vanilla renderer and shape index as its
                // source and this renderer as its target.
                SkinnedMeshRenderer smr = obj.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.sharedMaterials = mats;
                smr.shadowCastingMode = main.shadowCastingMode;
                smr.receiveShadows = main.receiveShadows;
                smr.updateWhenOffscreen = true;
                WABowDraw bowDraw = obj.AddComponent<WABowDraw>();
                bowDraw.Source = draw.Source;
                bowDraw.Shape = draw.Shape;
                bowDraw.Target = smr;
            }
            else
            {
                // Neither bones nor a vanilla draw: the bow is static.
                obj.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = obj.AddComponent<MeshRenderer>();
                mr.sharedMaterials = mats;
                mr.shadowCastingMode = main.shadowCastingMode;
                mr.receiveShadows = main.receiveShadows;
            }

            // Effects run along the bow's up axis over 84% of its length, centred at the vanilla
            // centre's height.
            fx = new FxAnchor
            {
                Parent = f.Attach,
                Center = up * Vector3.Dot(center, up),
                Rotation = Quaternion.FromToRotation(Vector3.right, up),
                HalfLength = real[lengthAxis] * 0.42f
            };

            Plugin.Log.LogInfo(string.Format("{0}: arco vanilla comprimento {1:F2} (malha '{2}'), ", prefab.name, real[lengthAxis], bowMesh.name) +
                string.Format("cima {0:F2}, corda para {1:F2}, puxada {2:F2} ", up, stringDir, draw.Pull) +
                "(" + (draw.Source != null ? draw.Source.sharedMesh.GetBlendShapeName(draw.Shape) : "sem blend shape") + "), " +
                string.Format("escala {0:F4}; renderers: ", scale) +
                string.Join(", ", f.Renderers.Select(r => r.name + "[" + r.GetType().Name + "]")));
            return true;
        }

        // ----------------------------------------------------------------- besta

        /// <summary>
        /// Aplica o modelo de besta em <c>attach/Unloaded</c> e <c>attach/Loaded</c>
        /// e devolve a malha dos braços para os efeitos.
        /// </summary>
        public static bool ApplyCrossbow(GameObject prefab, WeaponDefinition def, out FxAnchor fx, out CrossbowLimbs limbs)
        {
            // The crossbow keeps the vanilla Unloaded and Loaded objects and only swaps their
            // meshes and materials, so their own transforms and any state switching still apply.
            fx = null;
            limbs = null;
            Transform attach = prefab.transform.Find("attach");
            MeshFilter unloaded = attach?.Find("Unloaded")?.GetComponent<MeshFilter>();
            MeshFilter loaded = attach?.Find("Loaded")?.GetComponent<MeshFilter>();
            // Only Unloaded is required; a missing Loaded object is skipped later in Swap.
            if (unloaded == null)
            {
                Plugin.Log.LogWarning(prefab.name + ": besta sem 'attach/Unloaded'; modelo próprio não aplicado.");
                return false;
            }
            RawMesh rest = RawMesh.Load(def.Model);
            RawMesh loadedModel = RawMesh.Load(def.Model + "_loaded");
            // The body texture is a dedicated resource named after the model, not the shared
            // palette. Without it or the rest model nothing is changed.
            Texture2D paletteTex = TextureTools.LoadTexture(def.Model + "_tex");
            if (rest == null || paletteTex == null) return false;

            Renderer visual = unloaded.GetComponent<Renderer>();
            Material paletteMat = SwordTemplateMaterial() ?? visual.sharedMaterial;
            // The body material shows the crossbow texture as is: low metal and gloss, emission
            // off.
            Material bodyMat = CleanCopy(paletteMat, "WA_CrossbowBody");
            bodyMat.mainTexture = paletteTex;
            SetFloat(bodyMat, "_Metallic", 0.25f);
            SetFloat(bodyMat, "_Glossiness", 0.30f);
            bodyMat.DisableKeyword("_EMISSION");
            SetColor(bodyMat, "_EmissionColor", Color.black);
            // Arm colour is a dark grey moved 35% toward the tint, passed to the same blade
            // texture builder as swords with darkness 0.25.
            Texture2D crossbowAlbedo = TextureTools.BladeTexture(
                Color.Lerp(new Color(0.35f, 0.35f, 0.38f), def.Tint, 0.35f), def.Tint, def.Element,
                0.25f, out Texture2D crossbowGlow);
            Material armMat = BladeMaterial(paletteMat, crossbowAlbedo, crossbowGlow, def.Tint, def.Glow);
            Material[] mats = { bodyMat, armMat };

            // Builds a two-submesh mesh from raw and assigns it to the given object; a null filter
            // or model leaves that object as it is.
            void Swap(MeshFilter mf, RawMesh raw)
            {
                if (mf == null || raw == null) return;
                // UVs deslocadas em 2 marcam os braços: vão para a segunda
                // sub-malha e voltam para dentro da textura.
                Mesh m = raw.ToMesh(uv => uv.x >= 1.5f);
                // Arm UVs are stored shifted by +2 in x. The shift selects the submesh and is then
                // removed so they sample the texture like the body. Example: u 2.3 becomes 0.3.
                m.uv = raw.Uvs.Select(uv => uv.x >= 1.5f ? new Vector2(uv.x - 2f, uv.y) : uv).ToArray();
                mf.sharedMesh = m;
                mf.GetComponent<Renderer>().sharedMaterials = mats;
                // The check keeps a second pass over the same prefab from stacking another
                // WABladeScroll.
                if (def.Element != Element.None && mf.gameObject.GetComponent<WABladeScroll>() == null)
                    mf.gameObject.AddComponent<WABladeScroll>().Speed = 0.45f;
            }
            Swap(unloaded, rest);
            // The loaded state falls back to the rest model when no _loaded resource exists.
            Swap(loaded, loadedModel ?? rest);

            // Uses the rest model's vertices with the arm triangles of the mesh just built; the
            // indices match because ToMesh keeps every vertex in source order. Swap on Unloaded
            // must therefore run first.
            Mesh limbMesh = new Mesh { name = "WA_" + def.Model + "_limbs", vertices = rest.Positions,
                normals = rest.Normals };
            limbMesh.triangles = unloaded.sharedMesh.GetTriangles(1); // só os braços
            limbMesh.RecalculateBounds();
            Transform host = visual.transform;
            // The limb mesh's placement is stored relative to attach: position and rotation of the
            // Unloaded object, with its world scale copied as is.
            limbs = new CrossbowLimbs
            {
                Parent = attach,
                LocalPosition = attach.InverseTransformPoint(host.position),
                LocalRotation = Quaternion.Inverse(attach.rotation) * host.rotation,
                LocalScale = host.lossyScale,
                Mesh = limbMesh
            };

            Plugin.Log.LogInfo($"{prefab.name}: besta própria em Unloaded/Loaded ({rest.Positions.Length}/{(loadedModel != null ? loadedModel.Positions.Length : 0)} vértices), braços com {limbMesh.triangles.Length / 3} triângulos para os efeitos.");
            return true;
        }

        #region Arco

        private struct BowDraw
        {
            public SkinnedMeshRenderer Source;
            public int Shape;
            public float Pull;
            public Vector3 Dir;
            public float FrameWeight;
        }

        /// <summary>
        /// O primeiro blend shape vanilla com deslocamento: o pico dos deltas é a
        /// puxada inteira, e a direção é a média dos deltas perto do pico.
        /// </summary>
        private static BowDraw ReadVanillaDraw(Frame f)
        {
            // Only the first skinned renderer whose shape 0 moves anything counts; later shapes
            // and renderers are ignored.
            foreach (SkinnedMeshRenderer sr in f.Renderers.OfType<SkinnedMeshRenderer>())
            {
                Mesh mesh = sr.sharedMesh;
                if (mesh == null || mesh.blendShapeCount == 0) continue;
                Matrix4x4 toLocal = f.Attach.worldToLocalMatrix * sr.transform.localToWorldMatrix;
                // The last frame of shape 0 is taken as the full draw.
                int lastFrame = mesh.GetBlendShapeFrameCount(0) - 1;
                Vector3[] full = new Vector3[mesh.vertexCount];
                mesh.GetBlendShapeFrameVertices(0, lastFrame, full, new Vector3[mesh.vertexCount], new Vector3[mesh.vertexCount]);
                // Deltas are directions, so MultiplyVector applies rotation and scale but no
                // translation.
                Vector3[] data = full.Select(d => toLocal.MultiplyVector(d)).ToArray();
                float peak = data.Max(d => d.magnitude);
                if (peak <= 0.0001f) continue;
                Vector3 dir = Vector3.zero;
                // Summing only deltas above 70% of the peak favours the vertices pulled most, such
                // as the string centre, over slightly moved limb vertices.
                foreach (Vector3 d in data.Where(d => d.magnitude > peak * 0.7f)) dir += d;
                return new BowDraw
                {
                    Source = sr,
                    Shape = 0,
                    Pull = peak,
                    Dir = dir.normalized,
                    FrameWeight = mesh.GetBlendShapeFrameWeight(0, lastFrame)
                };
            }
            // Nothing found: Source stays null and Pull 0, so callers use their no-draw paths.
            return new BowDraw();
        }

        /// <summary>
        /// Deltas da puxada no espaço do modelo: a corda vai para trás com o centro
        /// puxado por inteiro, e as pontas dos braços dobram para dentro.
        /// </summary>
        private static Vector3[] BowDrawDeltas(RawMesh raw, float pull)
        {
            // String vertices are found by palette row, so the model's string must be painted in
            // one of the two string rows.
            bool[] tip = raw.Uvs.Select(uv => RowOf(uv) == StringRowSteel || RowOf(uv) == StringRowGlow).ToArray();
            float tipY = 0f;
            for (int i = 0; i < raw.Positions.Length; i++)
                if (tip[i]) tipY = Mathf.Max(tipY, Mathf.Abs(raw.Positions[i].y));
            // If no string vertex sits above 0.24, half the model height is used as the tip height
            // instead.
            if (tipY <= 0.24f) tipY = raw.Bounds.extents.y;
            // Position change of a string end: toward the centre by 6% of the tip height (s is the
            // side sign) and toward +z by 22% of the pull.
            Vector3 Tip(float s) => new Vector3(0f, -s * 0.06f * tipY, 0.22f * pull);
            Vector3[] deltas = new Vector3[raw.Positions.Length];
            for (int i = 0; i < deltas.Length; i++)
            {
                Vector3 p = raw.Positions[i];
                float s = p.y >= 0f ? 1f : -1f, a = Mathf.Abs(p.y);
                // String vertices blend from the full pull at the centre to the tip motion at the
                // ends. Example: tipY 1, pull 0.5, y 0.5 gives (0, -0.03, 0.305).
                if (tip[i]) deltas[i] = Vector3.Lerp(new Vector3(0, 0, pull), Tip(s), Mathf.Clamp01(a / tipY));
                else if (a > 0.24f)
                {
                    // Os braços dobram mais perto das pontas.
                    float t = Mathf.Clamp01((a - 0.24f) / (tipY - 0.24f));
                    // Limb vertices above 0.24 in absolute model units bend quadratically toward
                    // the tip motion; vertices below stay still. Example: tipY 1, y 0.62 gives t
                    // 0.5 and a quarter of Tip.
                    deltas[i] = Tip(s) * (t * t);
                }
            }
            return deltas;
        }

        /// <summary>
        /// Picks the renderer whose mesh bounds, scaled by the renderer's world scale, have the
        /// largest xy + yz + xz face area. Renderers without a mesh are skipped; returns false if
        /// none has one.
        /// </summary>
        private static bool LargestMesh(Frame f, out Renderer best, out Mesh bestMesh)
        {
            best = null;
            bestMesh = null;
            float bestArea = -1f;
            foreach (Renderer r in f.Renderers)
            {
                Mesh m = (r as SkinnedMeshRenderer)?.sharedMesh ?? r.GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) continue;
                Vector3 s = Vector3.Scale(m.bounds.size, r.transform.lossyScale);
                float area = s.x * s.y + s.y * s.z + s.x * s.z;
                if (area > bestArea) { bestArea = area; best = r; bestMesh = m; }
            }
            return best != null;
        }

        /// <summary>
        /// Os dois ossos mais perto repartem o peso pelo inverso da distância ao quadrado.
        /// </summary>
        private static BoneWeight NearestBones(Vector3 v, Vector3[] joints)
        {
            // Keeps the closest and second closest joints in one pass.
            int a = -1, b = -1;
            float da = float.MaxValue, db = float.MaxValue;
            for (int i = 0; i < joints.Length; i++)
            {
                float d = (joints[i] - v).sqrMagnitude;
                // A new closest joint pushes the old one into second place, so the two slots stay
                // ordered.
                if (d < da) { b = a; db = da; a = i; da = d; }
                else if (d < db) { b = i; db = d; }
            }
            // With fewer than two joints, all weight goes to the closest one, or to bone 0 when
            // there are no joints.
            if (b < 0) return new BoneWeight { boneIndex0 = Mathf.Max(0, a), weight0 = 1f };
            // Example: squared distances 1 and 4 give raw weights 1 and 0.25, normalised to 0.8
            // and 0.2. The 1e-8 floor handles a vertex exactly on a joint.
            float wa = 1f / Mathf.Max(1e-8f, da), wb = 1f / Mathf.Max(1e-8f, db);
            return new BoneWeight { boneIndex0 = a, weight0 = wa / (wa + wb), boneIndex1 = b, weight1 = wb / (wa + wb) };
        }

        #endregion

        #region Escudo

        /// <summary>Troca o visual do escudo e ancora os efeitos nele.</summary>
        public static bool ApplyShield(GameObject prefab, WeaponDefinition def, out FxAnchor fx)
        {
            // As in the other Apply methods, the model and measurement are checked before any
            // change.
            fx = null;
            RawMesh raw = RawMesh.Load(def.Model);
            Frame f;
            if (raw == null || !Measure(prefab, out f)) return false;

            ShieldPlane plane = MeasureShieldPlane(f);
            // Signed distance of the shield centre from the attach origin along the normal. front
            // points from the hand toward the shield body.
            float along = Vector3.Dot(plane.Center, plane.Normal);
            Vector3 front = (along >= 0f ? 1f : -1f) * plane.Normal;
            Vector3 up = plane.Up;
            // ShieldRoll is in degrees, around the front axis.
            if (def.ShieldRoll != 0f) up = Quaternion.AngleAxis(def.ShieldRoll, front) * up;

            Bounds mb = raw.Bounds;
            float modelFace = Mathf.Max(mb.size.x, mb.size.y);
            // The model's larger face dimension is fitted to the vanilla face size. Example: face
            // 0.9, ShieldScale 1, model face 1.8 gives 0.5.
            float modelScale = plane.FaceSize * def.ShieldScale / Mathf.Max(0.0001f, modelFace);
            // Gap from the hand to the vanilla shield's back face: distance to the centre minus
            // half the thickness, negative when the hand is inside the shield.
            float backOffset = Mathf.Abs(along) - plane.HalfThickness;

            Renderer main = f.Renderers[0];
            foreach (Renderer r in f.Renderers) r.enabled = false;
            // Sem o estilo de pintura vanilla: o modelo não tem o slot de tinta
            // que o material espera.
            foreach (ItemStyle s in prefab.GetComponentsInChildren<ItemStyle>(true)) Object.DestroyImmediate(s);

            GameObject obj = new GameObject("WA_Model") { layer = main.gameObject.layer };
            obj.transform.SetParent(f.Attach, false);
            // WAShieldFit receives the measured plane before Apply is called, and positions the
            // model from these values.
            WAShieldFit fit = obj.AddComponent<WAShieldFit>();
            // The face centre with its normal component removed: the spot on the plane through the
            // hand that lies under the shield centre.
            fit.FaceCenter = plane.Center - plane.Normal * Vector3.Dot(plane.Center, plane.Normal);
            fit.FrontDir = front;
            fit.UpDir = Vector3.ProjectOnPlane(up, front).normalized;
            fit.BaseScale = modelScale;
            fit.ModelHalfThickness = mb.size.z * 0.5f;
            // The back offset passed on is clamped to between 0.05 inside and 0.08 outside the
            // hand.
            fit.BackOffset = Mathf.Clamp(backOffset, -0.05f, 0.08f);
            fit.Apply();
            obj.AddComponent<MeshFilter>().sharedMesh = raw.ToMesh(PartOf, 3);
            MeshRenderer mr = obj.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = main.shadowCastingMode;
            mr.receiveShadows = main.receiveShadows;
            mr.sharedMaterials = ModelMaterials(SwordTemplateMaterial() ?? main.sharedMaterial,
                TextureTools.RecoloredPalette(def.Palette, def.Tint, def.AccentMinSaturation), def.Tint, def.Glow);

            // No centro da face.
            fx = new FxAnchor
            {
                Parent = obj.transform,
                Center = new Vector3(0f, 0f, -mb.size.z * 0.25f),
                Rotation = Quaternion.identity,
                Radius = modelFace * 0.5f
            };

            Plugin.Log.LogInfo(prefab.name + ": escudo vanilla diâmetro " + plane.FaceSize.ToString("F2") +
                " espessura " + (plane.HalfThickness * 2f).ToString("F2") + ", " +
                "centro " + plane.Center.ToString("F2") + ", frente " + front.ToString("F2") + ", cima " + up.ToString("F2") +
                ", trás a " + backOffset.ToString("F2") + " da mão, escala " + modelScale.ToString("F5"));
            return true;
        }

        /// <summary>
        /// Mede o plano do escudo vanilla pela maior malha do prefab, no espaço do
        /// <c>attach</c>: o eixo mais fino é a normal, o maior dos outros é o "cima".
        /// </summary>
        private static ShieldPlane MeasureShieldPlane(Frame f)
        {
            // Repeats LargestMesh's choice of the largest mesh by face area, then measures that
            // mesh in attach space.
            Renderer bestR = null;
            Mesh bestMesh = null;
            float bestArea = -1f;
            foreach (Renderer r in f.Renderers)
            {
                Mesh m = (r as SkinnedMeshRenderer)?.sharedMesh ?? r.GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) continue;
                Vector3 s = Vector3.Scale(m.bounds.size, r.transform.lossyScale);
                float area = s.x * s.y + s.y * s.z + s.x * s.z;
                if (area > bestArea) { bestArea = area; bestR = r; bestMesh = m; }
            }
            // Falls back to the whole Frame box when no renderer has a mesh; the face size is the
            // larger of the two non-thin axes.
            if (bestR == null)
            {
                // Sem mesh nenhum: cai de volta na caixa das partes.
                Vector3 s = f.Box.size;
                int thin = SmallestAxis(s);
                int big = Enumerable.Range(0, 3).Where(a => a != thin)
                    .OrderByDescending(a => s[a]).First();
                return new ShieldPlane
                {
                    Center = f.Box.center,
                    Normal = Axis(thin),
                    Up = Axis(big),
                    FaceSize = Mathf.Max(s[(thin + 1) % 3], s[(thin + 2) % 3]),
                    HalfThickness = s[thin] * 0.5f
                };
            }
            // Sizes are found as in ApplyBow. Normal and up are the renderer's local axes turned
            // into attach space, so a rotated shield mesh keeps its true orientation.
            Matrix4x4 toLocal = f.Attach.worldToLocalMatrix * bestR.transform.localToWorldMatrix;
            Bounds b = bestMesh.bounds;
            Vector3 real = new Vector3(
                toLocal.MultiplyVector(Vector3.right).magnitude * b.size.x,
                toLocal.MultiplyVector(Vector3.up).magnitude * b.size.y,
                toLocal.MultiplyVector(Vector3.forward).magnitude * b.size.z);
            int thinAxis = SmallestAxis(real);
            int[] flat = Enumerable.Range(0, 3).Where(a => a != thinAxis)
                .OrderByDescending(a => real[a]).ToArray();
            return new ShieldPlane
            {
                Center = toLocal.MultiplyPoint3x4(b.center),
                Normal = toLocal.MultiplyVector(Axis(thinAxis)).normalized,
                Up = toLocal.MultiplyVector(Axis(flat[0])).normalized,
                FaceSize = real[flat[0]],
                HalfThickness = real[thinAxis] * 0.5f
            };
        }

        #endregion

        #region Material da espada vanilla

        /// <summary>Material do cabo da espada, usado de base por escudo, cajado,
        /// arco e besta.</summary>
        private static Material SwordTemplateMaterial()
        {
            // A found material is cached for every later weapon. A failed lookup is not cached, so
            // it is retried on the next call.
            if (_swordTemplate != null) return _swordTemplate;
            GameObject sword = PrefabManager.Instance.GetPrefab("SwordIron");
            Transform swordAttach = sword != null ? sword.transform.Find("attach") : null;
            // The first mesh renderer under the iron sword's attach, taken as the hilt material.
            Renderer template = swordAttach != null ? MeshRenderers(swordAttach).FirstOrDefault() : null;
            _swordTemplate = template != null ? template.sharedMaterial : null;
            return _swordTemplate;
        }

        #endregion

        /// <summary>
        /// Ancora os efeitos no prefab vanilla, sem trocar o modelo.
        /// </summary>
        public static FxAnchor VanillaAnchor(GameObject prefab, WeaponKind kind)
        {
            // Gives effects a place on the unchanged vanilla model, from the end opposite the tip
            // (0) to the tip (1), with the same tip rule as the Apply methods.
            Frame f;
            if (!Measure(prefab, out f)) return null;

            int axis = LargestAxis(f.Box.size);
            float sign = Mathf.Abs(f.Box.max[axis]) >= Mathf.Abs(f.Box.min[axis]) ? 1f : -1f;
            Vector3 along = Axis(axis) * sign;
            Vector3 minEnd = f.Box.center, maxEnd = f.Box.center;
            minEnd[axis] = sign > 0f ? f.Box.min[axis] : f.Box.max[axis];
            maxEnd[axis] = sign > 0f ? f.Box.max[axis] : f.Box.min[axis];
            float a0, a1;
            // Fractions of that span per kind. Example: box -0.2 to 1.0 with the default 0.30–0.97
            // gives a segment from 0.16 to 0.964.
            switch (kind)
            {
                case WeaponKind.Staff: a0 = 0.78f; a1 = 1.0f; break;
                case WeaponKind.Bow: a0 = 0.08f; a1 = 0.92f; break;
                default: a0 = 0.30f; a1 = 0.97f; break;
            }
            Vector3 t0 = Vector3.Lerp(minEnd, maxEnd, a0);
            Vector3 t1 = Vector3.Lerp(minEnd, maxEnd, a1);
            return new FxAnchor
            {
                Parent = f.Attach,
                Center = (t0 + t1) * 0.5f,
                Rotation = Quaternion.FromToRotation(Vector3.right, along),
                HalfLength = (t1 - t0).magnitude * 0.5f
            };
        }

        #region Linhas da paleta

        /// <summary>Linha da paleta (64 linhas, de cima para baixo) de uma UV.</summary>
        private static int RowOf(Vector2 uv)
        {
            // Row 0 is the top of the texture (uv.y 1). Example: uv.y 0.2 gives (0.8 × 64) = 51.2,
            // row 51.
            return Mathf.Clamp((int)((1f - uv.y) * 64f), 0, 63);
        }

        /// <summary>Linhas da paleta que brilham.</summary>
        private static bool IsGlow(Vector2 uv)
        {
            // Rows 49 through 52 inclusive.
            return RowOf(uv) >= 49 && RowOf(uv) <= 52;
        }

        /// <summary>Linhas da paleta foscas.</summary>
        private static bool IsMatte(Vector2 uv)
        {
            int row = RowOf(uv);
            return (row >= 38 && row <= 48) || (row >= 53 && row <= 57);
        }

        /// <summary>Sub-malha de cada triângulo: 0 cor, 1 brilho, 2 fosco.</summary>
        private static int PartOf(Vector2 uv)
        {
            // Glow is checked first. The glow and matte ranges do not overlap, so the order only
            // fixes the return value.
            if (IsGlow(uv)) return 1;
            return IsMatte(uv) ? 2 : 0;
        }

        /// <summary>Os três materiais do modelo de arma: cor, brilho e fosco.</summary>
        private static Material[] ModelMaterials(Material baseMat, Texture2D palette, Color tint, float glow)
        {
            // Order must match the PartOf submesh numbers: 0 colour, 1 glow, 2 matte.
            return new[] { PaletteMaterial(baseMat, palette),
                GlowMaterial(baseMat, palette, tint, glow), MatteMaterial(baseMat, palette) };
        }

        #endregion

        #region Material de cor

        /// <summary>Material fosco: sem metal, sem brilho e sem emissão.</summary>
        private static Material MatteMaterial(Material vanilla, Texture2D palette)
        {
            // Same palette texture as the colour material, but with metallic 0 and near-zero
            // gloss.
            Material m = CleanCopy(vanilla, "WA_Matte");
            m.mainTexture = palette;
            SetFloat(m, "_Metallic", 0f);
            SetFloat(m, "_Glossiness", 0.05f);
            m.DisableKeyword("_EMISSION");
            SetColor(m, "_EmissionColor", Color.black);
            return m;
        }

        /// <summary>Material emissivo das partes que brilham.</summary>
        private static Material GlowMaterial(Material vanilla, Texture2D palette, Color tint, float glowStrength)
        {
            Material m = CleanCopy(vanilla, "WA_Glow");
            m.mainTexture = palette;
            SetFloat(m, "_Metallic", 0.1f);
            SetFloat(m, "_Glossiness", 0.8f);
            // Glow strength is floored at 0.5, so weak or zero glow values still glow. Example:
            // glow 0 gives emission colour white × 0.6.
            float g = Mathf.Max(0.5f, glowStrength);
            // With an emission map, the palette itself drives emission, so each texel glows in its
            // own colour. Without one, the whole submesh emits the tint.
            if (m.HasProperty("_EmissionMap"))
            {
                m.SetTexture("_EmissionMap", palette);
                SetColor(m, "_EmissionColor", Color.white * (1.2f * g));
            }
            else
            {
                SetColor(m, "_EmissionColor", tint * (0.8f * g));
            }
            m.EnableKeyword("_EMISSION");
            return m;
        }

        #endregion

        #region Material da lâmina

        private static Material PaletteMaterial(Material vanilla, Texture2D palette)
        {
            // Plain palette look for the colour submesh and the sword hilt: moderate metal and
            // gloss, emission off.
            Material m = CleanCopy(vanilla, "WA_Palette");
            m.mainTexture = palette;
            SetFloat(m, "_Metallic", 0.35f);
            SetFloat(m, "_Glossiness", 0.45f);
            m.DisableKeyword("_EMISSION");
            SetColor(m, "_EmissionColor", Color.black);
            return m;
        }

        private static Material BladeMaterial(Material vanilla, Texture2D albedo, Texture2D glow,
            Color tint, float glowStrength)
        {
            Material m = CleanCopy(vanilla, "WA_Blade");
            m.mainTexture = albedo;
            SetFloat(m, "_Metallic", 0.7f);
            SetFloat(m, "_Glossiness", 0.75f);
            // The floor is 0.35 here. With an emission map the blade's glow texture decides where
            // it shines.
            float g = Mathf.Max(0.35f, glowStrength);
            if (m.HasProperty("_EmissionMap"))
            {
                m.SetTexture("_EmissionMap", glow);
                SetColor(m, "_EmissionColor", Color.white * (0.9f * g));
                m.EnableKeyword("_EMISSION");
            }
            else if (m.HasProperty("_EmissionColor"))
            {
                SetColor(m, "_EmissionColor", tint * (0.12f * g));
                m.EnableKeyword("_EMISSION");
            }
            return m;
        }

        /// <summary>Cópia do material vanilla sem nenhuma textura nem normal map.</summary>
        private static Material CleanCopy(Material vanilla, string name)
        {
            // Falls back to the Standard shader when no vanilla material is given, so every
            // material builder can take null.
            Material m = vanilla != null ? new Material(vanilla)
                : new Material(Shader.Find("Standard"));
            m.name = name;
            // Clears every texture slot the shader declares. The names are copied to an array
            // before SetTexture is called on each.
            foreach (string prop in m.GetTexturePropertyNames().ToArray()) m.SetTexture(prop, null);
            m.mainTextureScale = Vector2.one;
            m.mainTextureOffset = Vector2.zero;
            SetColor(m, "_Color", Color.white);
            // Normal map and metallic-gloss map keywords are disabled to match the cleared
            // textures, so the shader uses the plain metallic and glossiness values set later.
            m.DisableKeyword("_NORMALMAP");
            m.DisableKeyword("_METALLICGLOSSMAP");
            return m;
        }

        /// <summary>
        /// Both setters skip properties the shader lacks, so any vanilla shader can serve as a
        /// base.
        /// </summary>
        private static void SetFloat(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }
        private static void SetColor(Material m, string p, Color c) { if (m.HasProperty(p)) m.SetColor(p, c); }

        #endregion

        // --------------------------------------------------------------- shader

        private static void LogShaderOnce(Material m)
        {
            // Logs the vanilla shader name and which of the properties used by the material
            // builders it declares.
            if (_loggedShader || m == null) return;
            _loggedShader = true;
            string[] props = { "_MainTex", "_Color", "_EmissionColor", "_EmissionMap", "_Metallic", "_Glossiness", "_BumpMap" };
            Plugin.Log.LogInfo("Shader das armas vanilla: '" + m.shader.name + "' (" +
                String.Join(", ", props.Select(x => x + (m.HasProperty(x) ? "✓" : "✗"))) + ")");
        }

        // -------------------------------------------------------------- medição

        /// <summary>
        /// Mede o modelo vanilla no espaço do <c>attach</c> (ou da raiz, se o
        /// <c>attach</c> não tiver malhas).
        /// </summary>
        private static bool Measure(GameObject prefab, out Frame f)
        {
            // Uses the attach child when it has mesh renderers, otherwise the prefab root;
            // whichever is chosen becomes the space of Box and the parent for new objects.
            f = default(Frame);
            Transform attach = prefab.transform.Find("attach");
            List<Renderer> renderers = attach != null ? MeshRenderers(attach) : new List<Renderer>();
            if (renderers.Count == 0)
            {
                attach = prefab.transform;
                renderers = MeshRenderers(attach);
            }
            if (renderers.Count == 0)
            {
                Plugin.Log.LogWarning(prefab.name + ": nenhum modelo vanilla encontrado.");
                return false;
            }
            Bounds box = default(Bounds);
            bool any = false;
            foreach (Renderer r in renderers)
            {
                Mesh m = (r as SkinnedMeshRenderer)?.sharedMesh ?? r.GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) continue;
                // Maps each mesh's local bounds into the chosen space. Transforming all eight
                // corners keeps the box correct for rotated parts, though it can be larger than
                // the mesh.
                Matrix4x4 toLocal = attach.worldToLocalMatrix * r.transform.localToWorldMatrix;
                foreach (Vector3 corner in Corners(m.bounds))
                {
                    Vector3 p = toLocal.MultiplyPoint3x4(corner);
                    if (!any)
                    {
                        box = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else box.Encapsulate(p);
                }
            }
            // Renderers existed but none had a mesh, so there is nothing to measure.
            if (!any)
            {
                Plugin.Log.LogWarning(prefab.name + ": não foi possível medir o modelo vanilla.");
                return false;
            }
            f = new Frame { Attach = attach, Renderers = renderers, Box = box };
            return true;
        }

        /// <summary>Renderers de malha sob <paramref name="root"/>, fora os nossos.</summary>
        private static List<Renderer> MeshRenderers(Transform root)
        {
            // Includes inactive children, and skips WA_-named objects so models added on an
            // earlier pass are never measured as vanilla.
            return root.GetComponentsInChildren<Renderer>(true)
                .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer)
                .Where(r => !r.name.StartsWith("WA_"))
                .ToList();
        }

        private static int LargestAxis(Vector3 s)
        {
            // Ties prefer x, then y.
            return s.x >= s.y && s.x >= s.z ? 0 : (s.y >= s.z ? 1 : 2);
        }

        private static int SmallestAxis(Vector3 s)
        {
            // Ties prefer x, then y, as in LargestAxis.
            return s.x <= s.y && s.x <= s.z ? 0 : (s.y <= s.z ? 1 : 2);
        }

        /// <summary>
        /// 0 is x, 1 is y, and any other value is z.
        /// </summary>
        private static Vector3 Axis(int i)
        {
            switch (i)
            {
                case 0: return Vector3.right;
                case 1: return Vector3.up;
                default: return Vector3.forward;
            }
        }

        /// <summary>Altura média do triângulo que começa em <paramref name="i"/>.</summary>
        private static float Centroid(RawMesh raw, int i)
        {
            // Average height of the triangle whose three indices start at i.
            return (raw.Positions[raw.Indices[i]].y + raw.Positions[raw.Indices[i + 1]].y +
                raw.Positions[raw.Indices[i + 2]].y) / 3f;
        }

        /// <summary>Preenche as fatias vazias interpolando as vizinhas; sem nenhuma, tudo 1.</summary>
        private static void FillGaps(float[] widths)
        {
            // Rows at or below 0 count as empty. Leading gaps copy the first filled row, gaps
            // between filled rows are interpolated linearly, and trailing gaps copy the last
            // filled row. Example: [0, 0.1, 0, 0, 0.4, 0] becomes [0.1, 0.1, 0.2, 0.3, 0.4, 0.4].
            int last = -1;
            for (int i = 0; i < widths.Length; i++)
            {
                if (widths[i] <= 0f) continue;
                if (last < 0)
                {
                    for (int j = 0; j < i; j++) widths[j] = widths[i];
                }
                else
                {
                    for (int j = last + 1; j < i; j++)
                        widths[j] = Mathf.Lerp(widths[last], widths[i], (float)(j - last) / (i - last));
                }
                last = i;
            }
            // With no filled row at all, every row is set to 1, so later divisions by a row width
            // stay finite.
            if (last < 0)
            {
                for (int j = 0; j < widths.Length; j++) widths[j] = 1f;
                return;
            }
            for (int j = last + 1; j < widths.Length; j++) widths[j] = widths[last];
        }

        private static IEnumerable<Vector3> Corners(Bounds b)
        {
            // Bits 0, 1 and 2 of i choose min or max on x, y and z, which visits all eight corners
            // once.
            for (int i = 0; i < 8; i++)
            {
                yield return new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z);
            }
        }
    }
}
