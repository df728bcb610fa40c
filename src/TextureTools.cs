using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WhisperArsenal
{
    /// <summary>
    /// Utilidades de textura: ler arquivos de dentro da DLL, montar paletas
    /// (a partir de PNGs embutidos) e recolorir as partes "acesas" de um
    /// PNG com base na cor elemental da arma.
    /// </summary>
    internal static class TextureTools
    {
        private static readonly System.Reflection.Assembly Asm = typeof(TextureTools).Assembly;
        private static readonly Dictionary<string, Texture2D> Palettes = new Dictionary<string, Texture2D>();

        /// <summary>Lê um arquivo embutido (nome relativo à pasta do mod) como bytes.</summary>
        public static byte[] ReadResource(string name)
        {
            using (Stream s = Asm.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>Paleta de cores definida pelo artista (PNG embutido, identificada pelo nome).</summary>
        public static Texture2D Palette(string name)
        {
            // Unity's overloaded null means a destroyed cached texture counts as missing and is
            // rebuilt. The cache key is the name without ".png".
            if (Palettes.TryGetValue(name, out Texture2D cached) && cached != null) return cached;

            // Mantém o filterMode nearest: a paleta deve ser amostrada pixel a pixel.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "WA_" + name };
            var bytes = ReadResource(name + ".png");
            if (bytes != null) ImageConversion.LoadImage(tex, bytes);
            else Plugin.Log.LogError($"Textura '{name}.png' não encontrada dentro da DLL.");
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            // A missing resource still caches the blank 2×2 texture, so its error is logged only
            // once per name.
            Palettes[name] = tex;
            return tex;
        }

        /// <summary>
        /// Cria uma versão da paleta cujos pixels "saturados" herdam a matiz da
        /// cor elemental da arma. O contorno escuro fica preto, o material permanece
        /// metálico; só as faíscas, chamas e a linha central mudam de cor.
        /// </summary>
        public static Texture2D RecoloredPalette(string name, Color tint, float minSaturation)
        {
            Texture2D source = Palette(name);
            // Saturation never exceeds 1, so no pixel could qualify. This returns the shared
            // cached palette itself, which callers must not modify.
            if (minSaturation > 1f) return source; // nada a recolorir

            Color[] px = source.GetPixels();
            RecolorAccents(px, tint, minSaturation, 0.35f);

            // Not cached: every call allocates a new texture.
            var recolored = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
            {
                name = source.name + "_accent",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            recolored.SetPixels(px);
            recolored.Apply();
            return recolored;
        }

        /// <summary>
        /// Recolours the array in place. Pixels under 5% alpha, below minSaturation or darker than
        /// minValue stay untouched. Example: a pixel with S 0.6 and V 0.5, under a tint with S 0.9,
        /// targets the tint's hue with S 0.765 and V 0.55. It then moves 85% of the way there.
        /// </summary>
        public static void RecolorAccents(Color[] px, Color tint, float minSaturation, float minValue)
        {
            Color.RGBToHSV(tint, out float targetH, out float targetS, out _);
            for (int i = 0; i < px.Length; i++)
            {
                Color p = px[i];
                if (p.a < 0.05f) continue;
                Color.RGBToHSV(p, out _, out float s, out float v);
                if (s < minSaturation || v < minValue) continue;
                // Substitui só a matiz/saturação; o brilho (V) do pixel original é mantido
                // para preservar o relevo e as sombras do desenho.
                Color tinted = Color.HSVToRGB(targetH, Mathf.Max(s, targetS * 0.85f), Mathf.Min(1f, v * 1.1f));
                tinted.a = p.a;
                px[i] = Color.Lerp(p, tinted, 0.85f);
            }
        }

        /// <summary>Ruído de valor periódico nas duas direções (utilidade para os efeitos procedurais da lâmina).</summary>
        private static float TilePerlin(float u, float v, float su, float sv)
        {
            return Mathf.Lerp(Mathf.PerlinNoise(u * su + 10f, v * sv + 10f),
                              Mathf.PerlinNoise(u * su + 10f, (v - 1f) * sv + 10f), v);
        }

        /// <summary>
        /// Lâmina da Arma Espectral — textura de 64×128 gerada proceduralmente,
        /// identificável por elemento: manchas de gelo e flocos de neve (Frost), relâmpago em
        /// zigue-zague (Lightning), hélices espirais (Spirit), veios (Poison) e chamas mais
        /// intensas no gume (Fire).
        /// Retorna (difusa, auto-iluminação): o shader multiplica a
        /// auto-iluminação por <c>_EmissionColor</c>.
        /// Tudo determinístico (ruído via SmoothStep/Perlin determinísticos e PRNG com semente).
        /// </summary>
        public static Texture2D BladeTexture(Color metal, Color tint, Element element, float darkness, out Texture2D emission)
        {
            const int w = 64, h = 128;
            var px = new Color[w * h];
            var emi = new Color[w * h];

            // An enum's hash is its underlying value, so the seed is stable per element. Jitter
            // and sparks draw from one sequence, so reordering the draws changes every blade.
            var rng = new System.Random(element.GetHashCode() * 7919 + 17); // semente por elemento: toda lâmina nasce com mossas determinísticas
            var jitter = new float[w];
            for (var i = 0; i < w; i++) jitter[i] = (float)rng.NextDouble();
            // Five-tap average clamped at the ends, so jag[0] = (3·j0 + j1 + j2) / 5. It is
            // indexed by x.
            var jag = new float[w]; // média móvel das pequenas irregularidades
            for (var x = 0; x < w; x++)
            {
                var sum = 0f;
                for (var k = -2; k <= 2; k++) sum += jitter[Mathf.Clamp(x + k, 0, w - 1)];
                jag[x] = sum / 5f;
            }
            var sparks = new float[w * h]; // ruído por pixel (flocos de neve)
            for (var i = 0; i < sparks.Length; i++) sparks[i] = (float)rng.NextDouble();

            var baseLine = Color.Lerp(metal, Color.black, darkness);
            float gain = element == Element.Spirit ? 0.25f : 1f; // auto-iluminação de Spirit = radiação interior fraca

            for (var y = 0; y < h; y++)
            {
                // v divides by h, not h − 1, so a row h would repeat row 0. The lightning and
                // spirit patterns repeat every 0.25 and 1/3 of v, which tiles with the Repeat wrap
                // in V.
                var v = y / (float)h;
                for (var x = 0; x < w; x++)
                {
                    // u divides by w − 1 so the outer columns land exactly on 0 and 1.
                    var u = x / (w - 1f);
                    // Sombreamento transversal: mais escuro de um lado, mais claro no gume
                    var shade = Mathf.Lerp(0.78f, 1.12f, u) * (0.9f + 0.18f * jag[x]);
                    var baseColor = baseLine * shade;
                    baseColor.a = 1f;

                    // Banda do gume (levemente elemental) e máscara que apaga os
                    // efeitos elementais bem junto ao gume.
                    var edge = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 1f, u));
                    // dent is 1 up to u 0.85 and 0 at the edge. Elemental patterns fade out there,
                    // while the edge band starting at 0.6 remains.
                    var dent = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.85f, 1f, u));

                    float emisValue = 0.3f * edge;
                    switch (element)
                    {
                        case Element.Frost:
                        {
                            var ice = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 0.8f, TilePerlin(u, v, 3f, 5f)));
                            emisValue = Mathf.Max(emisValue, 0.75f * ice * dent);
                            // The threshold keeps about 1.8% of pixels, roughly 147 of 8192.
                            if (sparks[y * w + x] > 0.982f) emisValue = Mathf.Max(emisValue, 0.95f); // sparsos flocos de neve
                            break;
                        }
                        case Element.Lightning:
                        {
                            var zig = Mathf.Abs(Mathf.Repeat(v * 8f, 2f) - 1f); // onda triangular: relâmpagos verticais em zigue-zague
                            // zig repeats every 0.25 of v, giving four zigzags along the blade.
                            // The line centre sweeps u from 0.1 to 0.75 with a half-width of 0.08.
                            var center = 0.1f + 0.65f * zig;
                            emisValue = Mathf.Max(emisValue, Mathf.Clamp01(1f - Mathf.Abs(u - center) / 0.08f) * 0.95f * dent);
                            break;
                        }
                        case Element.Spirit:
                        {
                            var swirl = Mathf.Sin(Mathf.PI * 2f * v * 3f + u * 6f); // Hélices espirais
                            emisValue = Mathf.Max(emisValue, 0.85f * Mathf.Pow(Mathf.Max(0f, swirl), 3f) * dent);
                            break;
                        }
                        case Element.Poison:
                        {
                            var vein = TilePerlin(u, v, 5f, 6f);
                            emisValue = Mathf.Max(emisValue, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.72f, vein)) * 0.9f * dent);
                            break;
                        }
                        case Element.Fire:
                        {
                            var flame = TilePerlin(u, v, 3f, 4f) + 0.15f * u; // chama mais intensa no gume (u→1)
                            emisValue = Mathf.Max(emisValue, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 0.8f, flame)) * 0.95f * dent);
                            break;
                        }
                    }

                    // Applied after the switch, so Spirit's 0.25 gain also dims its edge band.
                    emisValue = Mathf.Clamp01(emisValue * gain);
                    // At full emission the colour reaches tint × 1.15. Only columns 60–63 pass the
                    // u > 0.94 test below.
                    var color = Color.Lerp(baseColor, tint * 1.15f, emisValue);
                    // Gume mais claro — simula a borda aguçada brilhando por reflexo do ambiente
                    if (u > 0.94f) color = Color.Lerp(color, Color.white, 0.3f);
                    color.a = 1f;

                    px[y * w + x] = color;
                    // Example: emisValue 0.5 gives a glow of 0.25 × tint.
                    var iv = emisValue * emisValue; // gamma ~2: auto-iluminação só onde a cor é mesmo forte, sem lavar o metal
                    var ec = tint * iv;
                    // Alpha da auto-iluminação sempre opaco.
                    ec.a = 1f;
                    emi[y * w + x] = ec;
                }
            }

            // Mipmaps are built. The texture clamps across the width and repeats along the length.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "WA_blade_" + element.ToString(), filterMode = FilterMode.Bilinear, wrapModeU = TextureWrapMode.Clamp, wrapModeV = TextureWrapMode.Repeat };
            tex.SetPixels(px);
            tex.Apply(true);

            emission = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "WA_blade_glow_" + element.ToString(), filterMode = FilterMode.Bilinear, wrapModeU = TextureWrapMode.Clamp, wrapModeV = TextureWrapMode.Repeat };
            emission.SetPixels(emi);
            emission.Apply(true);

            return tex;
        }

        /// <summary>Textura genérica embutida como PNG.</summary>
        public static Texture2D LoadTexture(string name)
        {
            // Not cached: each call decodes again. Returns null on a missing or undecodable PNG.
            var bytes = ReadResource(name + ".png");
            if (bytes == null) { Plugin.Log.LogError($"Textura '{name}.png' não encontrada dentro da DLL."); return null; }
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "WA_" + name };
            if (!ImageConversion.LoadImage(tex, bytes)) return null;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            return tex;
        }

        /// <summary>
        /// Ícone da arma a partir de um PNG embutido com fundo transparente:
        /// move o brilho da cor do elemento para os acentos e,
        /// opcionalmente, acrescenta um halo da mesma cor por trás do desenho.
        /// </summary>
        public static Sprite Icon(string model, Color tint, float minSaturation, bool halo)
        {
            // Returns null without logging when the PNG is missing or fails to decode.
            var bytes = ReadResource(model + ".png");
            if (bytes == null) return null;

            var src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(src, bytes)) return null;
            var w = src.width; var h = src.height;
            var px = src.GetPixels();

            // A minSaturation above 1 skips recolouring. The halo is computed afterwards and
            // depends only on alpha.
            if (minSaturation <= 1f) RecolorAccents(px, tint, minSaturation, 0.2f);
            if (halo) px = AddHalo(px, w, h, tint);

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "WA_icon_" + model };
            tex.SetPixels(px);
            tex.Apply();
            Object.Destroy(src); // libera a textura de origem, que não é mais usada

            // Centre pivot, 100 pixels per unit.
            var icon = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
            icon.name = tex.name;
            return icon;
        }

        /// <summary>Halo da cor do ícone por trás do desenho.</summary>
        private static Color[] AddHalo(Color[] px, int w, int h, Color tint)
        {
            // Each pixel takes the strongest neighbour alpha within radius 4, weighted 1 − d/5: 1
            // at the pixel itself, 0.2 at distance 4. That is up to 81 samples per pixel.
            var halo = new float[w * h];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    var best = 0f;
                    for (var dy = -4; dy <= 4; dy++)
                    {
                        var yy = y + dy;
                        if (yy < 0 || yy >= h) continue;
                        for (var dx = -4; dx <= 4; dx++)
                        {
                            var xx = x + dx;
                            if (xx < 0 || xx >= w) continue;
                            var d = Mathf.Sqrt(dx * dx + dy * dy);
                            if (d > 4f) continue;
                            best = Mathf.Max(best, px[yy * w + xx].a * (1f - d / 5f));
                        }
                    }
                    halo[y * w + x] = best;
                }

            var output = new Color[px.Length];
            for (var i = 0; i < px.Length; i++) // composição "por baixo" da cor do elemento
            {
                // Halo alpha tops out at 0.7.
                var col = tint; col.a = halo[i] * 0.7f;
                var src = px[i];
                // Standard "over" compositing with the drawing on top, then colour divided back by
                // the result alpha. Example: a transparent pixel one step from an opaque one gets
                // the tint at alpha 0.56.
                var a = src.a + col.a * (1f - src.a);
                // Fully transparent results become Color.clear, avoiding a division by zero.
                var c = a > 0f ? (src * src.a + col * col.a * (1f - src.a)) / a : Color.clear;
                c.a = a;
                output[i] = c;
            }
            return output;
        }
    }
}
