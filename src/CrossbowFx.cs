/*
 * Builds elemental particle effects that emit from a crossbow's limb mesh. Attach checks its
 * inputs and creates a child object posed like the limbs. For the chosen element it builds several
 * particle systems and a light through StaffFx. Each system is handed to OnLimbs, which makes it
 * spawn particles on the limb mesh's surface. WAFxKeeper is added only after an element branch has
 * finished.
 */
using System;
using UnityEngine;

namespace WhisperArsenal
{
    // FX da besta, emitido a partir da malha dos arcos (limbs).
    internal static class CrossbowFx
    {
        private static readonly Color FireHot = new Color(1.00f, 0.82f, 0.42f);
        private static readonly Color FireRed = new Color(1.00f, 0.32f, 0.05f);
        private static readonly Color Ice = new Color(0.55f, 0.85f, 1f);
        private static readonly Color Toxic = new Color(0.45f, 1f, 0.15f);
        private static readonly Color ToxicDark = new Color(0.20f, 0.55f, 0.05f);

        /// <summary>
        /// Color is a struct, so setting alpha changes only the local copy. The static palette
        /// colors above stay as they are.
        /// </summary>
        private static Color Fade(Color c, float a) { c.a = a; return c; }

        public static void Attach(CrossbowLimbs limbs, Element element, Color tint)
        {
            // Because of short-circuiting, EnsureMaterials runs only when every other check
            // passes. Any failure returns before a GameObject exists, so there is nothing to clean
            // up.
            if (limbs == null || limbs.Parent == null || limbs.Mesh == null || element == Element.None || !ElementFx.EnsureMaterials())
            {
                return;
            }

            // The name carries the enum name, for example "WA_Limbs_Fire". The layer is copied
            // from the parent so the effect renders under the same layer rules as the crossbow.
            GameObject go = new GameObject("WA_Limbs_" + element)
            {
                layer = limbs.Parent.gameObject.layer
            };
            // Passing false makes the pose set next relative to the parent. Transform scale stays
            // at one because the limbs' scale is applied to the emission shape in OnLimbs instead.
            go.transform.SetParent(limbs.Parent, false);
            go.transform.localPosition = limbs.LocalPosition;
            go.transform.localRotation = limbs.LocalRotation;
            go.transform.localScale = Vector3.one;

            switch (element)
            {
                case Element.Fire:
                    // Fire and Poison reuse the static palette colors, sometimes with alpha
                    // lowered through Fade.
                    OnLimbs(StaffFx.Sys(go, "chamas", FxTex.Add("fx_fire_puff"), (0.35f, 0.55f), (0.07f, 0.13f), false, 38, 0, 0f, 1f,
                        (0.02f, 0.08f), Fade(FireHot, 0.95f), Fade(FireRed, 0.9f), -0.45f, 0f, 0.05f, default, false, false, true, false, false, false, 1.3f, 0.50f, 0f, true), limbs);
                    OnLimbs(StaffFx.Sys(go, "brasas", FxTex.Add("fx_glow"), (0.5f, 1.0f), (0.012f, 0.028f), false, 26, 0, 0f, 0f,
                        (0.05f, 0.2f), FireHot, FireRed, -0.35f, 0.6f, 0.05f, default, false, false, false, false, false, false), limbs);
                    OnLimbs(StaffFx.Sys(go, "calor", FxTex.Add("fx_glow"), (0.25f, 0.35f), (0.12f, 0.18f), false, 14, 0, 0f, 0f,
                        (0f, 0f), Fade(FireRed, 0.35f), null, 0f, 0f, 0.05f, default, false, false, false, false, false, false, 0f, 0.6f, 0f, true), limbs);
                    StaffFx.Light(go, new Color(1f, 0.5f, 0.15f), 2f, 0.9f, true, 0f, false);
                    break;
                case Element.Frost:
                    OnLimbs(StaffFx.Sys(go, "nevoa", FxTex.Alpha("fx_smoke_puff"), (1.0f, 1.5f), (0.06f, 0.12f), false, 22, 0, 0f, 1f,
                        (0.01f, 0.05f), Fade(new Color(0.9f, 0.97f, 1f), 0.6f), Fade(Ice, 0.55f), 0.05f, 0.15f, 0.05f, default, false, false, true, false, false, true, 2.2f, 0.50f, 0f, true), limbs);
                    OnLimbs(StaffFx.Sys(go, "geada", FxTex.Add("fx_frost_puff"), (0.6f, 0.9f), (0.06f, 0.10f), false, 10, 0, 0f, 1f,
                        (0f, 0f), Fade(Color.white, 0.8f), null, 0f, 0f, 0.05f, default, false, false, true, false, false, true, 0f, 0.6f, 0f, true), limbs);
                    OnLimbs(StaffFx.Sys(go, "flocos", FxTex.Add("fx_snowflake"), (0.9f, 1.4f), (0.02f, 0.04f), false, 22, 0, 0f, 0f,
                        (0.03f, 0.1f), Color.white, Ice, 0.06f, 0.4f, 0.05f, default, false, false, true, false, false, false), limbs);
                    OnLimbs(StaffFx.Sys(go, "brilhos", FxTex.Add("fx_flash"), (0.2f, 0.35f), (0.03f, 0.06f), false, 14, 0, 0f, 0f,
                        (0f, 0f), Color.white, Ice, 0f, 0f, 0.05f, default, false, false, true, false, false, false), limbs);
                    StaffFx.Light(go, Ice, 2f, 0.8f, false, 0f, false);
                    break;
                case Element.Poison:
                    OnLimbs(StaffFx.Sys(go, "vapor", FxTex.Alpha("fx_smoke_puff"), (0.9f, 1.4f), (0.06f, 0.11f), false, 18, 0, 0f, 1f,
                        (0.01f, 0.04f), Fade(Toxic, 0.55f), Fade(ToxicDark, 0.5f), -0.04f, 0.2f, 0.05f, default, false, false, true, false, false, true, 2f, 0.50f, 0f, true), limbs);
                    OnLimbs(StaffFx.Sys(go, "bolhas", FxTex.Add("fx_glow"), (0.6f, 1.1f), (0.02f, 0.04f), false, 16, 0, 0f, 0f,
                        (0.02f, 0.08f), Toxic, Fade(ToxicDark, 0.9f), -0.08f, 0.5f, 0.05f, default, false, false, false, false, false, false), limbs);
                    OnLimbs(StaffFx.Sys(go, "gotas", FxTex.Add("fx_glow"), (0.5f, 0.8f), (0.025f, 0.04f), false, 10, 0, 0f, 0f,
                        (0f, 0f), Toxic, ToxicDark, 0.7f, 0f, 0.05f, default, false, false, false, true, false, false), limbs);
                    StaffFx.Light(go, Toxic, 1.8f, 0.7f, false, 0f, false);
                    break;
                // An element with no branch here destroys the object already created and returns,
                // so it never gets a WAFxKeeper.
                default:
                    UnityEngine.Object.Destroy(go);
                    return;
            }

            go.AddComponent<WAFxKeeper>();
        }

        // Vive na mesh

        private static void OnLimbs(ParticleSystem ps, CrossbowLimbs limbs)
        {
            // Unity module structs write through to the particle system, so changing this local
            // copy changes the emitter.
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Mesh;
            // With Triangle, particles spawn on the mesh's triangles. They are lifted 0.01 units
            // along the normal and their direction is blended halfway toward random.
            sh.meshShapeType = ParticleSystemMeshShapeType.Triangle;
            sh.mesh = limbs.Mesh;
            sh.scale = limbs.LocalScale;
            sh.normalOffset = 0.01f;
            sh.randomDirectionAmount = 0.5f;
            // Transform scale is one, so the scaled limb mesh sets where particles spawn and the
            // particles' own sizes stay as configured.
            ParticleSystem.MainModule main = ps.main;
            main.scalingMode = ParticleSystemScalingMode.Shape; // a escala afeta so o shape
        }
    }
}
