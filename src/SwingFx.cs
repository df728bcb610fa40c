/*
 * Strips vanilla weapon trails from a prefab and attaches an elemental swing effect to a weapon
 * anchor. Attach builds a root object under the anchor's parent. The root carries a WASwingTrail
 * and two particle systems for the element; their rates are zeroed, and the full rates are kept in
 * arrays parallel to the emitters. Each frame, WASwingTrail measures the blade tip's speed
 * relative to the owning Character and maps it to a strength K from 0 to 1. It then rebuilds a
 * ribbon mesh from recent base/tip samples and scales each emitter's rate by K.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WhisperArsenal
{
    internal static class SwingFx
    {
        /// <summary>Desliga os rastros de arma do vanilla no prefab: os MeleeWeaponTrail e, no
        /// m_trailStartEffect dos ataques primário e secundário, os efeitos visuais (com partículas
        /// ou renderers). Os demais efeitos da lista ficam.</summary>
        public static void RemoveVanillaTrail(GameObject prefab, object shared, string label)
        {
            // These counts only feed the closing log line.
            int trails = 0;
            int visuals = 0;
            foreach (var t in prefab.GetComponentsInChildren<MeleeWeaponTrail>(true))
            {
                // Trails are disabled rather than destroyed, so they stay on the prefab.
                t.enabled = false;
                trails++;
            }

            foreach (var fieldName in new[] { "m_attack", "m_secondaryAttack" })
            {
                // Read by reflection; a null shared object, a missing field or a non-EffectList
                // value skips that attack.
                object a = shared?.GetType().GetField(fieldName)?.GetValue(shared);
                var list = a?.GetType().GetField("m_trailStartEffect")?.GetValue(a) as EffectList;
                if (list?.m_effectPrefabs == null) continue;
                var kept = new List<EffectList.EffectData>();
                foreach (var e in list.m_effectPrefabs)
                {
                    // An entry is dropped if its prefab has any ParticleSystem or Renderer,
                    // counting inactive children. Null entries and entries with a null prefab are
                    // kept.
                    if (e?.m_prefab != null &&
                        (e.m_prefab.GetComponentsInChildren<ParticleSystem>(true).Length > 0 ||
                         e.m_prefab.GetComponentsInChildren<Renderer>(true).Length > 0))
                    {
                        visuals++;
                        continue;
                    }
                    kept.Add(e);
                }
                // Writes the filtered array back into the EffectList object read from shared, so
                // anything holding that same list sees the change.
                list.m_effectPrefabs = kept.ToArray();
            }

            Plugin.Log.LogInfo($"{label}: rastro vanilla desligado ({trails} MeleeWeaponTrail, {visuals} efeito(s) visual(is) de início do rastro).");
        }

        /// <summary>Realça a cor: mais saturação e brilho cheio, alfa mantido.</summary>
        static Color Vivid(Color c)
        {
            // Saturation goes to s×1.6+0.2, capped at 1, and value is forced to 1. For example, s
            // 0.5 becomes 1.0 and a grey (s 0) becomes 0.2.
            Color.RGBToHSV(c, out float h, out float s, out float v);
            Color o = Color.HSVToRGB(h, Mathf.Clamp01(s * 1.6f + 0.2f), 1f);
            o.a = c.a;
            return o;
        }

        /// <summary>Pendura o rastro elemental do golpe e as partículas do elemento no ponto de
        /// ancoragem da arma.</summary>
        public static void Attach(FxAnchor anchor, Element e, Color baseTint)
        {
            // Does nothing for disc anchors, Element.None, a missing parent, or when
            // ElementFx.EnsureMaterials returns false.
            if (anchor == null || anchor.Parent == null || anchor.IsDisc || e == Element.None ||
                !ElementFx.EnsureMaterials()) return;

            // Cor saturada para o rastro e as partículas.
            Color baseC = Vivid(baseTint);

            var systems = new List<ParticleSystem>();
            var rates   = new List<float>();
            // The layer is copied from the parent so the effect shares the weapon's layer.
            var root = new GameObject("WA_Swing_" + e) { layer = anchor.Parent.gameObject.layer };
            // With worldPositionStays false, Center and Rotation are applied in the parent's local
            // space.
            root.transform.SetParent(anchor.Parent, false);
            root.transform.localPosition = anchor.Center;
            root.transform.localRotation = anchor.Rotation;

            // O rastro vai da base à ponta da lâmina; o WASwingTrail controla a malha e a
            // emissão pela velocidade do golpe.
            var trail = root.AddComponent<WASwingTrail>();
            // Base and tip sit on the local X axis. With HalfLength 0.5, base is at −0.4 and tip
            // at 0.525, slightly past the blade end.
            trail.Base = Link("base", -anchor.HalfLength * 0.8f);
            trail.Tip  = Link("ponta", anchor.HalfLength * 1.05f);
            trail.Tint = baseC;
            trail.Mat  = FxTex.Add(TrailTexture(e));
            // Stores each system with its full rate, the rate at K = 1. Emission stays off until
            // WASwingTrail scales it.
            void Burst(ParticleSystem ps, float rate)
            {
                var em = ps.emission;
                em.rateOverTime = 0f;          // a taxa real vem do WASwingTrail
                systems.Add(ps);
                rates.Add(rate);
            }

            Transform Link(string name, float along)
            {
                var link = new GameObject(name);
                link.transform.SetParent(root.transform, false);
                link.transform.localPosition = new Vector3(along, 0f, 0f);
                return link.transform;
            }

            float half = anchor.HalfLength;

            // Every case adds exactly two systems. The default branch covers any element not
            // listed, matching the spirit texture chosen in TrailTexture.
            switch (e)
            {
                case Element.Frost:
                    Burst(StaffFx.Sys(root, "nevoa", FxTex.Add("fx_frost_puff"), (0.4f, 0.6f), (0.15f, 0.3f),
                        false, 1f, 0, 0f, 1f, (0.1f, 0.4f), Color.white, baseC, 0f, 0f, 0.05f, 0f, false, false, true, false,
                        false, false, 0, 0.6f, 0f, false, half), 70f);
                    // flocos: vida 0,6–1,0, tamanho 0,03–0,06
                    Burst(StaffFx.Sys(root, "flocos", FxTex.Add("fx_snowflake"), (0.6f, 1f), (0.03f, 0.06f),
                        false, 1f, 0, 0f, 0f, (0.2f, 0.6f), Color.white, baseC, 0.05f, 0.4f, 0.05f, 0f, false, false, true, false,
                        false, false, 0, 0.6f, 0f, false, half), 35f);
                    break;

                case Element.Lightning:
                    Burst(StaffFx.Sys(root, "faiscas", FxTex.Add("fx_glow"), (0.1f, 0.25f), (0.02f, 0.04f),
                        false, 1f, 0, 0f, 0f, (1f, 3f), Color.white, baseC, 0f, 0f, 0.05f, 0f, false, false, false, true, false,
                        false, 0, 0.6f, 0f, false, half), 140f);
                    // estalos: flashes curtos, parados
                    Burst(StaffFx.Sys(root, "estalos", FxTex.Add("fx_flash"), (0.05f, 0.08f), (0.1f, 0.2f),
                        false, 1f, 0, 0f, 0f, (0f, 0f), Color.white, baseC, 0f, 0f, 0.05f, 0f, false, false, true, false,
                        false, false, 0, 0.6f, 0f, false, half), 25f);
                    break;

                case Element.Poison: // fumaça escura na cor do elemento + gotas
                    Burst(StaffFx.Sys(root, "fumaca", FxTex.Alpha("fx_smoke_puff"), (0.6f, 0.9f), (0.2f, 0.35f),
                        false, 1f, 0, 0f, 1f, (0.05f, 0.25f), new Color(baseC.r * 0.7f, baseC.g * 0.7f, baseC.b * 0.7f, 0.6f), null,
                        0f, 0f, 0.05f, 0f, false, false, true, false,
                        false, false, 1.6f, 0.6f, 0f, false, half), 45f);
                    Burst(StaffFx.Sys(root, "gotas", FxTex.Alpha("fx_glow"), (0.4f, 0.7f), (0.025f, 0.04f),
                        false, 1f, 0, 0f, 0f, (0, 0), baseC, null, 0.6f, 0f, 0.05f, 0f, false, false, false, false,
                        false, false, 0, 0.6f, 0f, false, half), 25f);
                    break;

                case Element.Fire:
                    Burst(StaffFx.Sys(root, "chamas", FxTex.Add("fx_fire_puff"), (0.3f, 0.45f), (0.18f, 0.3f),
                        false, 1f, 0, 0f, 1f, (0.1f, 0.4f), null, null, 0f, 0f, 0.05f, 0f, false, false, true, false,
                        false, false, 0, 0.6f, 0f, false, half), 70f);
                    // brasas: aditivas, do amarelo-quente à cor do elemento
                    Burst(StaffFx.Sys(root, "brasas", FxTex.Add("fx_glow"), (0.4f, 0.8f), (0.03f, 0.05f),
                        false, 1f, 0, 0f, 0f, (0.5f, 1.5f), new Color(1f, 0.8f, 0.4f), baseC, -0.15f, 0.5f, 0.05f, 0f, false, false,
                        false, false, false, false, 0, 0.6f, 0f, false, half), 40f);
                    break;

                default: // almas
                    // Fumaça na cor do elemento, alfa 0,7
                    Burst(StaffFx.Sys(root, "almas", FxTex.Add("fx_smoke_puff"), (0.6f, 0.9f), (0.2f, 0.35f),
                        false, 1f, 0, 0f, 1f, (0.05f, 0.25f), new Color(baseC.r, baseC.g, baseC.b, 0.7f), null,
                        -0.08f, 0.5f, 0.05f, 0f, false, false, true, false,
                        false, false, 1.5f, 0.6f, 0f, false, half), 50f);
                    // Luzinhas, vida 0,5–0,9
                    Burst(StaffFx.Sys(root, "luzes", FxTex.Add("fx_glow"), (0.5f, 0.9f), (0.03f, 0.06f),
                        false, 1f, 0, 0f, 0f, (0.1f, 0.4f), Color.white, baseC, -0.1f, 0.5f, 0.05f, 0f, false, false,
                        false, false, false, false, 0, 0.6f, 0f, false, half), 30f);
                    break;
            }

            // Emitters and Rates share indices. SetEmission reads Rates[i] for Emitters[i].
            trail.Emitters = systems.ToArray();
            trail.Rates = rates.ToArray();

            root.AddComponent<WAFxKeeper>();
        }

        /// <summary>
        /// Any element without its own case, None included, falls to the spirit trail texture.
        /// </summary>
        static string TrailTexture(Element e)
        {
            switch (e)
            {
                case Element.Frost: return "fx_trail_frost";
                case Element.Lightning: return "fx_trail_lightning";
                case Element.Poison: return "fx_trail_poison";
                case Element.Fire: return "fx_trail_fire";
                default: return "fx_trail_spirit";
            }
        }
    }

    /// <summary>Rastro elemental do golpe: malha entre base e ponta da lâmina, feita das amostras
    /// dos últimos Duration segundos. A força (K) vem da velocidade da ponta em relação ao dono
    /// e comanda também o alfa da malha e a emissão das partículas.</summary>
    public class WASwingTrail : MonoBehaviour
    {
        public Transform Base, Tip;
        public Color Tint = Color.white;
        public Material Mat;
        /// <summary>
        /// Duration is both the sample window and the divisor that turns a sample's age into UV.x.
        /// </summary>
        public float Duration = 0.22f;
        public ParticleSystem[] Emitters;
        public float[] Rates;

        // Abaixo de MinSpeed o rastro some; em FullSpeed fica pleno.
        public float MinSpeed = 3.5f;
        public float FullSpeed = 9f;

        /// <summary>
        /// World-space base and tip positions at one moment, with the K in effect then.
        /// </summary>
        struct Sample
        {
            public Vector3 B, T;
            public float Time, K;
        }
        readonly List<Sample> _samples = new List<Sample>();
        Transform _owner;
        GameObject _go;
        Mesh _mesh;
        MeshRenderer _mr;
        Vector3 _lastRel;
        bool _hasLast;
        float _k;
        /// <summary>
        /// Earliest time FindOwner may search for a Character again.
        /// </summary>
        float _nextLookup;

        /// <summary>
        /// Clears the owner and samples so a re-enabled trail does not join old positions to new
        /// ones. The mesh object is kept and only hidden.
        /// </summary>
        void OnEnable()
        {
            _owner = null;
            _nextLookup = 0f;
            _hasLast = false;
            _samples.Clear();
            if (_mr != null) _mr.enabled = false;
        }

        /// <summary>
        /// Searches parents for a Character at most every 0.5 s. The first success also creates the
        /// mesh object. That object is not parented, so it stays at the origin and the world-space
        /// samples render where they were taken.
        /// </summary>
        bool FindOwner()
        {
            if (_owner != null) return true;
            if (Time.time < _nextLookup) return false;
            _nextLookup = Time.time + 0.5f;
            var c = GetComponentInParent<Character>();
            if (c == null) return false;
            _owner = c.transform;
            if (_go == null)
            {
                _go = new GameObject("WA_SwingTrailMesh");
                _mesh = new Mesh { name = "WA_SwingTrail" };
                _mesh.MarkDynamic();
                _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
                _mr = _go.AddComponent<MeshRenderer>();
                _mr.sharedMaterial = Mat;
                _mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _mr.receiveShadows = false;
                _mr.enabled = false;
            }
            return true;
        }

        /// <summary>
        /// Hides the ribbon and stops all emission while disabled.
        /// </summary>
        void OnDisable()
        {
            if (_mr != null) _mr.enabled = false;
            SetEmission(0);
        }

        /// <summary>
        /// The mesh object is not a child of this object, so it and the mesh are destroyed
        /// explicitly.
        /// </summary>
        void OnDestroy()
        {
            if (_go != null) Destroy(_go);
            if (_mesh != null) Destroy(_mesh);
        }

        void LateUpdate()
        {
            // Nothing is sampled or drawn until an owner is found.
            if (Base == null || Tip == null || !FindOwner()) return;
            float now = Time.time;
            // The floor keeps the speed division finite on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);

            // Velocidade da ponta no espaço do dono; K sobe na hora e cai devagar.
            Vector3 rel = _owner.InverseTransformPoint(Tip.position);
            // Measured in the owner's local space, so the character walking or turning does not
            // count as swinging. The first frame after enabling reads 0.
            float speed = _hasLast ? (rel - _lastRel).magnitude / dt : 0f;
            _lastRel = rel;
            _hasLast = true;
            // With the defaults, speed 6.25 gives (6.25 − 3.5) / 5.5 = 0.5. Speeds at or below 3.5
            // give 0, and 9 or more give 1.
            float k = Mathf.Clamp01((speed - MinSpeed) / (FullSpeed - MinSpeed));
            // K jumps up at once but falls by at most 6 per second, so a drop from 1 to 0 takes
            // about 1/6 s.
            _k = k > _k ? k : Mathf.MoveTowards(_k, k, dt * 6f);

            _samples.Add(new Sample { B = Base.position, T = Tip.position, Time = now, K = _k });
            while (_samples.Count > 0 && now - _samples[0].Time > Duration) _samples.RemoveAt(0);
            SetEmission(_k);

            bool alive = false;
            // The ribbon is shown only if some sample still has K above 0.02.
            foreach (var s in _samples) alive |= s.K > 0.02f;
            if (!alive || _samples.Count < 2)
            {
                // _mr exists here because FindOwner succeeded earlier in this call.
                _mr.enabled = false;
                return;
            }

            // Malha por amostra, a mais nova primeiro: UV.x = idade (0 agora → 1 velha).
            int n = _samples.Count;
            // Two vertices per sample and one quad (6 indices) per gap. For example, 4 samples
            // give 8 vertices and 18 indices.
            var verts = new Vector3[n * 2];
            var uvs = new Vector2[n * 2];
            var cols = new Color[n * 2];
            var tris = new int[(n - 1) * 6];
            for (int i = 0; i < n; i++)
            {
                // Walks the list backwards so index 0 is the newest sample.
                var s = _samples[n - 1 - i];
                float age = Mathf.Clamp01((now - s.Time) / Duration);
                verts[i * 2] = s.B;
                verts[i * 2 + 1] = s.T;
                uvs[i * 2] = new Vector2(age, 0f);
                uvs[i * 2 + 1] = new Vector2(age, 1f);
                Color c = Tint;
                // Per-vertex alpha is the sample's K, so weaker parts of the swing fade.
                c.a = s.K;
                cols[i * 2] = cols[i * 2 + 1] = c;
                if (i < n - 1)
                {
                    int t = i * 6, v = i * 2;
                    // Two triangles join sample i (v, v+1) to sample i+1 (v+2, v+3).
                    tris[t + 0] = v; tris[t + 1] = v + 1; tris[t + 2] = v + 2;
                    tris[t + 3] = v + 1; tris[t + 4] = v + 3; tris[t + 5] = v + 2;
                }
            }
            // Clearing first lets the vertex and triangle counts change between frames without the
            // new arrays clashing with the old ones.
            _mesh.Clear();
            _mesh.vertices = verts;
            _mesh.uv = uvs;
            _mesh.colors = cols;
            _mesh.triangles = tris;
            // Bounds are recomputed from the new world positions so the renderer culls against
            // where the ribbon actually is.
            _mesh.RecalculateBounds();
            _mr.enabled = true;
        }

        /// <summary>Taxa de emissão de cada emissor = taxa base × K.</summary>
        void SetEmission(float k)
        {
            // Rates must have at least as many entries as Emitters. Null emitters are skipped.
            if (Emitters == null) return;
            for (int i = 0; i < Emitters.Length; i++)
            {
                if (Emitters[i] == null) continue;
                var em = Emitters[i].emission;
                em.rateOverTime = Rates[i] * k;
            }
        }
    }
}
