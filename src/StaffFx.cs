/*
 * Rebuilds the look of magic weapons at load time. The item prefab's own particles, renderers and
 * lights are switched off, and each EffectList entry that carries a visual is pointed at a cloned
 * prefab. That clone has its vanilla visuals switched off too and holds a child built here from
 * Unity particle systems, lights, trails and generated meshes. The public entry points take the
 * weapon definition and the item's shared data object, which is walked by reflection so EffectList
 * and attack fields are found by type and name. Clones are registered with Jotunn's PrefabManager
 * and cached in a static dictionary by name key, so repeated calls reuse them. Apply and
 * ApplyShield both clear the static Swapped list at their start, fill it while working and log it
 * at the end, so a call of one resets what the other gathered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace WhisperArsenal
{
    /// <summary>
    /// Visual dos efeitos de magia. Todos os pedaços de efeito são nossos: partículas padrão da Unity, texturas do
    /// FxTex e malhas facetadas geradas em código. O visual vanilla do item é desligado e os EffectLists recebem clones.
    /// </summary>
    internal static class StaffFx
    {
        /// <summary>
        /// Covers public and non-public instance fields; static fields are not searched, so every
        /// GetField and GetFields call below only sees per-object data.
        /// </summary>
        private const BindingFlags Flags =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Cache of every clone made here, keyed by the same string used as the clone's prefab
        /// name. An entry whose object was destroyed reads as null through Unity's equality and is
        /// rebuilt. An entry is stored before its clone is filled, so a nested lookup of the same
        /// key returns it instead of cloning again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Clones = new Dictionary<string, GameObject>();
        /// <summary>
        /// Log lines of the form place.field:prefab→Role gathered during one Apply or ApplyShield
        /// call. Apply also reads it back to tell whether an attack got a Cast swap, so its
        /// contents steer control flow as well as logging.
        /// </summary>
        private static readonly List<string> Swapped = new List<string>();

        // Cores do fogo: quente no núcleo, vermelho na borda, laranja no brilho.
        private static readonly Color EmberHot  = new Color(1f, 0.82f, 0.42f);
        private static readonly Color EmberRed  = new Color(1f, 0.30f, 0.05f);
        private static readonly Color EmberGlow = new Color(1f, 0.42f, 0.10f);
        private static readonly Color Ice       = new Color(0.55f, 0.85f, 1f);

        /// <summary>
        /// Selects which look AddOurs builds. Cast is the default branch. Impact is picked for hit,
        /// destroy and explosion lists, for projectile spawns, and as the fallback on projectile
        /// clones. Minor is used for block lists and for every list nested inside a clone, and
        /// Block for the shield's block and parry lists.
        /// </summary>
        private enum Role { Cast, Impact, Minor, Block }

        // ---------------------------------------------------------------- Arco

        /// <summary>
        /// O arco na mão: desliga o visual vanilla do modelo e tira dos EffectLists do item e dos ataques
        /// (exceto os de bloqueio) todo efeito que tenha partícula, luz ou renderer.
        /// </summary>
        public static void ApplyBow(WeaponDefinition def, GameObject itemPrefab, object shared)
        {
            // Runs before any EffectList is touched; the count only feeds the log.
            int stripped = StripVisuals(itemPrefab);
            int strippedEffects = 0;

            // The shared object itself goes first, so item-level EffectLists are filtered by the
            // same rule as those of the two attacks.
            var attacks = new List<object> { shared };
            foreach (string n in new[] { "m_attack", "m_secondaryAttack" })
            {
                // A missing field gives a null FieldInfo and the attack is skipped; a present
                // field holding null is skipped as well.
                object a = shared.GetType().GetField(n, Flags)?.GetValue(shared);
                if (a != null) attacks.Add(a);
            }

            foreach (object atk in attacks)
            foreach (FieldInfo fi in atk.GetType().GetFields(Flags).Where(f => f.FieldType == typeof(EffectList)))
            {
                string name = fi.Name.ToLowerInvariant();
                // Block effects keep their vanilla visuals here, unlike every other list.
                if (name.Contains("block")) continue;

                var list = fi.GetValue(atk) as EffectList;
                if (list == null || list.m_effectPrefabs == null) continue;
                int before = list.m_effectPrefabs.Length;
                // An entry survives when it has no prefab, or a prefab with no particle system,
                // light or renderer anywhere below it. The rest are dropped, not replaced.
                // Example: four entries where two carry particles leave two and add 2 to
                // strippedEffects.
                list.m_effectPrefabs = list.m_effectPrefabs
                    .Where(d => d?.m_prefab == null || !HasVisual(d.m_prefab))
                    .ToArray();
                strippedEffects += before - list.m_effectPrefabs.Length;
            }

            Plugin.Log.LogInfo($"{def.PrefabName}: visual vanilla do arco removido ({stripped} peças, {strippedEffects} efeito(s) de ataque).");
        }

        // --------------------------------------------------- Efeitos da mão esquerda

        /// <summary>
        /// Escudo: os EffectLists de bloqueio/aparo recebem clones com o nosso efeito de bloqueio. Se nenhum tinha
        /// visual para trocar, o nosso efeito é acrescentado em `m_blockEffect`.
        /// </summary>
        public static void ApplyShield(WeaponDefinition def, object shared)
        {
            // Nothing changes when the materials are not available, so the shield keeps its
            // vanilla effects.
            if (!ElementFx.EnsureMaterials()) return;
            // Cleared because the log at the end joins everything gathered during this call.
            Swapped.Clear();
            bool swappedAny = false;

            foreach (FieldInfo fi in shared.GetType().GetFields(Flags).Where(f => f.FieldType == typeof(EffectList)))
            {
                string name = fi.Name.ToLowerInvariant();
                // Only lists whose field name contains block or parry, in any letter case, are
                // touched.
                if (!name.Contains("block") && !name.Contains("parry")) continue;
                if (!(fi.GetValue(shared) is EffectList list) || list.m_effectPrefabs == null) continue;
                for (int i = 0; i < list.m_effectPrefabs.Length; i++)
                {
                    EffectList.EffectData d = list.m_effectPrefabs[i];
                    if (d?.m_prefab == null || !HasVisual(d.m_prefab)) continue;
                    Swapped.Add($"{fi.Name}:{d.m_prefab.name}→Block");
                    // The EffectData entry is changed in place, so the array itself is not
                    // rebuilt. Each swapped prefab gets a Block clone cached per weapon and
                    // vanilla prefab name.
                    d.m_prefab = EffectClone(d.m_prefab, def, Role.Block);
                    swappedAny = true;
                }
            }

            // With no visual to replace, a freshly built Block prefab is appended to
            // m_blockEffect. If that field does not exist, AddOwn does nothing and the log shows
            // an empty list.
            if (!swappedAny)
                AddOwn(shared, "m_blockEffect", def, Role.Block, "item");
            Plugin.Log.LogInfo($"{def.PrefabName}: efeito de bloqueio próprio ({string.Join(", ", Swapped)}).");
        }

        // ---------------------------------------------------------------- Cajado

        /// <summary>
        /// Cajado: desliga o visual vanilla do modelo, troca os efeitos do item e dos ataques pelos nossos e dá a cada
        /// ataque um projétil clonado com o visual do elemento. Sem efeito de cast trocado, o nosso é acrescentado.
        /// </summary>
        public static void Apply(WeaponDefinition def, GameObject itemPrefab, object shared)
        {
            if (!ElementFx.EnsureMaterials()) return; // sem materiais = sem efeito
            Swapped.Clear();

            // Runs first, so the later swaps and clones start from an item whose own meshes,
            // particles and lights are off.
            int stripped = StripVisuals(itemPrefab);

            // Item-level lists use Cast as the fallback role. A list named with hit, destroy or
            // explo still becomes Impact, and one named with block becomes Minor.
            SwapEffectLists(shared, def, Role.Cast, "item");
            int swapped = 0;
            foreach (string n in new[] { "m_attack", "m_secondaryAttack" })
            {
                object attack = shared.GetType().GetField(n, Flags)?.GetValue(shared);
                if (attack == null) continue;
                // Marks where this attack's log entries begin, so the check below looks only at
                // swaps made for this attack.
                int before = Swapped.Count;
                SwapEffectLists(attack, def, Role.Cast, n);
                FieldInfo fi = attack.GetType().GetField("m_attackProjectile", Flags);
                // The second test uses Unity's overloaded inequality, which also treats a
                // destroyed object as null.
                if (fi?.GetValue(attack) is GameObject proj && proj != null)
                {
                    // Clone com o visual do elemento.
                    GameObject clone = ProjectileClone(proj, def);
                    // A null clone leaves the vanilla projectile in place and is not counted.
                    if (clone != null)
                    {
                        fi.SetValue(attack, clone);
                        swapped++;
                    }
                    // If none of this attack's own lists produced a Cast swap, our cast effect is
                    // appended instead. This runs only for attacks that have a projectile. The
                    // →Cast suffix comes from the Role name in the log format.
                    if (!Swapped.Skip(before).Any(s => s.EndsWith("→Cast"))) AddOwnCast(attack, def, n);
                }
            }
            Plugin.Log.LogInfo($"{def.PrefabName}: visual vanilla removido ({stripped} peças no cajado), " +
                $"{swapped} projétil(eis) próprio(s), efeitos: {string.Join(", ", Swapped)}");
        }

        /// <summary>
        /// Switches off every particle system, renderer and light under root, inactive ones
        /// included, instead of removing them, and returns how many it switched off. Particle
        /// systems are stopped, cleared and lose playOnAwake and emission. Renderers are counted
        /// only if they were enabled. Lights are zeroed and disabled.
        /// </summary>
        private static int StripVisuals(GameObject root)
        {
            // Os nossos pedaços (prefixo WA_) ficam intocados.
            bool IsOurs(Transform t)
            {
                // The walk stops at root and never tests root's own name. Clone roots here are
                // named with keys starting with WA_, so testing root would mark every child as
                // ours and strip nothing.
                for (; t != null && t != root.transform; t = t.parent)
                    if (t.name.StartsWith("WA_")) return true;
                return false;
            }

            int count = 0;
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (IsOurs(ps.transform)) continue;
                // Stopping with clear removes particles already alive; turning off playOnAwake and
                // emission keeps later instances of the prefab from starting them again.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = ps.main;
                main.playOnAwake = false;
                ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = false;
                count++;
            }
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (IsOurs(r.transform)) continue;
                if (r.enabled) count++;
                r.enabled = false;
            }
            foreach (Light l in root.GetComponentsInChildren<Light>(true))
            {
                if (IsOurs(l.transform)) continue;
                // Range and intensity are zeroed as well as the component disabled, so re-enabling
                // the component alone brings no light back.
                l.intensity = 0;
                l.range = 0;
                l.enabled = false;
                count++;
            }

            return count;
        }

        /// <summary>
        /// True when p or any descendant, active or not, has a particle system, light or renderer.
        /// This decides which EffectList entries are replaced or removed; sound-only or logic-only
        /// prefabs fail it and are left alone.
        /// </summary>
        private static bool HasVisual(GameObject p)
        {
            return p.GetComponentsInChildren<ParticleSystem>(true).Length != 0
                || p.GetComponentsInChildren<Light>(true).Length != 0
                || p.GetComponentsInChildren<Renderer>(true).Length != 0;
        }

        // Anula a escala herdada do pai: o efeito sai sempre no próprio tamanho.
        private static void Neutralize(GameObject fx)
        {
            // Reciprocal of the absolute scale, with near-zero axes left at 1 to avoid dividing by
            // zero. Example: a parent lossy scale of (2, -4, 0) gives a local scale of (0.5, 0.25,
            // 1).
            float inv(float v) => Mathf.Abs(v) > 1e-4f ? 1f / Mathf.Abs(v) : 1f;
            // Must run after SetParent, since it reads the new parent's current world scale; a
            // later change of the parent's scale is not cancelled.
            Vector3 p = fx.transform.parent != null ? fx.transform.parent.lossyScale : Vector3.one;
            fx.transform.localScale = new Vector3(inv(p.x), inv(p.y), inv(p.z));
        }

        /// <summary>
        /// Replaces every EffectList entry that has a visual on target with a clone for the chosen
        /// role, and logs each swap under where. The role is picked per field name. A fallback of
        /// Minor forces Minor for every list, which is how nested lists inside clones get the small
        /// effect.
        /// </summary>
        private static void SwapEffectLists(object target, WeaponDefinition def, Role fallback, string where)
        {
            foreach (FieldInfo fi in target.GetType().GetFields(Flags).Where(f => f.FieldType == typeof(EffectList)))
            {
                string name = fi.Name.ToLowerInvariant();
                if (!(fi.GetValue(target) is EffectList list) || list.m_effectPrefabs == null) continue;
                // Example with fallback Cast: m_hitEffect becomes Impact, m_blockEffect becomes
                // Minor and m_triggerEffect stays Cast. Block is tested before hit, so a name
                // containing both becomes Minor.
                Role role = fallback == Role.Minor || name.Contains("block") ? Role.Minor
                    : name.Contains("hit") || name.Contains("destroy") || name.Contains("explo") ? Role.Impact : fallback;
                for (int i = 0; i < list.m_effectPrefabs.Length; i++)
                {
                    EffectList.EffectData d = list.m_effectPrefabs[i];
                    if (d?.m_prefab == null || !HasVisual(d.m_prefab)) continue;
                    Swapped.Add($"{where}.{fi.Name}:{d.m_prefab.name}→{role}");
                    // EffectClone may call back into this method for the clone's own scripts. The
                    // cache stops repeated cloning once the same key comes round again.
                    d.m_prefab = EffectClone(d.m_prefab, def, role);
                    list.m_effectPrefabs[i] = d;
                }
            }
        }

        /// <summary>
        /// Clone do prefab vanilla com o visual desligado e a nossa peça como filho. Os EffectLists dos scripts do
        /// clone também são trocados.
        /// </summary>
        private static GameObject EffectClone(GameObject vanilla, WeaponDefinition def, Role role)
        {
            // The key joins weapon, role and vanilla prefab name, so one vanilla effect used in
            // two roles gets two clones. The same key is the registered prefab name.
            string key = $"WA_fx_{def.PrefabName}_{role}_{vanilla.name}";
            if (Clones.TryGetValue(key, out GameObject existing) && existing != null) return existing;
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(key, vanilla);
            // Stored before stripping and before the nested swap below. A chain of prefabs that
            // leads back to this one then finds the clone in the cache instead of cloning without
            // end.
            Clones[key] = clone;
            // Stripping happens before AddOurs adds the WA_Burst child, so the new visuals are
            // never caught by it.
            StripVisuals(clone);
            foreach (MonoBehaviour mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null) SwapEffectLists(mb, def, Role.Minor, key);
            AddOurs(clone, def, role);
            // Only clones without a ZNetView get WAAutoDestroy, with a Life of 5.
            if (clone.GetComponent<ZNetView>() == null) clone.AddComponent<WAAutoDestroy>().Life = 5f;
            // Registered with Jotunn's PrefabManager so it can be found by name like other
            // prefabs.
            PrefabManager.Instance.AddPrefab(clone);
            return clone;
        }

        private static void AddOurs(GameObject host, WeaponDefinition def, Role role)
        {
            // Every look lives under a child named WA_Burst; the WA_ prefix is what StripVisuals
            // uses to leave it alone on later passes.
            var fx = new GameObject("WA_Burst");
            fx.transform.SetParent(host.transform, false);
            // The host may already be scaled, so the child cancels that scale before the particle
            // systems, which scale by hierarchy, are added.
            Neutralize(fx);
            switch (role)
            {
                case Role.Impact: Impact(fx, def.Element); break;
                case Role.Minor:  Minor(fx, def.Element); break;
                case Role.Block:  Block(fx, def.Element, def.Tint); break;
                // Role.Cast lands here as the default branch.
                default:          Cast(fx, def.Element); break;
            }
        }

        /// <summary>
        /// Acrescenta o nosso efeito de cast em `m_triggerEffect`, ou em `m_startEffect` quando o ataque não tem o primeiro.
        /// </summary>
        private static void AddOwnCast(object attack, WeaponDefinition def, string where)
        {
            // m_startEffect is used only when the attack type has no m_triggerEffect field at all.
            // A trigger field that exists but holds null still gets the effect, since AddOwn
            // creates the list.
            AddOwn(attack, attack.GetType().GetField("m_triggerEffect", Flags) != null ? "m_triggerEffect" : "m_startEffect",
                def, Role.Cast, where);
        }

        /// <summary>
        /// Acrescenta ao EffectList do campo um prefab nosso, guardado sob uma raiz desligada.
        /// </summary>
        private static void AddOwn(object target, string fieldName, WeaponDefinition def, Role role, string where)
        {
            // Missing field: nothing is added and nothing is logged.
            FieldInfo field = target.GetType().GetField(fieldName, Flags);
            if (field == null) return;
            // One holder is made on first use and kept across scene loads. Because it is inactive,
            // the prefabs under it never run their particle systems, while their own active flag
            // stays on so instances spawned from them start active.
            if (_ownRoot == null)
            {
                _ownRoot = new GameObject("WA_FxPrefabs");
                _ownRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_ownRoot);
            }
            // A new prefab is built on every call, even for the same weapon and role. These are
            // neither put in the Clones cache nor registered with PrefabManager.
            var prefab = new GameObject($"WA_fx_{def.PrefabName}_Own{role}");
            prefab.transform.SetParent(_ownRoot.transform, false);
            AddOurs(prefab, def, role);
            prefab.AddComponent<WAAutoDestroy>().Life = 4f;
            // A null list is replaced by a new one and written back, and a null array counts as
            // empty, so the appended entry is then the only one.
            var list = field.GetValue(target) as EffectList ?? new EffectList();
            var pieces = list.m_effectPrefabs ?? new EffectList.EffectData[0];
            var entries = pieces.ToList();
            // Appended after the existing entries, which keep their vanilla prefabs.
            entries.Add(new EffectList.EffectData { m_prefab = prefab, m_enabled = true });
            list.m_effectPrefabs = entries.ToArray();
            field.SetValue(target, list);
            Swapped.Add($"{where}.{field.Name}:+próprio→{role}");
        }
        /// <summary>
        /// Lazily created by AddOwn; Unity's null check means a destroyed holder would be made
        /// again.
        /// </summary>
        private static GameObject _ownRoot;

        // ------------------------------------------------------------- Projétil

        /// <summary>
        /// Clone do projétil vanilla: visual desligado, efeitos de impacto e prefabs de spawn trocados pelos nossos e o
        /// visual de voo do elemento preso ao visual do projétil.
        /// </summary>
        private static GameObject ProjectileClone(GameObject vanilla, WeaponDefinition def)
        {
            // The key uses only the weapon name, so every attack of one weapon shares the clone
            // built from whichever projectile reached here first.
            string key = "WA_" + def.PrefabName + "_projectile";
            if (Clones.TryGetValue(key, out GameObject existing) && existing != null) return existing;
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(key, vanilla);
            Clones[key] = clone;
            StripVisuals(clone);
            // Each script on the clone gets its EffectLists swapped with Impact as fallback, so
            // lists that name neither block nor a hit word still get the impact look.
            foreach (MonoBehaviour mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                SwapEffectLists(mb, def, Role.Impact, "projétil");
                foreach (FieldInfo fi in mb.GetType().GetFields(Flags)
                    .Where(f => f.FieldType == typeof(GameObject) && f.Name.ToLowerInvariant().Contains("spawn")))
                {
                    if (!(fi.GetValue(mb) is GameObject spawn) || spawn == null) continue;
                    // References to the clone's own children are parts of the projectile, not
                    // spawned prefabs, and stay as they are; so do spawned prefabs without any
                    // visual.
                    if (spawn.transform.IsChildOf(clone.transform) || !HasVisual(spawn)) continue;
                    Swapped.Add($"projétil.{fi.Name}:{spawn.name}→Impact");
                    fi.SetValue(mb, EffectClone(spawn, def, Role.Impact));
                }
            }

            var projectile = clone.GetComponent<Projectile>();
            // The flight visual follows Projectile.m_visual when there is one, otherwise the clone
            // root.
            Transform anchor = projectile != null && projectile.m_visual != null ? projectile.m_visual.transform : clone.transform;
            var fx = new GameObject("WA_ProjectileFx");
            fx.transform.SetParent(anchor, false);
            Neutralize(fx);
            // Added on the flight visual's root, so whatever it does to that transform carries the
            // lance, rings and arms built below with it.
            fx.AddComponent<WAAlignToVelocity>();
            // Built after StripVisuals, so this visual is not switched off.
            InFlight(fx, def.Element);
            PrefabManager.Instance.AddPrefab(clone);
            return clone;
        }

        /// <summary>
        /// Builds the looping in-flight look. Frost gets a lance mesh with a trail and orbiting
        /// snowflakes; every other element gets the fire orb with spiralling sparks.
        /// </summary>
        private static void InFlight(GameObject fx, Element e)
        {
            if (e == Element.Frost)
            {
                // The lance mesh is scaled by 1.6 on all axes.
                Lance(fx).transform.localScale = Vector3.one * 1.6f;
                Trail(fx, Ice, 0.3f, 0.12f);
                Sys(fx, "nucleo", FxTex.Add("fx_glow"), (0.12f, 0.16f), (0.65f, 0.7f), true, 20f, c1: Fade(Ice, 0.65f), prewarm: true);
                Sys(fx, "aura", FxTex.Add("fx_glow"), (0.2f, 0.25f), (0.9f, 1f), true, 25f, c1: Fade(Ice, 0.3f), prewarm: true);
                // Snowflakes are born on a 0.28 shell and orbit around local Z.
                // velocityOverLifetime is taken from the returned system and tuned here because
                // Sys has no orbit parameter.
                var ring = Sys(fx, "anel", FxTex.Add("fx_snowflake"), (0.4f, 0.55f), (0.06f, 0.1f), true, 45f,
                    c1: Color.white, c2: Ice, radius: 0.28f, shell: true, spin: true, prewarm: true).velocityOverLifetime;
                ring.enabled = true;
                ring.space = ParticleSystemSimulationSpace.Local;
                ring.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
                ring.orbitalY = new ParticleSystem.MinMaxCurve(0f, 0f);
                ring.orbitalZ = new ParticleSystem.MinMaxCurve(7f, 9f);
                Sys(fx, "brilhos", FxTex.Add("fx_flash"), (0.25f, 0.4f), (0.08f, 0.13f), false, 25f,
                    c1: Color.white, c2: Ice, radius: 0.15f, spin: true);
                Light(fx, Ice, 3.5f, 1.3f, false, 0f);
                return;
            }

            // Halo, orb and cracks share a parent carrying WAPulse, so they are driven together.
            var pulse = new GameObject("pulso");
            pulse.transform.SetParent(fx.transform, false);
            pulse.AddComponent<WAPulse>();
            Sys(pulse, "halo", FxTex.Add("fx_glow"), (0.15f, 0.2f), (1f, 1.1f), true, 20f, c1: Fade(EmberGlow, 0.7f));
            // Orb and cracks emit one particle every 0.25 s, each living 1 s, so about four
            // overlap. Local space keeps them on the projectile, and sheet 1 plays the 4×4 texture
            // sheet once per life.
            Sys(pulse, "orbe", FxTex.Alpha("fx_ember_orb"), (1f, 1f), (0.44f, 0.44f), true, 4f, 0, 0f, 1f,
                spin: true, soft: true, prewarm: true);
            Sys(pulse, "veios", FxTex.Add("fx_ember_cracks"), (1f, 1f), (0.46f, 0.46f), true, 4f, 0, 0f, 1f,
                c1: Fade(Color.white, 0.6f), spin: true, soft: true, prewarm: true);

            // Glow specks on a 0.32 shell orbit mainly around local Z and wobble slightly on X and
            // Y.
            var orbit = Sys(fx, "orbita", FxTex.Add("fx_glow"), (0.5f, 0.7f), (0.05f, 0.09f), true, 55f,
                c1: EmberHot, c2: EmberGlow, radius: 0.32f, shell: true).velocityOverLifetime;
            orbit.enabled = true;
            orbit.space = ParticleSystemSimulationSpace.Local;
            orbit.orbitalX = new ParticleSystem.MinMaxCurve(-2f, 2f);
            orbit.orbitalY = new ParticleSystem.MinMaxCurve(-2f, 2f);
            orbit.orbitalZ = new ParticleSystem.MinMaxCurve(6f, 8f);

            // Dois braços opostos girando em volta do eixo de voo.
            foreach (float angle in new[] { 0f, 180f })
            {
                // Each arm is an empty spinning at 1440 per second, four times 360, with its
                // emitter set 0.22 off the axis. The sparks simulate in world space, so they stay
                // where they were emitted as the projectile moves on, which leaves a helix behind.
                // The two start angles put the arms opposite each other.
                var spiral = new GameObject("espiral");
                spiral.transform.SetParent(fx.transform, false);
                spiral.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
                spiral.AddComponent<WASpin>().DegreesPerSecond = 1440f;
                var arm = new GameObject("braco");
                arm.transform.SetParent(spiral.transform, false);
                arm.transform.localPosition = new Vector3(0f, 0.22f, 0f);
                Sys(arm, "fagulhas", FxTex.Add("fx_glow"), (0.7f, 0.9f), (0.13f, 0.17f), false, 320f,
                    c1: EmberHot, c2: EmberGlow, radius: 0.01f, shrink: 0.3f);
            }

            // World-space trail of fading glow that shrinks to 20% of its size over its life.
            Sys(fx, "rastro", FxTex.Add("fx_glow"), (0.25f, 0.3f), (0.28f, 0.34f), false, 45f,
                c1: Fade(EmberGlow, 0.28f), c2: Fade(EmberRed, 0.22f), shrink: 0.2f);
            Sys(fx, "brasas", FxTex.Add("fx_glow"), (0.6f, 1f), (0.03f, 0.05f), false, 12f, speed: (0.2f, 0.6f),
                c1: EmberHot, c2: EmberRed, gravity: -0.1f, noise: 0.5f);
            // Flickering light with no fade.
            Light(fx, EmberGlow, 4f, 1.6f, true, 0f);
        }

        // ------------------------------------------------------------- Cast

        private static void Cast(GameObject fx, Element e)
        {
            if (e == Element.Frost)
            {
                // Frost cast: one flash, eight sparkles thrown in a 30 degree cone, and a light
                // that fades in 0.2 s.
                Sys(fx, "clarao", FxTex.Add("fx_flash"), (0.12f, 0.15f), (0.45f, 0.5f), true, 0f, 1, c1: Ice, spin: true);
                Sys(fx, "brilhos", FxTex.Add("fx_flash"), (0.25f, 0.4f), (0.05f, 0.08f), false, 0f, 8, speed: (1.5f, 3f),
                    c1: Color.white, c2: Ice, cone: 30f, spin: true);
                Light(fx, Ice, 2.5f, 1.2f, false, 0.2f);
                return;
            }

            // The rune circle grows from 0.5 to 1.25 of its start size on an ease-in-out curve;
            // soft gives it a fade in and out.
            Sys(fx, "runas", FxTex.Add("fx_rune_circle"), (0.45f, 0.5f), (0.75f, 0.75f), true, 0f, 1, c1: EmberGlow,
                soft: true, grow: 1.25f, growFrom: 0.5f);
            Sys(fx, "clarao", FxTex.Add("fx_flash"), (0.15f, 0.18f), (0.6f, 0.7f), true, 0f, 1, c1: EmberHot, spin: true);
            // Stretch billboards draw each spark along its velocity.
            Sys(fx, "fagulhas", FxTex.Add("fx_glow"), (0.4f, 0.7f), (0.03f, 0.06f), false, 0f, 18, speed: (2f, 4f),
                c1: EmberHot, c2: EmberRed, cone: 30f, stretch: true);
            Light(fx, EmberGlow, 3f, 1.5f, false, 0.3f);
        }

        // ------------------------------------------------------------- Impacto

        private static void Impact(GameObject fx, Element e)
        {
            // WAUpright goes on the WA_Burst child before any visual is added.
            fx.AddComponent<WAUpright>();
            if (e == Element.Frost)
            {
                Spikes(fx);
                // Shards are delayed 0.75 s, so they burst after the spikes have risen.
                Shards(fx, 0.75f);
                // Sheet 1 plays the 4×4 frost burst sheet once and uses the opaque-until-85% fade.
                Sys(fx, "explosao", FxTex.Add("fx_frost_burst"), (0.6f, 0.65f), (1.6f, 1.6f), false, 0f, 1, 0f, 1f, spin: true);
                Sys(fx, "clarao", FxTex.Add("fx_flash"), (0.12f, 0.15f), (2f, 2.2f), false, 0f, 1, c1: Ice, spin: true);
                // flat renders a horizontal billboard, so the ring lies on the ground and grows
                // from 10% to full size.
                Sys(fx, "onda", FxTex.Add("fx_ring"), (0.45f, 0.5f), (3.2f, 3.2f), false, 0f, 1, c1: Fade(Ice, 0.85f),
                    flat: true, grow: 1f, growFrom: 0.1f);
                Sys(fx, "brilhos", FxTex.Add("fx_flash"), (0.5f, 0.9f), (0.06f, 0.11f), false, 0f, 18, speed: (1f, 3f),
                    c1: Color.white, c2: Ice, radius: 0.3f, upward: true, spin: true);
                Sys(fx, "flocos", FxTex.Add("fx_snowflake"), (1f, 1.6f), (0.06f, 0.11f), false, 0f, 20, speed: (0.4f, 1.4f),
                    c1: Color.white, c2: Ice, gravity: 0.06f, noise: 0.5f, radius: 0.4f, upward: true, spin: true);
                Sys(fx, "chao", FxTex.Add("fx_glow"), (1f, 1.1f), (2f, 2f), false, 0f, 1, c1: Fade(Ice, 0.5f),
                    flat: true, soft: true);
                Light(fx, Ice, 5f, 2.2f, false, 0.9f);
                return;
            }

            // The rune circle lives 1.6 s, lies flat, and turns at a constant 0.6 set on the
            // returned system; Sys's spin would give each particle a random rate instead.
            var runes = Sys(fx, "runas", FxTex.Add("fx_rune_circle"), (1.6f, 1.6f), (3.2f, 3.2f), false, 0f, 1,
                c1: new Color(1f, 0.5f, 0.15f, 0.95f), flat: true, soft: true, grow: 1f, growFrom: 0.7f).rotationOverLifetime;
            runes.enabled = true;
            runes.z = new ParticleSystem.MinMaxCurve(0.6f);
            Sys(fx, "chao", FxTex.Add("fx_glow"), (1.2f, 1.2f), (2.6f, 2.6f), false, 0f, 1,
                c1: new Color(1f, 0.35f, 0.08f, 0.6f), flat: true, soft: true);
            Sys(fx, "explosao", FxTex.Add("fx_fire_explosion"), (0.75f, 0.85f), (1.9f, 2.4f), false, 0f, 2, 0f, 1f,
                radius: 0.25f, spin: true);
            Sys(fx, "clarao", FxTex.Add("fx_flash"), (0.16f, 0.2f), (2.6f, 3f), false, 0f, 1, c1: EmberHot, spin: true);
            Sys(fx, "onda", FxTex.Add("fx_ring"), (0.5f, 0.55f), (4.5f, 4.5f), false, 0f, 1,
                c1: new Color(1f, 0.6f, 0.25f, 0.9f), flat: true, grow: 1f, growFrom: 0.1f);
            // Ninety stretched sparks are thrown up from a hemisphere and fall back under gravity
            // 0.8, within the 200-particle cap Sys sets per system.
            Sys(fx, "chuva", FxTex.Add("fx_glow"), (0.8f, 1.6f), (0.05f, 0.1f), false, 0f, 90, speed: (3f, 8f),
                c1: EmberHot, c2: EmberRed, gravity: 0.8f, radius: 0.25f, upward: true, stretch: true);
            Sys(fx, "subindo", FxTex.Add("fx_glow"), (1.5f, 2.2f), (0.04f, 0.08f), false, 0f, 30, speed: (0.3f, 1f),
                c1: EmberHot, c2: EmberRed, gravity: -0.1f, noise: 0.5f, radius: 0.9f, upward: true);
            // fade 1.2 is above zero, so Light adds WALightFade and the flicker flag has no
            // effect.
            Light(fx, EmberGlow, 7f, 3f, true, 1.2f);
        }

        // ------------------------------------------------------------- Bloqueio

        /// <summary>
        /// Efeito de bloqueio: clarão, brilho, duas ondas e faíscas na cor do elemento; gelo ganha lascas e flocos, os
        /// demais, fumaça e luzes subindo.
        /// </summary>
        private static void Block(GameObject fx, Element e, Color tint)
        {
            bool frost = e == Element.Frost;
            // Frost uses Ice; any other element uses the weapon tint moved 15% toward white.
            // Example: tint (1, 0, 0) gives (1, 0.15, 0.15).
            Color c = e == Element.Frost ? Ice : Color.Lerp(tint, Color.white, 0.15f);

            Sys(fx, "clarao", FxTex.Add("fx_flash"), (0.16f, 0.18f), (2f, 2.3f), false, 0f, 1, 0f, 0f, default, c, spin: true);
            Sys(fx, "brilho", FxTex.Add("fx_glow"), (0.30f, 0.35f), (1.6f, 1.8f), false, 0f, 1, 0f, 0f, default, Fade(c, 0.7f));
            // Arguments are positional up to growFrom: a single-particle billboard ring that grows
            // from 15% to full size, with no spin or flat flag. onda2 below is the same with a
            // 0.08 s delay and growth from 20%.
            Sys(fx, "onda", FxTex.Add("fx_ring"), (0.35f, 0.40f), (2.6f, 2.6f), false, 0f, 1, 0f, 0f, default, Fade(c, 0.9f), default, 0f, 0f, 0.05f, 0f, false, false, false, false, false, false, 1f, 0.15f, 0f);
            Sys(fx, "onda2", FxTex.Add("fx_ring"), (0.40f, 0.45f), (3.4f, 3.4f), false, 0f, 1, 0.08f, 0f, default, Fade(c, 0.6f), default, 0f, 0f, 0.05f, 0f, false, false, false, false, false, false, 1f, 0.2f, 0f);
            // Thirty white-to-c sparks at speed 3–7 with gravity 0.4, stretched along their
            // velocity.
            Sys(fx, "faiscas", FxTex.Add("fx_glow"), (0.25f, 0.5f), (0.03f, 0.06f), false, 0f, 30, 0f, 0f, (3f, 7f), Color.white, c, 0.4f,
                radius: 0.15f, stretch: true);

            if (frost)
            {
                // Two bursts of 14 shards, the second 0.05 s later.
                Shards(fx, 0f);
                Shards(fx, 0.05f);
                Sys(fx, "explosao", FxTex.Add("fx_frost_burst"), (0.45f, 0.5f), (1.2f, 1.3f), false, 0f, 1, 0f, 1f, spin: true);
                // Positional: speed 1–3.5, white to Ice, gravity 0.12, noise 0.4, radius 0.25.
                Sys(fx, "flocos", FxTex.Add("fx_snowflake"), (0.8f, 1.3f), (0.05f, 0.1f), false, 0f, 30, 0f, 0f, (1f, 3.5f), Color.white, Ice, 0.12f, 0.4f, 0.25f,
                    spin: true);
                // Sheet 1 animates the frost puff texture sheet once per life.
                Sys(fx, "nevoa", FxTex.Add("fx_frost_puff"), (0.55f, 0.7f), (0.55f, 0.75f), false, 0f, 5, 0f, 1f, (0.4f, 1f),
                    radius: 0.2f, spin: true);
            }
            else
            {
                // Sheet 1 with gravity −0.12 makes the puffs rise, and grow 1.7 eases them from
                // 60% to 170% of their start size.
                Sys(fx, "almas", FxTex.Add("fx_smoke_puff"), (0.70f, 1.10f), (0.35f, 0.6f), false, 0f, 14, 0f, 1f, (0.6f, 1.8f), Fade(c, 0.85f),
                    gravity: -0.12f, radius: 0.25f, spin: true, grow: 1.7f);
                // Positional: white to c, no gravity, noise 0.6, sphere radius 0.25.
                Sys(fx, "luzes", FxTex.Add("fx_glow"), (0.6f, 1.1f), (0.04f, 0.08f), false, 0f, 40, 0f, 0f, (1f, 3.5f), Color.white, c, 0f, 0.6f, 0.25f);
                Sys(fx, "sobem", FxTex.Add("fx_glow"), (1f, 1.6f), (0.05f, 0.09f), false, 0f, 14, 0f, 0f, (0.3f, 0.8f), c,
                    gravity: -0.15f, noise: 0.5f, radius: 0.4f, upward: true);
            }
            // Fades over 0.5 s.
            Light(fx, c, 4.5f, 2.6f, false, 0.5f);
        }

        // ------------------------------------------------------------- Minor

        /// <summary>
        /// Efeito pequeno dos clones secundários: um punhado de fagulhas; gelo gira, fogo estica.
        /// </summary>
        private static void Minor(GameObject fx, Element e)
        {
            bool frost = e == Element.Frost;
            // rate 0 with a burst gives a single non-looping shot: 6 spinning sparkles for frost,
            // 10 stretched sparks otherwise.
            Sys(fx, "fagulhas", FxTex.Add(frost ? "fx_flash" : "fx_glow"), (0.3f, 0.6f), (0.03f, 0.06f), false, 0, burst: frost ? 6 : 10,
                speed: (1f, 3f),
                c1: frost ? Color.white : EmberHot, c2: frost ? Ice : EmberRed,
                spin: frost, stretch: !frost);
        }

        private static Color Fade(Color c, float a)
        {
            // Color is a struct, so only the local copy gets the new alpha.
            c.a = a;
            return c;
        }

        // ------------------------------------------------- Fonte: primitivas

        /// <summary> Sistema de partículas genérico, configurado todo por parâmetros. </summary>
        internal static ParticleSystem Sys(GameObject parent, string name, Material mat,
            (float, float) life, (float, float) size, bool local = false,
            float rate = 0, int burst = 0, float delay = 0, float sheet = 0,
            (float, float) speed = default, Color? c1 = null, Color? c2 = null, float gravity = 0f, float noise = 0f,
            float radius = 0.05f, float cone = 0f, bool upward = false, bool shell = false, bool spin = false,
            bool stretch = false, bool flat = false, bool soft = false,
            float grow = 0f, float growFrom = 0.6f, float shrink = 0,
            bool prewarm = false, float edge = 0f)
        {
            // Makes a new child with a fresh particle system and returns the system, so callers
            // can adjust modules Sys does not expose.
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped at once because Unity rejects duration changes on a playing system, and the
            // settings below replace the defaults before anything plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            // burst 0 means a looping emitter driven by rate; any burst makes a one-shot 0.5 s
            // system. prewarm applies only to looping ones.
            main.loop = burst == 0;
            main.prewarm = prewarm && burst == 0;
            main.playOnAwake = true;
            main.duration = burst == 0 ? 1f : 0.5f;
            main.startDelay = delay;
            main.simulationSpace = local ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            // Hierarchy scaling lets Neutralize and the parent scale shape the particle size.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.Item1, life.Item2);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed.Item1, speed.Item2);
            main.startSize = new ParticleSystem.MinMaxCurve(size.Item1, size.Item2);
            // spin picks a random start angle over a full turn, in radians.
            main.startRotation = spin ? new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f) : new ParticleSystem.MinMaxCurve(0f);
            // With c2, each particle gets a random color between c1 and c2; c1 defaults to white.
            main.startColor = c2 == null ? new ParticleSystem.MinMaxGradient(c1 ?? Color.white) : new ParticleSystem.MinMaxGradient(c1 ?? Color.white, c2.Value);
            main.gravityModifier = gravity;
            main.maxParticles = 200;
            // Simulates even offscreen, so a burst is not lost when its origin is out of view.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            ps.useAutoRandomSeed = true;

            var emission = ps.emission;
            emission.rateOverTime = rate;
            if (burst > 0)
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)burst) });

            var shape = ps.shape;
            shape.enabled = true;
            // Shape precedence is edge, then cone, then upward, then sphere. Cone ignores radius
            // and uses 0.05, and the hemisphere is turned −90 on X so it opens upward.
            if (edge > 0f) { shape.shapeType = ParticleSystemShapeType.SingleSidedEdge; shape.radius = edge; shape.randomDirectionAmount = 1f; }
            else if (cone > 0f)
            {
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = cone;
                shape.radius = 0.05f;
            }
            else if (upward) { shape.shapeType = ParticleSystemShapeType.Hemisphere; shape.radius = radius; shape.rotation = new Vector3(-90f, 0f, 0f); }
            else
            {
                shape.shapeType = ParticleSystemShapeType.Sphere;
                // Kept at 0.005 or more so a zero radius still gives a usable sphere.
                shape.radius = Mathf.Max(0.005f, radius);
                if (shell) shape.radiusThickness = 0f; // casca: só na superfície
            }

            var col = ps.colorOverLifetime; // fade in/out
            col.enabled = true;
            var grad = new Gradient();
            // Alpha over life: soft fades in by 20% and out from 75%, and sheet keeps full alpha
            // until 85%. Otherwise bursts start opaque while looping systems fade in over the
            // first 10%; both then dim to 0.7 by 60% and vanish at the end.
            var alphas = soft
                ? new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) }
                : sheet > 0f ? new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.85f), new GradientAlphaKey(0f, 1f) }
                : new[] { new GradientAlphaKey(burst > 0 ? 1f : 0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) };
            // Color keys are white, so only the alpha shape changes the start color.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, alphas);
            col.color = new ParticleSystem.MinMaxGradient(grad);

            // grow wins over shrink: grow eases from growFrom to grow, while shrink falls linearly
            // from 1 to shrink. Example: grow 1.25 with growFrom 0.5 takes a 0.75 particle from
            // 0.375 to about 0.94.
            if (grow > 0 || shrink > 0)
            {
                var sz = ps.sizeOverLifetime;
                sz.enabled = true;
                sz.size = new ParticleSystem.MinMaxCurve(1f,
                    grow > 0 ? AnimationCurve.EaseInOut(0f, growFrom, 1f, grow) : AnimationCurve.Linear(0f, 1f, 1f, shrink));
            }
            if (spin)
            {
                var r = ps.rotationOverLifetime;
                r.enabled = true;
                // Random spin rate between −1 and 1 per particle, on top of the random start
                // angle.
                r.z = new ParticleSystem.MinMaxCurve(-1f, 1f);
            }
            if (noise > 0)
            {
                var n = ps.noise;
                n.enabled = true;
                n.strength = noise;
                n.frequency = 1.5f;
                n.scrollSpeed = 0.5f;
            }
            if (sheet > 0)
            {
                var tsa = ps.textureSheetAnimation;
                tsa.enabled = true;
                tsa.numTilesX = 4;
                tsa.numTilesY = 4;
                tsa.animation = ParticleSystemAnimationType.WholeSheet;
                tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
                // The cycle count is rounded and at least one: sheet 1.4 gives one cycle, 2.6
                // gives three.
                tsa.cycleCount = Mathf.Max(1, Mathf.RoundToInt(sheet));
            }

            var psr = go.GetComponent<ParticleSystemRenderer>();
            // sharedMaterial assigns the material without making a per-renderer copy.
            psr.sharedMaterial = mat;
            psr.shadowCastingMode = ShadowCastingMode.Off;
            psr.receiveShadows = false;

            if (stretch)
            {
                // lengthScale and velocityScale set how long each stretched particle is, from its
                // size and speed.
                psr.renderMode = ParticleSystemRenderMode.Stretch;
                psr.velocityScale = 0.06f;
                psr.lengthScale = 2f;
            }
            else
                psr.renderMode = flat ? ParticleSystemRenderMode.HorizontalBillboard : ParticleSystemRenderMode.Billboard;

            return ps;
        }

        /// <summary> Luz pontual sem sombra; com `fade` apaga sozinha, senão pode tremular. </summary>
        internal static void Light(GameObject parent, Color tint, float range, float intensity, bool flicker, float fade, bool lightning = false)
        {
            // Each call adds a new child named luz holding a point light without shadows.
            var go = new GameObject("luz");
            go.transform.SetParent(parent.transform, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = tint;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            // A positive fade adds WALightFade and returns, so flicker and lightning are used only
            // when fade is zero.
            if (fade > 0) { var lf = go.AddComponent<WALightFade>(); lf.Duration = fade; return; }
            if (flicker) go.AddComponent<WAFlicker>().Lightning = lightning;
        }

        internal static void Trail(GameObject parent, Color c, float time, float width)
        {
            // The trail tapers from full width at the head to zero, goes from white to c over the
            // first 30% and fades out along its length; time sets how long points last.
            var go = new GameObject("rastro");
            go.transform.SetParent(parent.transform, false);
            var tr = go.AddComponent<TrailRenderer>();
            tr.time = time;
            tr.minVertexDistance = 0.05f;
            tr.widthMultiplier = width;
            tr.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(c, 0.3f), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            tr.colorGradient = grad;
            tr.textureMode = LineTextureMode.Stretch;
            tr.sharedMaterial = FxTex.Add("fx_streak");
            tr.shadowCastingMode = ShadowCastingMode.Off;
            tr.receiveShadows = false;
        }

        // ---- Malhas "low-poly": poliedros radiais facetados, com a luz cozida na cor de cada triângulo.

        private static Mesh _lance;
        /// <summary>
        /// Built on first use and reused. The profile runs along forward from −0.15 to a point at
        /// 0.65, with a widest radius of 0.05.
        /// </summary>
        private static Mesh LanceMesh() => _lance != null
            ? _lance : _lance = Faceted("WA_IceLance", Vector3.forward,
                new[] { (-0.15f, 0f), (0f, 0.05f), (0.3f, 0.045f), (0.65f, 0f) }, 6); // lança magra de 65cm

        private static Mesh _spike;
        /// <summary>
        /// Upward spike: radius 0.13 at −0.05, narrowing to a point at height 1.
        /// </summary>
        private static Mesh SpikeMesh() => _spike != null
            ? _spike : _spike = Faceted("WA_IceSpike", Vector3.up,
                new[] { (-0.05f, 0.13f), (0.25f, 0.1f), (1f, 0f) }, 6);

        /// <summary>
        /// Builds a faceted solid of revolution. profile lists (height along axis, radius) rings
        /// from one end to the other, and each pair of neighbouring rings is joined by sides quads
        /// split into two triangles. Vertices are never shared between triangles, so each face
        /// keeps its own flat color and normal.
        /// </summary>
        private static Mesh Faceted(string name, Vector3 axis, (float h, float r)[] profile, int sides)
        {
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            // u and v are two unit vectors perpendicular to axis. The helper vector switches to up
            // when axis is close to X, so the cross product doesn't vanish.
            Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
            Vector3 v = Vector3.Cross(axis, u);
            // The half-step offset puts ring points between the main directions; with 6 sides the
            // first lies at 30 degrees.
            Vector3 P(int k, int s) { float a = (s + 0.5f) * Mathf.PI * 2f / sides;
                return axis * profile[k].h + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * profile[k].r; }

            Vector3 light = new Vector3(0.3f, 0.8f, -0.5f).normalized; // "sol" no topo-frente: lado de cima azul claro
            Color lo = new Color(0.08f, 0.30f, 0.75f), hi = new Color(0.85f, 0.97f, 1f);
            for (int k = 0; k < profile.Length - 1; k++)
                for (int s = 0; s < sides; s++)
                {
                    // a and b are neighbours on ring k, c and d on ring k+1; the modulo wraps the
                    // last side back to the first.
                    Vector3 a = P(k, s), b = P(k, (s + 1) % sides), c = P(k + 1, s), d = P(k + 1, (s + 1) % sides);
                    foreach (Vector3[] tri in new[] { new[] { a, c, b }, new[] { b, c, d } }) // winding de fora
                    {
                        Vector3 n = Vector3.Cross(tri[1] - tri[0], tri[2] - tri[0]);
                        // Where a ring has radius 0, two corners coincide. Example: the lance's
                        // first ring gives a == b, so triangle a, c, b has zero area and is
                        // dropped.
                        if (n.sqrMagnitude < 1e-10f) continue; // triângulo degenerado
                        n.Normalize();
                        // Two-sided lighting by the absolute dot product, squared before blending.
                        // A face turned straight to the light gets hi; an edge-on face gets lit
                        // 0.3 and moves only 9% of the way from lo to hi.
                        float lit = 0.3f + 0.7f * Mathf.Abs(Vector3.Dot(n, light));
                        Color col = Color.Lerp(lo, hi, lit * lit);
                        col.a = 1f;
                        foreach (Vector3 vv in tri) { tris.Add(verts.Count); verts.Add(vv); cols.Add(col); }
                    }
                }

            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            // Every vertex gets the same UV, so each samples the same texel.
            mesh.SetUVs(0, verts.Select(_ => new Vector2(0.5f, 0.5f)).ToList());
            mesh.SetTriangles(tris, 0);
            // With unshared vertices, the recalculated normals come out per face.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Mesh object using the cached lance mesh and the glow material, without shadows.
        /// </summary>
        private static GameObject Lance(GameObject parent)
        {
            var o = new GameObject("lanca");
            o.transform.SetParent(parent.transform, false);
            o.AddComponent<MeshFilter>().sharedMesh = LanceMesh();
            var mr = o.AddComponent<MeshRenderer>();
            mr.sharedMaterial = FxTex.Add("fx_glow");
            mr.shadowCastingMode = ShadowCastingMode.Off;
            return o;
        }

        /// <summary>
        /// Switches a particle system to mesh particles with a random 3D start rotation: a full
        /// turn around Y and ±tilt radians around X and Z. A tilt of π allows any orientation.
        /// </summary>
        private static void MeshParticles(ParticleSystem ps, Mesh mesh, float tilt)
        {
            var main = ps.main;
            main.startRotation3D = true;
            main.startRotationX = new ParticleSystem.MinMaxCurve(-tilt, tilt);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(-tilt, tilt);
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Mesh;
            r.mesh = mesh;
            // World alignment keeps the mesh orientation from following the camera.
            r.alignment = ParticleSystemRenderSpace.World;
        }

        private static void Spikes(GameObject parent)
        {
            // Espinhos de gelo nascendo de um anel no chão.
            var ps = Sys(parent, "espinhos", FxTex.Add("fx_glow"), (0.9f, 0.95f), (0.7f, 1.3f),
                burst: 7);
            // Sys built a sphere shape. It is replaced with a circle of radius 0.45 turned 90
            // degrees on X, so the seven spikes come out of a ring lying flat. Start speed stays
            // at 0, so the spikes stay where they appear.
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.45f;
            shape.rotation = new Vector3(90f, 0f, 0f);

            // Cresce rápido, fica e some no fim.
            var szOverTime = ps.sizeOverLifetime;
            szOverTime.enabled = true;
            // Size curve: from 0 to full in the first 12% with a steep start tangent, held until
            // 75%, then back down to 0.
            szOverTime.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(
                    new Keyframe(0f, 0f, 0f, 12f), new Keyframe(0.12f, 1f, 0f, 0f),
                    new Keyframe(0.75f, 1f), new Keyframe(1f, 0f)));

            // A tilt of 0.35 lets each spike lean up to that many radians off vertical.
            MeshParticles(ps, SpikeMesh(), 0.35f);
        }

        private static void Shards(GameObject parent, float delay)
        {
            // Fourteen lance-shaped shards are thrown up from a hemisphere in any orientation and
            // pulled down by gravity 1; delay sets when the burst starts.
            MeshParticles(Sys(parent, "lascas", FxTex.Add("fx_glow"), (0.5f, 0.8f), (0.25f, 0.4f),
                burst: 14, delay: delay, speed: (1.5f, 3.5f), gravity: 1f,
                radius: 0.2f, upward: true), LanceMesh(), Mathf.PI);
        }
    }
}
