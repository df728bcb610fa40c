/*
 * Builds element-specific particle effects on an anchor. Attach creates a child object under the
 * anchor's parent, adds one or two emitters for the element with emission rates scaled by the
 * anchor's size, and can add a point light. All emitters share two static materials from
 * EnsureMaterials. That method searches once for an additive and an alpha-blended shader, falls
 * back to a particle shader already loaded in the game, and applies a generated soft round
 * texture. WAFlicker then changes the light's intensity every frame. If the first search finds no
 * additive shader, every later Attach returns without creating anything.
 */
using System;
using System.Linq;
using UnityEngine;

namespace WhisperArsenal
{
    /// <summary>
    /// Efeitos de partícula do elemento. Em vez de trazer texturas empacotadas (e arriscar
    /// algo de "elemento em outro elemento"), reutilizo os shaders de partícula disponíveis
    /// no jogo e desenho sempre um ponto macio, para não
    /// aparecer um quadrado por partícula de jeito nenhum.
    /// </summary>
    internal static class ElementFx
    {
        /// <summary>
        /// Shared by every emitter and set only inside EnsureMaterials; a null _additive after the
        /// search means effects stay off.
        /// </summary>
        private static Material _additive;
        private static Material _alpha;
        /// <summary>
        /// Set on the first EnsureMaterials call, so the shader search runs once, even when it
        /// fails.
        /// </summary>
        private static bool _searched;

        public static void Attach(FxAnchor a, Element element, Color tint, bool withLight)
        {
            if (a == null || a.Parent == null || element == Element.None) return;
            // Checked before any GameObject exists, so a failed shader search leaves no empty
            // effect objects behind.
            if (!EnsureMaterials()) return;

            var go = new GameObject("WA_FX_" + element);
            go.layer = a.Parent.gameObject.layer;
            // Passing false keeps local values, so Center and Rotation below are in the parent's
            // local space.
            go.transform.SetParent(a.Parent, false);
            go.transform.localPosition = a.Center;
            go.transform.localRotation = a.Rotation;

            // Diameter for a disc, full length for an edge. Radius 0.5 gives scale 1, so frost
            // flakes emit 16 per second. HalfLength 2 gives scale 4, so 64 per second, which
            // Emitter clamps to 40.
            float scale = a.IsDisc ? a.Radius * 2f : a.HalfLength * 2f;
            switch (element)
            {
                case Element.Frost:
                    // Arguments in order: rate, lifetime range, speed range, size range, gravity,
                    // then the two start colours that each particle is picked between.
                    Emitter(go, a, "flocos", _additive, 16f * scale, (0.8f, 1.5f), (0.06f, 0.25f),
                        (0.015f, 0.04f), 0.06f, Color.white, tint, noise: 0.45f);
                    Emitter(go, a, "nevoa", _alpha, 5f * scale, (1.0f, 1.6f), (0.01f, 0.05f), (0.12f, 0.22f),
                        0.03f, Fade(Color.white, 0.18f), Fade(tint, 0.18f), grow: true);
                    break;
                case Element.Lightning:
                    Emitter(go, a, "faiscas", _additive, 22f * scale, (0.06f, 0.16f), (0.6f, 1.6f),
                        (0.008f, 0.02f), 0f, Color.white, tint, stretch: true, randomDir: true);
                    // Zero speed keeps the arc flashes where they spawn, while the sparks above
                    // fly off fast in random directions.
                    Emitter(go, a, "arco", _additive, 4f * scale, (0.05f, 0.10f), (0f, 0f), (0.06f, 0.14f),
                        0f, Fade(tint, 0.8f), Fade(Color.white, 0.8f));
                    break;
                case Element.Spirit:
                    Emitter(go, a, "almas", _additive, 12f * scale, (1.0f, 1.8f), (0.05f, 0.15f), (0.04f, 0.1f),
                        -0.05f, Fade(tint, 0.7f), Fade(Color.white, 0.5f), noise: 0.55f, grow: true);
                    break;
                case Element.Poison:
                    // Positive gravity makes the drops fall; the negative gravity on the vapour
                    // makes it rise.
                    Emitter(go, a, "gotas", _alpha, 6f * scale, (0.5f, 0.9f), (0f, 0.01f), (0.015f, 0.03f),
                        0.35f, tint, tint * 0.6f);
                    Emitter(go, a, "vapor", _alpha, 5f * scale, (1.0f, 1.5f), (0.01f, 0.04f), (0.08f, 0.16f),
                        -0.015f, Fade(tint, 0.2f), Fade(tint * 0.5f, 0.2f), grow: true);
                    break;
                case Element.Fire:
                    // Negative gravity makes the embers drift upward.
                    Emitter(go, a, "brasas", _additive, 18f * scale, (0.5f, 1.0f), (0.10f, 0.30f), (0.012f, 0.03f),
                        -0.30f, new Color(1f, 0.85f, 0.4f), tint, noise: 0.5f);
                    break;
            }

            if (withLight) AddLight(go, element, tint, a.IsDisc ? 1.1f : 1.4f);
            go.AddComponent<WAFxKeeper>();
        }

        /// <summary>
        /// Color is a struct, so only the returned copy gets the new alpha; the caller's value is
        /// unchanged.
        /// </summary>
        private static Color Fade(Color c, float a) { c.a = a; return c; }

        private static void Emitter(GameObject parent, FxAnchor a, string name, Material mat,
            float rate, (float a, float b) life, (float a, float b) speed, (float a, float b) particle,
            float gravity, Color c1, Color c2, float noise = 0f, bool stretch = false,
            bool randomDir = false, bool grow = false)
        {
            var go = new GameObject(name) { layer = parent.layer };
            go.transform.SetParent(parent.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stops and clears first, because some main-module settings, such as duration, can't
            // be changed while the system plays.
            ps.Stop(true,
                ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 1f;
            // World space leaves emitted particles where they were born when the parent moves, so
            // motion draws a trail.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // With Shape scaling, the transform's scale resizes the emitter shape but not the
            // particles.
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.a, life.b);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed.a, speed.b);
            main.startSize = new ParticleSystem.MinMaxCurve(particle.Item1, particle.Item2);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(c1, c2);
            main.gravityModifier = gravity;
            // Caps each emitter. Spirit at the 40-per-second clamp with 1.8 s lifetimes would
            // otherwise reach 72 live particles.
            main.maxParticles = 60;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            ps.useAutoRandomSeed = true;

            var emission = ps.emission;
            // A lightning arc on an anchor of scale 0.3 asks for 1.2 per second and is raised to
            // 2.
            emission.rateOverTime = Mathf.Clamp(rate, 2f, 40f);

            var shape = ps.shape;
            shape.enabled = true;
            if (a.IsDisc)
            {
                // A zero radiusThickness emits from the sphere's surface only. Flattening local z
                // to 0.15 turns it into a thin ring around the disc.
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = a.Radius;
                shape.radiusThickness = 0f;
                shape.scale = new Vector3(1f, 1f, 0.15f);
            }
            else
            {
                // Emits along a line the anchor's full length long. The 0.01 minimum keeps the
                // edge from having zero length.
                shape.shapeType = ParticleSystemShapeType.SingleSidedEdge;
                shape.radius = Mathf.Max(0.01f, a.HalfLength);
            }
            // Blends each start direction between the shape's normal and a random one. Sparks go
            // fully random; the others are 60 % random.
            shape.randomDirectionAmount = randomDir ? 1f : 0.6f;

            // Aparece e some devagar, e "brota" do ponto em que nasce.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // The white colour keys leave the start colour's RGB unchanged. Alpha fades in over
            // the first 15 % of life, eases to 0.8 by 60 %, then fades out.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f),
                });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            if (grow)
            {
                var size = ps.sizeOverLifetime;
                size.enabled = true;
                // Multiplies the start size linearly from 0.6 to 1.4 over each particle's life.
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.4f));
            }

            if (noise > 0f)
            {
                // Turbulence makes flakes, souls and embers wander instead of moving in straight
                // lines.
                var n = ps.noise;
                n.enabled = true;
                n.strength = noise;
                n.frequency = 1.5f;
                n.scrollSpeed = 0.5f;
            }

            // Unity adds this renderer together with the ParticleSystem, so GetComponent finds it.
            var psr = go.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = mat;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;
            if (stretch)
            {
                psr.renderMode = ParticleSystemRenderMode.Stretch;
                // Stretch length follows velocity, so faster sparks draw longer streaks.
                psr.velocityScale = 0.05f;
                psr.lengthScale = 1.5f;
            }
            else
            {
                // Billboard (sempre de frente para a câmera), não horizontal como moeda no chão.
                psr.renderMode = ParticleSystemRenderMode.Billboard;
            }

            // Plays this system and its children, since everything was stopped before configuring.
            ps.Play(true);
        }

        private static void AddLight(GameObject parent, Element element, Color tint, float range)
        {
            var go = new GameObject("WA_Light") { layer = parent.layer };
            go.transform.SetParent(parent.transform, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = tint;
            l.range = range;
            // Set before WAFlicker is added, because its Awake reads the intensity as its base
            // when AddComponent runs.
            l.intensity = 0.6f;
            l.shadows = LightShadows.None;
            // Only lightning and fire lights flicker. Lightning also gets the flash mode.
            if (element == Element.Lightning || element == Element.Fire)
                go.AddComponent<WAFlicker>().Lightning = element == Element.Lightning;
        }

        internal static Material Additive => _additive;
        internal static Material Alpha => _alpha;

        internal static bool EnsureMaterials()
        {
            // Later calls just report whether the first search produced an additive material.
            if (_searched) return _additive != null;
            _searched = true;

            var dot = SoftDot();

            // Combinação aditiva e de opacidade. Em vez de insistir num único shader (alguns
            // não vêm na build do servidor dedicado e o efeito sumia sem explicação), tento
            // uma lista ordenada e, por último, o do próprio jogo.
            var additive = FindShader(
                "Legacy Shaders/Particles/Additive", "Particles/Additive",
                "Mobile/Particles/Additive", "Legacy Shaders/Particles/Additive (Soft)");
            var alpha = FindShader(
                "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended",
                "Mobile/Particles/Alpha Blended", "Sprites/Default");

            // The fallback runs only when either list came up empty.
            if (additive == null || alpha == null)
            {
                // Último recurso: os sistemas de partícula que já existem no jogo usam shaders
                // do pipeline dele, que estão carregados nesta build.
                var existente = Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>()
                    .FirstOrDefault(r => r.sharedMaterial != null && r.sharedMaterial.shader != null
                                         && r.sharedMaterial.shader.name.ToLowerInvariant().Contains("particle"));
                if (existente != null)
                {
                    // The ?? keeps any shader already found, so one found shader can fill one or
                    // both slots.
                    additive = additive ?? existente.sharedMaterial.shader;
                    alpha = alpha ?? existente.sharedMaterial.shader;
                }
            }

            // Only a missing additive shader disables effects; a missing alpha one is replaced by
            // the additive one below.
            if (additive == null)
            {
                Plugin.Log.LogWarning("Nenhum shader de partícula encontrado; efeitos de elemento desativados.");
                return false;
            }

            _additive = Make(additive, dot, "WA_FX_Additive");
            _alpha = Make(alpha ?? additive, dot, "WA_FX_Alpha");
            Plugin.Log.LogInfo("Efeitos de elemento usando shaders '" + additive.name + "' e '" + (alpha ?? additive).name + "'.");
            return true;
        }

        private static Material Make(Shader s, Texture2D dot, string name)
        {
            var m = new Material(s) { name = name, mainTexture = dot };
            // Legacy particle shaders multiply by twice _TintColor, so mid-grey leaves the
            // particle colours unchanged.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            return m;
        }

        private static Shader FindShader(params string[] names)
        {
            // Shaders already loaded are checked before Shader.Find. isSupported skips shaders the
            // current hardware can't run and moves on to the next name.
            var carregados = Resources.FindObjectsOfTypeAll<Shader>();
            foreach (var n in names)
            {
                var s = carregados.FirstOrDefault(x => x != null && x.name == n) ?? Shader.Find(n);
                if (s != null && s.isSupported) return s;
            }
            return null;
        }

        /// <summary>Ponto redondo e macio, interpolado no centro, válido para os modos aditivo e de opacidade.</summary>
        private static Texture2D SoftDot()
        {
            const int N = 32;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { name = "WA_FX_dot" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var p = new Color[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Maps pixel centres to -1..1. For example, x = 0 gives 0.5 / 32 * 2 - 1 =
                    // -0.96875.
                    float dx = (x + 0.5f) / N * 2f - 1f;
                    float dy = (y + 0.5f) / N * 2f - 1f;
                    // Fully transparent at distance 1 and beyond, so the corners are empty.
                    // Squaring softens the falloff: the pixel at (15, 15) is about 0.044 from the
                    // centre, so d ≈ 0.956 and v ≈ 0.914.
                    float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    float v = d * d;
                    // RGB equals alpha, so the dark edges add nothing in additive mode and are
                    // transparent in alpha mode.
                    p[y * N + x] = new Color(v, v, v, v);
                }
            tex.SetPixels(p);
            tex.Apply();
            return tex;
        }
    }

    /// <summary>Oscila e, no caso do raio, pisca a luz do efeito.</summary>
    public class WAFlicker : MonoBehaviour
    {
        /// <summary>
        /// Set by AddLight right after the component is added.
        /// </summary>
        public bool Lightning;

        private Light _light;
        /// <summary>
        /// _flashUntil is the time at which the current lightning flash ends.
        /// </summary>
        private float _base, _seed, _flashUntil;

        private void Awake()
        {
            _light = GetComponent<Light>();
            _base = _light != null ? _light.intensity : 0f;
            // A random offset into the Perlin noise keeps several lights from flickering in step.
            _seed = UnityEngine.Random.value * 100f;
        }

        private void Update()
        {
            if (_light == null) return;
            float t = Time.time;
            if (Lightning)
            {
                // Starts a flash with a chance of deltaTime × 2.5 per frame, about 2.5 flashes a
                // second at any frame rate. At 60 fps that is about 0.042 per frame. Each flash
                // lasts 0.04 to 0.10 s.
                if (t > _flashUntil && UnityEngine.Random.value < Time.deltaTime * 2.5f)
                    _flashUntil = t + UnityEngine.Random.Range(0.04f, 0.10f);
                // During a flash the light is 2.4× its base; otherwise it stays near 0.45 to 0.65×
                // base, because the Perlin value is roughly 0 to 1.
                _light.intensity = t < _flashUntil ? _base * 2.4f : _base * (0.45f + 0.2f * Mathf.PerlinNoise(t * 6f, _seed));
            }
            else
            {
                // Fire wavers at roughly 0.7 to 1.2× base, and faster than lightning's idle glow.
                _light.intensity = _base * (0.7f + 0.5f * Mathf.PerlinNoise(t * 8f, _seed));
            }
        }
    }
}
