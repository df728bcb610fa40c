/*
 * Runs each job of the plug-in end to end and checks the config, the texts, the registered
 * weapons, live restatting, models, icons, auras, swing trails, spells, bows, shields and hit
 * statuses. Every test reaches the started plug-in through Host, reads prefabs and item data
 * through Host.Prefab and Host.Shared, and moves time forward with Engine.RunFrame so that
 * per-frame behaviours run. The plug-in and its config entries are static and shared by all tests.
 * Any test that changes a setting therefore restores it in a finally block, and objects that are
 * spawned are removed with Host.Destroy so that later searches over all objects still find one
 * match.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace WhisperArsenal.Tests
{
    /// <summary>One test for each job of the plug-in, through the code as the hosts start it.</summary>
    public class JobTests
    {
        [Fact]
        public void J1_StartBindsTheConfigAndLogs()
        {
            // The start message is in Portuguese and carries the version, and it must appear
            // verbatim in the log captured while the host started.
            Assert.Contains("WhisperArsenal 1.22.0 carregado.", Host.StartLog);
            List<ConfigEntryBase> entries = Host.Plugin.Config.Select(e => e.Value).ToList();
            // Exactly eight settings are bound, and any new setting must change this count.
            Assert.Equal(8, entries.Count);
            // Only the damage and eitr-cost multipliers are flagged admin-only, and in this order;
            // J4 shows that these two are the values the server sync sets.
            Assert.Equal(new[] { "MultiplicadorDeDano", "MultiplicadorDeCustoEitr" }, entries
                .Where(e => e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true))
                .Select(e => e.Definition.Key));
            // The cast fails with an exception, and so fails the test, if ShieldSize is bound with
            // any other kind of acceptable-value check.
            Assert.Equal(1.5f, ((AcceptableValueRange<float>)Plugin.ShieldSize.Description.AcceptableValues).MaxValue);
            // The default of zero must already be written to the config file on disk by the time
            // the plug-in has started.
            Assert.Contains("EscudoAfastamento = 0", File.ReadAllText(Host.Plugin.Config.ConfigFilePath));
        }

        [Fact]
        public void J2_TextsInEnglishAndBothPortuguese()
        {
            // Read only for the getter's side effect, so the plug-in is started before the
            // localization is queried.
            _ = Host.Plugin;
            CustomLocalization texts = LocalizationManager.Instance.GetLocalization();
            foreach (WeaponDefinition d in WeaponCatalog.All)
            {
                string name = d.PrefabName.ToLowerInvariant();
                Assert.Equal(d.NameEnglish, texts.GetTranslation("English", name));
                Assert.Equal(d.DescriptionEnglish, texts.GetTranslation("English", name + "_desc"));
                // The Portuguese text is checked under both variants: the name under Brazilian and
                // the description under European.
                Assert.Equal(d.NamePortuguese, texts.GetTranslation("Portuguese_Brazilian", name));
                Assert.Equal(d.DescriptionPortuguese, texts.GetTranslation("Portuguese_European", name + "_desc"));
            }
            // Status-effect texts are registered alongside the weapon texts.
            Assert.Equal("Enregelado", texts.GetTranslation("Portuguese_European", "wa_se_frost"));
            Assert.Equal("Souls cling to the body.", texts.GetTranslation("English", "wa_se_spirit_tip"));
        }

        [Fact]
        public void J3_RegistersEveryWeaponOnceFromTheGameItems()
        {
            _ = Host.Plugin;
            List<Recipe> recipes = ObjectDB.instance.m_recipes;
            foreach (WeaponDefinition d in WeaponCatalog.All)
                Assert.Single(recipes, r => r.m_item.name == d.PrefabName);
            int count = recipes.Count;
            // Announcing the game's prefabs a second time must add no recipes, so registration
            // happens once however often that announcement fires.
            PrefabManager.AnnounceVanillaPrefabs();
            Assert.Equal(count, ObjectDB.instance.m_recipes.Count);

            ItemDrop.ItemData.SharedData northwind = Host.Shared("WA_SwordNorthwind");
            Assert.Equal("$wa_swordnorthwind", northwind.m_name);
            Assert.Equal("$wa_swordnorthwind_desc", northwind.m_description);
            Recipe recipe = recipes.Single(r => r.m_item.name == "WA_SwordNorthwind");
            Assert.Equal("forge", recipe.m_craftingStation.name);
            Assert.Equal(2, recipe.m_minStationLevel);
            // Each ingredient is printed as m_resItem name, m_amount and m_amountPerLevel, so
            // "Iron 20 10" means amount 20 and 10 per level.
            Assert.Equal("Iron 20 10, Bronze 5 2, TrollHide 3 1", string.Join(", ", recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount} {r.m_amountPerLevel}")));

            // Two weapons were cloned from SwordIron; its own data is untouched.
            ItemDrop.ItemData.SharedData iron = Host.Shared("SwordIron");
            // SharedData is a class, so a clone that shared it with SwordIron would have changed
            // these values; the base keeps its 55 slash, no frost and its two trail start effects,
            // while the clone has one (J8).
            Assert.Equal("$item_swordiron", iron.m_name);
            Assert.Equal(55f, iron.m_damages.m_slash);
            Assert.Equal(0f, iron.m_damages.m_frost);
            Assert.Equal(2, iron.m_attack.m_trailStartEffect.m_effectPrefabs.Length);
        }

        [Fact]
        public void J4_MultipliersRestatTheWeaponsLiveWithoutCompounding()
        {
            // These objects are taken before the settings change, so the asserts below prove that
            // the same live objects are restatted in place.
            ItemDrop.ItemData.SharedData sword = Host.Shared("WA_SwordNorthwind");
            Attack ember = Host.Shared("WA_StaffEmberWhisper").m_attack;
            Attack frost = Host.Shared("WA_StaffEternalFrost").m_attack;
            Assert.Equal(30f, ember.m_attackEitr);
            Assert.Equal(5f, frost.m_attackEitr);
            try
            {
                // Setting the value alone restats at once: base slash 50 doubles to 100 and base
                // frost-per-level 3 becomes 6.
                Plugin.DamageMultiplier.Value = 2f;
                Assert.Equal(100f, sword.m_damages.m_slash);
                Assert.Equal(6f, sword.m_damagesPerLevel.m_frost);
                // The server's sync restats again from the base values.
                Jotunn.Managers.SynchronizationManager.ApplyServerConfig(Host.Plugin.Config,
                    new Dictionary<string, object> { ["MultiplicadorDeDano"] = 2.0, ["MultiplicadorDeCustoEitr"] = 0.5 });
                Assert.Equal(100f, sword.m_damages.m_slash);
                Assert.Equal(15f, ember.m_attackEitr);
                Assert.Equal(2.5f, frost.m_attackEitr);
            }
            finally
            {
                // Both values are reset because they are static and later tests expect base stats;
                // EitrCostMultiplier was changed only by the sync.
                Plugin.DamageMultiplier.Value = 1f;
                Plugin.EitrCostMultiplier.Value = 1f;
            }
            // Back at 1x, slash 50, frost 15 and eitr 30 match the starting values, so nothing
            // compounded through the 2x steps and the sync.
            Assert.Equal(50f, sword.m_damages.m_slash);
            Assert.Equal(15f, sword.m_damages.m_frost);
            Assert.Equal(30f, ember.m_attackEitr);
        }

        [Fact]
        public void J5_OwnModelsTakeTheVanillaModelsPlace()
        {
            Transform attach = Host.Prefab("WA_SwordNorthwind").transform.Find("attach");
            Transform model = attach.Find("WA_Model");
            // The vanilla "model" child is kept but its renderer is disabled, so WA_Model under
            // the same attach point is what shows.
            Assert.False(attach.Find("model").GetComponent<MeshRenderer>().enabled);
            // Two submeshes are paired with two materials; the second material is the one whose
            // texture scrolls in the motion test.
            Assert.Equal(2, model.GetComponent<MeshFilter>().sharedMesh.subMeshCount);
            Assert.Equal(2, model.GetComponent<MeshRenderer>().sharedMaterials.Length);
            // The model's tip (y = 1 in model units) reaches as far as the vanilla blade did.
            Vector3 tip = attach.InverseTransformPoint(model.localToWorldMatrix.MultiplyPoint3x4(new Vector3(0f, 1f, 0f)));
            Assert.Equal(1.02f, tip.y, 3);
            Assert.Equal(0f, tip.x, 3);

            // The true argument also counts inactive children, so both floating pieces are
            // expected even if one starts disabled.
            Assert.Equal(2, Host.Prefab("WA_GreatswordFallenSun").GetComponentsInChildren<WAFloatPiece>(true).Length);
            Assert.Equal(3, Host.Prefab("WA_StaffEternalFrost").transform.Find("attach/WA_Model").GetComponent<MeshFilter>().sharedMesh.subMeshCount);
            Mesh crossbow = Host.Prefab("WA_CrossbowFrost").transform.Find("attach/Unloaded").GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal("WA_crossbow_frost", crossbow.name);
            // GetTriangles returns three indices per triangle, so 144 means submesh 1 holds 48
            // triangles.
            Assert.Equal(48 * 3, crossbow.GetTriangles(1).Length);
            GameObject shield = Host.Prefab("WA_ShieldWhispering");
            Assert.NotNull(shield.transform.Find("attach/WA_Model").GetComponent<WAShieldFit>());
            // The shield drops the game's ItemStyle and carries WAShieldFit on its model instead.
            Assert.Empty(shield.GetComponentsInChildren<ItemStyle>(true));
        }

        [Fact]
        public void J6_IconsAreTheEmbeddedArtWithATintedHalo()
        {
            Sprite northwind = Host.Shared("WA_SwordNorthwind").m_icons.Single();
            Assert.Equal("WA_icon_sword_11", northwind.name);
            // The drawing's right tip ends at x 56 on row 32; the pixel beside it takes the tint at 0.56.
            Color halo = northwind.texture.GetPixel(57, 32);
            Assert.Equal(0.56f, halo.a, 3);
            Assert.Equal(0.6f, halo.r, 3);
            Assert.Equal(0.9f, halo.g, 3);
            // The corner pixel must stay fully transparent, so the halo stays close to the
            // drawing.
            Assert.Equal(0f, northwind.texture.GetPixel(0, 0).a);
            // Raven's Bow has no glow, so no halo.
            Assert.Equal(0f, Host.Shared("WA_BowRaven").m_icons.Single().texture.GetPixel(57, 32).a);
        }

        [Fact]
        public void J7_ElementAuraPlaysAndIsKeptPlaying()
        {
            GameObject sword = Host.Spawn("WA_SwordForgeheart");
            // The fire aura is found among the objects that carry WAFxKeeper by its name,
            // WA_FX_Fire.
            Transform fx = sword.GetComponentsInChildren<WAFxKeeper>().Select(k => k.transform).Single(t => t.name == "WA_FX_Fire");
            ParticleSystem embers = fx.GetComponentsInChildren<ParticleSystem>().Single();
            // Assert.Same requires the shared additive material object itself, not a copy of it.
            Assert.Same(ElementFx.Additive, embers.GetComponent<ParticleSystemRenderer>().sharedMaterial);
            Light light = fx.GetComponentsInChildren<Light>().Single();
            Assert.NotNull(light.GetComponent<WAFlicker>());
            Assert.True(embers.isPlaying);
            // The embers are stopped by hand; after one 0.5 s frame they play again, which shows
            // that the aura is restarted.
            embers.Stop();
            Engine.RunFrame(0.5f);
            Assert.True(embers.isPlaying);
            // The flickering light must lie between 0.42 and 0.72, that is 0.7 to 1.2 times 0.6.
            Assert.InRange(light.intensity, 0.6f * 0.7f, 0.6f * 1.2f);
            Host.Destroy(sword);
        }

        [Fact]
        public void J8_SwingTrailFollowsTheSwingSpeed()
        {
            // The game's own trail on the prefab stays disabled, and WASwingTrail draws the trail
            // instead.
            Assert.False(Host.Prefab("WA_SwordNorthwind").GetComponentsInChildren<MeleeWeaponTrail>(true).Single().enabled);
            Assert.Equal("sfx_swing", Host.Shared("WA_SwordNorthwind").m_attack.m_trailStartEffect.m_effectPrefabs.Single().m_prefab.name);

            // The sword is spawned under an object that has a Character component, as a held
            // weapon is.
            var player = new GameObject("Player");
            player.AddComponent<Character>();
            GameObject sword = Host.Spawn("WA_SwordNorthwind", player.transform);
            WASwingTrail trail = sword.GetComponentsInChildren<WASwingTrail>().Single();
            // Each frame turns the sword 40 degrees more about z in 1/30 s, which is 1200 degrees
            // per second.
            for (int i = 1; i <= 3; i++)
            {
                sword.transform.localRotation = Quaternion.Euler(0f, 0f, -40f * i);
                Engine.RunFrame(1f / 30f);
            }
            // FindObjectsOfTypeAll also sees inactive objects; Single fails if an earlier test
            // left a trail mesh behind.
            MeshRenderer mesh = Resources.FindObjectsOfTypeAll<MeshRenderer>().Single(r => r.name == "WA_SwingTrailMesh");
            Assert.True(mesh.enabled);
            Assert.Equal(70f, trail.Emitters[0].emission.rateOverTime.constant);
            // K falls at 6 per second, and a sample lasts 0.22 s.
            for (int i = 0; i < 15; i++) Engine.RunFrame(1f / 30f);
            Assert.False(mesh.enabled);
            Assert.Equal(0f, trail.Emitters[0].emission.rateOverTime.constant);
            Host.Destroy(player);
            // Unity's == reports destroyed objects as null, so the trail mesh must be destroyed
            // together with the player that holds the sword.
            Assert.True(mesh == null);
        }

        [Fact]
        public void J9_StaffSpellsCastTheirOwnEffectsAndProjectile()
        {
            Attack attack = Host.Shared("WA_StaffEmberWhisper").m_attack;
            Projectile projectile = attack.m_attackProjectile.GetComponent<Projectile>();
            // The projectile is named "WA_", then the weapon prefab name, then "_projectile",
            // which is why the prefix appears twice.
            Assert.Equal("WA_WA_StaffEmberWhisper_projectile", projectile.name);
            // The projectile's own renderer is hidden, and a WA_ProjectileFx child that turns to
            // face its velocity draws it instead.
            Assert.False(projectile.m_visual.GetComponent<MeshRenderer>().enabled);
            Assert.NotNull(projectile.m_visual.transform.Find("WA_ProjectileFx").GetComponent<WAAlignToVelocity>());
            Assert.Equal("WA_fx_WA_StaffEmberWhisper_Impact_StaffFireball_projectile_aoe", projectile.m_spawnOnHit.name);
            // The spell's own cast visual comes first, and the game's cast sound is kept by name
            // after it.
            Assert.Equal(new[] { "WA_fx_WA_StaffEmberWhisper_Cast_vfx_staff_cast", "sfx_staff_cast" },
                attack.m_triggerEffect.m_effectPrefabs.Select(e => e.m_prefab.name));
            // The base staff still fires its own projectile, so cloning did not alter its attack.
            Assert.Equal("StaffFireball_projectile", Host.Shared("StaffFireball").m_attack.m_attackProjectile.name);
            // Eternal Frost fires with an accuracy spread of zero.
            Assert.Equal(0f, Host.Shared("WA_StaffEternalFrost").m_attack.m_projectileAccuracy);
        }

        [Fact]
        public void J10_BowsDrawTheirOwnModelAndCrossbowLimbsEmit()
        {
            Attack raven = Host.Shared("WA_BowRaven").m_attack;
            Assert.Equal("sfx_bow_fire", raven.m_startEffect.m_effectPrefabs.Single().m_prefab.name);
            // Raven's Bow takes at least 2 s to draw.
            Assert.Equal(2f, raven.m_drawDurationMin);
            SkinnedMeshRenderer aurora = Host.Prefab("WA_BowAurora").transform.Find("attach/WA_Model").GetComponent<SkinnedMeshRenderer>();
            // Aurora's model is skinned to two bones, upper and lower, in that order.
            Assert.Equal(new[] { "bone_upper", "bone_lower" }, aurora.bones.Select(b => b.name));

            GameObject bow = Host.Spawn("WA_BowRaven");
            // A blend-shape weight of 60 set on the game's bow mesh must show on WA_Model after
            // one frame, so the draw pose is copied every frame.
            bow.transform.Find("attach/bow").GetComponent<SkinnedMeshRenderer>().SetBlendShapeWeight(0, 60f);
            Engine.RunFrame(1f / 30f);
            Assert.Equal(60f, bow.transform.Find("attach/WA_Model").GetComponent<SkinnedMeshRenderer>().GetBlendShapeWeight(0));
            Host.Destroy(bow);

            ParticleSystem flames = Host.Prefab("WA_CrossbowEmber").transform.Find("attach/WA_Limbs_Fire/chamas").GetComponent<ParticleSystem>();
            // The crossbow flames are emitted from the limb mesh, which has 48 triangles (144
            // indices).
            Assert.Equal(ParticleSystemShapeType.Mesh, flames.shape.shapeType);
            Assert.Equal(48 * 3, flames.shape.mesh.triangles.Length);
        }

        [Fact]
        public void J11_ShieldsBlockWithTheirOwnEffectAndFollowTheFitSettings()
        {
            ItemDrop.ItemData.SharedData northwind = Host.Shared("WA_ShieldNorthwind");
            Assert.Equal("WA_fx_WA_ShieldNorthwind_Block_vfx_blocked", northwind.m_blockEffect.m_effectPrefabs[0].m_prefab.name);
            // Block power is 45 times 1.1, which is 49.5.
            Assert.Equal(45f * 1.1f, northwind.m_blockPower, 3);
            Assert.Contains(northwind.m_damageModifiers, m => m.m_type == HitData.DamageType.Frost && m.m_modifier == HitData.DamageModifier.Resistant);
            // The cast throws if the equip effect is not an SE_Stats; stamina regeneration is
            // multiplied by 1.15.
            Assert.Equal(1.15f, ((SE_Stats)Host.Shared("WA_ShieldWhispering").m_equipStatusEffect).m_staminaRegenMultiplier, 3);

            GameObject shield = Host.Spawn("WA_ShieldNorthwind");
            Transform model = shield.transform.Find("attach/WA_Model");
            // The default scale is kept so the test can check that ShieldSize scales from it and
            // returns to it exactly.
            float scale = model.localScale.x;
            // By default the model faces the parent's -z; ShieldFlip turns it to face +z.
            Assert.Equal(-1f, (model.localRotation * Vector3.forward).z, 3);
            try
            {
                Plugin.ShieldSize.Value = 1.5f;
                // Changing the setting resizes a shield that is already spawned, without any
                // respawn.
                Assert.Equal(scale * 1.5f, model.localScale.x, 4);
                Plugin.ShieldFlip.Value = true;
                Assert.Equal(1f, (model.localRotation * Vector3.forward).z, 3);
            }
            finally
            {
                Plugin.ShieldSize.Value = 1f;
                Plugin.ShieldFlip.Value = false;
            }
            Assert.Equal(scale, model.localScale.x, 4);
            Host.Destroy(shield);
        }

        [Fact]
        public void J12_HitsApplyOneTimedStatusPerElement()
        {
            // The hit status is an SE_Stats; the cast throws if it is not.
            var chilled = (SE_Stats)Host.Shared("WA_SwordNorthwind").m_attackStatusEffect;
            Assert.Equal("$wa_se_frost", chilled.m_name);
            Assert.Equal("$wa_se_frost_tip", chilled.m_tooltip);
            // A frost hit lasts 4 s; Swamp Thorn's status lasts 5 s and Oathkeeper's lasts 3 s.
            Assert.Equal(4f, chilled.m_ttl);
            Assert.Equal("WA_fx_snowflake", chilled.m_icon.texture.name);
            Assert.Equal(32, chilled.m_icon.texture.width);
            EffectList.EffectData body = chilled.m_startEffects.m_effectPrefabs.Single();
            // The body effect is both attached to the target and scaled with it.
            Assert.True(body.m_attach && body.m_scale);
            // The effect points at the registered status-effect prefab itself, not at a copy.
            Assert.Same(Host.Prefab("WA_StatusFx_Frost"), body.m_prefab);
            Assert.NotNull(body.m_prefab.transform.Find("WA_Corpo/flocos").GetComponent<ParticleSystem>());
            Assert.Equal(5f, Host.Shared("WA_SwordSwampThorn").m_attackStatusEffect.m_ttl);
            Assert.Equal(3f, Host.Shared("WA_GreatswordOathkeeper").m_attackStatusEffect.m_ttl);
            // Raven's Bow has no hit status at all.
            Assert.Null(Host.Shared("WA_BowRaven").m_attackStatusEffect);
        }

        [Fact]
        public void J13_LightFadeAndAutoDestroyRunFrameByFrame()
        {
            var go = new GameObject("burst");
            Light light = go.AddComponent<Light>();
            light.intensity = 2f;
            go.AddComponent<WALightFade>().Duration = 0.3f;
            go.AddComponent<WAAutoDestroy>().Life = 1f;
            // After 0.15 s, half of the 0.3 s fade, intensity 2 has fallen linearly to 1.
            Engine.RunFrame(0.15f);
            Assert.Equal(1f, light.intensity, 3);
            Assert.True(light.enabled);
            // At 0.35 s, past the fade, the intensity is zero and the light is switched off.
            Engine.RunFrame(0.2f);
            Assert.Equal(0f, light.intensity);
            Assert.False(light.enabled);
            // At 0.85 s the object is still alive; at 1.35 s it is past its 1 s life, and Unity's
            // == then reports it as null.
            Engine.RunFrame(0.5f);
            Assert.False(go == null);
            Engine.RunFrame(0.5f);
            Assert.True(go == null);
        }

        [Fact]
        public void J13_MotionBehavioursMoveTheirObject()
        {
            var go = new GameObject("spark");
            WASpin spin = go.AddComponent<WASpin>();
            Engine.RunFrame(0.125f);
            // After 0.125 s the local right axis points straight up, a quarter turn about z (or
            // that plus whole turns).
            Assert.Equal(1f, (go.transform.rotation * Vector3.right).y, 3);
            // The spin is removed at once, so it cannot turn the object during the frames below.
            Object.DestroyImmediate(spin);

            go.transform.rotation = Quaternion.Euler(30f, 50f, 10f);
            go.AddComponent<WAUpright>();
            // The pitch is cleared and the yaw of 50 is kept as soon as the component is added,
            // with no frame run.
            Assert.Equal(0f, go.transform.eulerAngles.x, 3);
            Assert.Equal(50f, go.transform.eulerAngles.y, 3);

            go.AddComponent<WAAlignToVelocity>();
            // The first frame records the position; the move of one unit along +x then turns
            // forward to point along +x.
            Engine.RunFrame(0.1f);
            go.transform.position += new Vector3(1f, 0f, 0f);
            Engine.RunFrame(0.1f);
            Assert.Equal(1f, (go.transform.rotation * Vector3.forward).x, 3);
            Host.Destroy(go);

            GameObject blade = Host.Spawn("WA_SwordNorthwind");
            Material steel = blade.transform.Find("attach/WA_Model").GetComponent<MeshRenderer>().sharedMaterials[1];
            Engine.RunFrame(0.1f);
            // The second material's texture offset scrolls down by 0.35 per second and wraps; at
            // time 4 it is -Repeat(1.4, 1), which is -0.4.
            Assert.Equal(-Mathf.Repeat(Time.time * 0.35f, 1f), steel.mainTextureOffset.y, 4);
            Host.Destroy(blade);
        }
    }
}
