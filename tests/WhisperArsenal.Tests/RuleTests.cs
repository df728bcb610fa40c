/*
 * Checks the rules beneath the jobs: reflective access to game fields with logged warnings, accent
 * recolouring and blade textures, how a weapon's element is chosen, the fallbacks for missing art,
 * a missing recipe or a missing base item, and the per-element cache of status effects. Several
 * tests first read Host.Plugin for its side effect of starting the plug-in. Host.Log returns what
 * is logged while its action runs, and the asserts look for the Portuguese messages in that text.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace WhisperArsenal.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void GameFieldsWarnOnMissingFieldsConvertValuesAndWriteStructsBack()
        {
            _ = Host.Plugin;
            var attack = new Attack();
            string log = Host.Log(() =>
            {
                // A missing field gives null or false and logs a warning rather than throwing; the
                // text "muito" cannot be converted to a float, so that Set fails and logs as well.
                Assert.Null(GameFields.Get(attack, "m_nope"));
                Assert.False(GameFields.Set(attack, "m_nope", 1f));
                Assert.False(GameFields.Set(attack, "m_attackEitr", "muito"));
            });
            Assert.Contains("Campo 'm_nope' não encontrado em Attack", log);
            Assert.Contains("Falha ao definir 'm_attackEitr'", log);
            // A double is converted to the field's float type.
            Assert.True(GameFields.Set(attack, "m_attackEitr", 2.5d));
            Assert.Equal(2.5f, attack.m_attackEitr);

            var shared = new ItemDrop.ItemData.SharedData();
            // DamageTypes is a struct, so a value read out of m_damages is a copy; fire reaching 7
            // in shared proves that EditStruct writes the edited copy back.
            GameFields.EditStruct(shared, "m_damages", d => GameFields.Set(d, "m_fire", 7f));
            Assert.Equal(7f, shared.m_damages.m_fire);
        }

        [Fact]
        public void RecolorAccentsMovesOnlyOpaqueSaturatedBrightPixelsToTheTintHue()
        {
            // Each of the first three pixels fails one condition: alpha, saturation or value; only
            // the last passes all of them.
            Color[] px =
            {
                new Color(1f, 0f, 0f, 0.04f),    // almost transparent
                new Color(0.5f, 0.45f, 0.45f),   // saturation 0.1
                new Color(0.2f, 0f, 0f),         // value 0.2
                new Color(0.5f, 0.2f, 0.2f),     // saturation 0.6, value 0.5
            };
            // The array is copied first because RecolorAccents changes the pixels in place.
            Color[] before = (Color[])px.Clone();
            TextureTools.RecolorAccents(px, new Color(0.1f, 0.1f, 1f), 0.4f, 0.35f);
            // The transparent, grey and dark pixels must come out unchanged.
            Assert.Equal(before.Take(3), px.Take(3));
            // Blue at saturation 0.765 and value 0.55, reached 85% of the way.
            Assert.Equal(0.1849f, px[3].r, 3);
            Assert.Equal(0.1399f, px[3].g, 3);
            Assert.Equal(0.4975f, px[3].b, 3);
        }

        [Fact]
        public void BladeTextureIsTheSameForOneElementAndDiffersAcrossElements()
        {
            var metal = new Color(0.7f, 0.72f, 0.75f);
            var tint = new Color(1f, 0.45f, 0.15f);
            Texture2D a = TextureTools.BladeTexture(metal, tint, Element.Frost, 0.2f, out Texture2D glowA);
            Texture2D b = TextureTools.BladeTexture(metal, tint, Element.Frost, 0.2f, out Texture2D glowB);
            TextureTools.BladeTexture(metal, tint, Element.Fire, 0.2f, out Texture2D glowC);
            // The blade texture is 64 by 128, which is 8192 pixels.
            Assert.Equal(64 * 128, a.GetPixels().Length);
            // The same inputs give the same pixels on every call, so a texture can be rebuilt and
            // match.
            Assert.Equal(a.GetPixels(), b.GetPixels());
            Assert.Equal(glowA.GetPixels(), glowB.GetPixels());
            // Only the element changes between the calls, and it changes the glow texture.
            Assert.NotEqual(glowA.GetPixels(), glowC.GetPixels());
        }

        [Fact]
        public void ElementIsTheOverrideElseTheElementalDamageElseNone()
        {
            Assert.Equal(Element.Frost, WeaponCatalog.All.Single(d => d.PrefabName == "WA_ShieldNorthwind").Element);
            // An override wins even over elemental damage, here fire 3.
            Assert.Equal(Element.Spirit, new WeaponDefinition { Damage = new DamageSpec { Fire = 3f }, ElementOverride = Element.Spirit }.Element);
            // Elemental damage decides even when physical damage is larger: slash 5 with lightning
            // 1 gives Lightning.
            Assert.Equal(Element.Lightning, new WeaponDefinition { Damage = new DamageSpec { Slash = 5f, Lightning = 1f } }.Element);
            Assert.Equal(Element.None, new WeaponDefinition { Damage = new DamageSpec { Pierce = 36f } }.Element);
            // Pierce alone, or no damage at all, gives None.
            Assert.Equal(Element.None, new WeaponDefinition().Element);
        }

        [Fact]
        public void MissingArtFallsBackToTheVanillaModelAndANullRecipeToTheBaseRecipe()
        {
            _ = Host.Plugin;
            string Ingredients(string item) => string.Join(", ", ObjectDB.instance.m_recipes.Single(r => r.m_item.name == item)
                .m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount} {r.m_amountPerLevel}"));
            // These weapons take exactly their base items' ingredients, which is what the fallback
            // for a missing recipe gives.
            Assert.Equal(Ingredients("CrossbowArbalest"), Ingredients("WA_CrossbowVenom"));
            Assert.Equal(Ingredients("MaceNeedle"), Ingredients("WA_MaceThunder"));

            // The definition sets no recipe and names a model that the DLL does not hold.
            var def = new WeaponDefinition
            {
                PrefabName = "WA_TestNoArt", BasePrefab = "SwordIron", Kind = WeaponKind.Sword, CraftingStation = "forge",
                Model = "no_such_model", Damage = new DamageSpec { Slash = 10f, Fire = 5f }, Tint = new Color(1f, 0.5f, 0f), Glow = 1f
            };
            string log = Host.Log(() =>
            {
                WeaponFactory.Register(def);
                // An unknown base item is logged and the weapon is skipped, leaving no prefab
                // behind.
                WeaponFactory.Register(new WeaponDefinition { PrefabName = "WA_TestNoBase", BasePrefab = "NoSuchItem" });
            });
            Assert.Contains("Modelo 'no_such_model' não encontrado dentro da DLL.", log);
            Assert.Contains("WA_TestNoBase: item base 'NoSuchItem' não encontrado", log);
            Assert.Null(PrefabManager.Instance.GetPrefab("WA_TestNoBase"));

            Transform attach = Host.Prefab("WA_TestNoArt").transform.Find("attach");
            Assert.Null(attach.Find("WA_Model"));
            MeshRenderer vanilla = attach.Find("model").GetComponent<MeshRenderer>();
            // Without art, the vanilla model stays visible and gets the tinted material, named
            // item_mat_WA.
            Assert.True(vanilla.enabled);
            Assert.Equal("item_mat_WA", vanilla.sharedMaterial.name);
            // The fire aura is still added because the damage includes fire 5.
            Assert.NotNull(attach.Find("WA_FX_Fire"));
            // The icon is derived from the base item's icon, giving the name SwordIron_WA.
            Assert.Equal("SwordIron_WA", Host.Shared("WA_TestNoArt").m_icons.Single().name);
            Assert.Equal(Ingredients("SwordIron"), Ingredients("WA_TestNoArt"));
        }

        [Fact]
        public void ElementStatusIsBuiltOncePerElementAndRebuiltOnceDestroyed()
        {
            _ = Host.Plugin;
            StatusEffect frost = ElementStatus.Get(Element.Frost);
            // The status is built once per element and shared: the crossbow holds the same object,
            // and ObjectDB lists it only once.
            Assert.Same(frost, Host.Shared("WA_CrossbowFrost").m_attackStatusEffect);
            Assert.Single(ObjectDB.instance.m_StatusEffects, s => s != null && s.name == "SE_WA_Frost");
            Assert.Null(ElementStatus.Get(Element.None));

            StatusEffect spirit = ElementStatus.Get(Element.Spirit);
            // After DestroyImmediate the cached reference equals null under Unity's ==, so Get
            // must build a new status with the same name, then cache and return that one.
            Object.DestroyImmediate(spirit);
            StatusEffect rebuilt = ElementStatus.Get(Element.Spirit);
            Assert.NotSame(spirit, rebuilt);
            Assert.Equal("SE_WA_Spirit", rebuilt.name);
            Assert.Same(rebuilt, ElementStatus.Get(Element.Spirit));
        }
    }
}
