using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using Alloc8orStandardNatives;
using GTA;
using GTA.Math;
using Xunit;

namespace WorkingMk2AmmoForNPC.Tests
{
    /// <summary>The rules the jobs rest on, grouped by part.</summary>
    public sealed class ConfigRuleTests
    {
        /// <summary>
        /// Defaults to a HollowPoint rule with radius 10, so each test sets only the fields it
        /// checks.
        /// </summary>
        private static WorkingMk2RuleConfig Rule(string weapon, string component, string ammo, EffectKind effect = EffectKind.HollowPoint, float radius = 10f) =>
            new WorkingMk2RuleConfig { Weapon = weapon, Component = component, Ammo = ammo, Effect = effect, Radius = radius };

        [Fact]
        public void NormalizeRules_DropsIncompleteRulesKeepsTheFirstDuplicateAndDefaultsRadius()
        {
            // The padded lower-case weapon is trimmed and upper-cased into the key, radius 0 is
            // replaced by 50, and the explosive block is dropped because the effect is not
            // Explosive.
            var withExplosive = Rule(" w ", "c", "a", radius: 0f);
            withExplosive.Explosive = new ExplosiveRuleConfig { NearVictimDistanceSq = 1f };
            // The first three lack a weapon, component or ammo and are dropped; the last has the
            // same key as withExplosive, so the earlier rule wins and radius 7 is lost.
            var rules = new List<WorkingMk2RuleConfig> { Rule(null, "C", "A"), Rule("W", " ", "A"), Rule("W", "C", ""), withExplosive, Rule("W", "C", "A", radius: 7f) };

            // The second list is where built-in explosive settings are looked up; it is empty
            // here.
            var only = Assert.Single(RuleSetMerger.NormalizeRules(rules, new List<WorkingMk2RuleConfig>()));

            Assert.Equal("W|C|A|HollowPoint", only.IdentityKey);
            Assert.Equal(50f, only.Radius);
            Assert.Null(only.Explosive);
        }

        [Fact]
        public void NormalizeRules_ExplosiveSettingsFromTheRuleElseTheBuiltInRuleElseDefaults()
        {
            var own = Rule("WEAPON_X", "C", "A", EffectKind.Explosive);
            own.Explosive = new ExplosiveRuleConfig { NearVictimDistanceSq = 1f };
            var builtIn = Rule("WEAPON_HEAVYSNIPER_MK2", "COMPONENT_HEAVYSNIPER_MK2_CLIP_EXPLOSIVE", "AMMO_SNIPER_EXPLOSIVE", EffectKind.Explosive);
            var none = Rule("WEAPON_Y", "C", "A", EffectKind.Explosive);

            var result = RuleSetMerger.NormalizeRules(new List<WorkingMk2RuleConfig> { own, builtIn, none }, DefaultRuleCatalog.CreateRules());

            // The rule's own near distance 1 is kept while its unset fallback distance still gets
            // the default 6400, so filling is per field.
            Assert.Equal((1f, 6400f), (result[0].Explosive.NearVictimDistanceSq, result[0].Explosive.FallbackImpactDistanceSq));
            // With no settings of its own, the heavy sniper rule takes 144 and 360000 from the
            // matching built-in rule.
            Assert.Equal((144f, 360000f), (result[1].Explosive.NearVictimDistanceSq, result[1].Explosive.FallbackImpactDistanceSq));
            // No own settings and no built-in match, so both values are the defaults 49 and 6400.
            Assert.Equal((49f, 6400f), (result[2].Explosive.NearVictimDistanceSq, result[2].Explosive.FallbackImpactDistanceSq));
        }

        /// <summary>
        /// The addon's lower-case rule matches the existing key with radius 99 and W2 is new:
        /// AppendMissing only adds (10, 2), OverrideExisting only replaces (99, 1), Complete does
        /// both (99, 2).
        /// </summary>
        [Theory]
        [InlineData(ConfigDataMethod.AppendMissing, 10f, 2)]
        [InlineData(ConfigDataMethod.OverrideExisting, 99f, 1)]
        [InlineData(ConfigDataMethod.Complete, 99f, 2)]
        public void ApplyAddon_MethodDecidesWhetherRulesAreReplacedOrAdded(ConfigDataMethod method, float existingRadius, int count)
        {
            var target = new List<WorkingMk2RuleConfig> { Rule("W", "C", "A") };
            RuleSetMerger.ApplyAddon(target, new List<WorkingMk2RuleConfig> { Rule("w", "c", "a", radius: 99f), Rule("W2", "C", "A") }, method);
            Assert.Equal(existingRadius, target[0].Radius);
            Assert.Equal(count, target.Count);
        }

        [Fact]
        public void NormalizeHeadshot_ClampsUnsetAndTooSmallValues()
        {
            // Each value below its floor is raised: multiplier 0.5 to 1, scan radius 0 to 90, bone
            // 0 to 31086, anchor radius -1 to 0.3.
            var small = RuleSetMerger.NormalizeHeadshot(new HeadshotRuleConfig { Multiplier = 0.5f, NormalAmmoScanRadius = 0f, HeadBoneId = 0, HeadAnchorRadius = -1f });
            Assert.Equal((1f, 90f, 31086, 0.3f), (small.Multiplier, small.NormalAmmoScanRadius, small.HeadBoneId, small.HeadAnchorRadius));
            // A zero multiplier counts as unset and gets 1000, not the floor of 1.
            Assert.Equal(1000f, RuleSetMerger.NormalizeHeadshot(new HeadshotRuleConfig { Multiplier = 0f }).Multiplier);
        }

        [Fact]
        public void MergePrimary_KeepsDefaultRulesAndUpsertsPrimaryOnes()
        {
            var module = new WorkingMk2AmmoConfigModule(null);
            var primary = new WorkingMk2AmmoConfig { Enabled = false };
            primary.Rules.Add(Rule("weapon_pistol_mk2", "COMPONENT_PISTOL_MK2_CLIP_HOLLOWPOINT", "AMMO_PISTOL_HOLLOWPOINT", radius: 5f));
            primary.Rules.Add(Rule("WEAPON_NEW", "C", "A"));
            var defaults = DefaultRuleCatalog.CreateRules();

            // Enabled comes from the primary file; the lower-case pistol rule updates the default
            // entry in place at its index, and the unknown rule is appended after all defaults.
            var merged = module.MergePrimary(module.CreateDefault(), primary);

            Assert.False(merged.Enabled);
            Assert.Equal(defaults.Count + 1, merged.Rules.Count);
            Assert.Equal(5f, merged.Rules[defaults.FindIndex(r => r.IdentityKey == primary.Rules[0].IdentityKey)].Radius);
            Assert.Equal("WEAPON_NEW", merged.Rules[defaults.Count].Weapon);
        }

        [Fact]
        public void NormalizeAddon_UnknownDataMethodFallsBackToAppendMissing()
        {
            // 99 is not a defined member of the enum.
            var pack = new WorkingMk2AddonPack { DataMethod = (ConfigDataMethod)99 };
            var normalized = (WorkingMk2AddonPack)new WorkingMk2AmmoConfigModule(null).NormalizeAddon(pack, null);
            Assert.Equal(ConfigDataMethod.AppendMissing, normalized.DataMethod);
        }

        [Fact]
        public void ShooterState_RateLimitKeepsTheInclusiveWindow()
        {
            var state = new ShooterState();
            // Pending lasts 650 ms inclusive from 1000; the shot at 1064, under 65 ms later, does
            // not move that end, so it stays pending at 1650 and expires at 1651.
            state.BeginShot(1000, 65, 650, 0);
            state.BeginShot(1064, 65, 650, 0);
            Assert.True(state.HasPending(1650));
            Assert.False(state.HasPending(1651));
            Assert.True(state.Expired(1651));
            // A later shot opens a new window ending at 1715 = 1065 + 650.
            state.BeginShot(1065, 65, 650, 0);
            Assert.True(state.HasPending(1715));
        }

        [Fact]
        public void ShooterState_DuplicateExplosionOnlyAtTheSameSpotWithin20Ms()
        {
            var state = new ShooterState();
            // A repeat counts only at the identical point within 20 ms inclusive; an offset of
            // 0.02 on one axis is already a new explosion.
            state.RecordExplosion(new Vector3(1f, 1f, 1f), 2000);
            Assert.True(state.IsDuplicateExplosion(new Vector3(1f, 1f, 1f), 2020));
            Assert.False(state.IsDuplicateExplosion(new Vector3(1f, 1f, 1f), 2021));
            Assert.False(state.IsDuplicateExplosion(new Vector3(1.02f, 1f, 1f), 2010));
        }
    }

    public sealed class WorldRuleTests : Scene
    {
        [Fact]
        public void UpdateIncendiary_DropsPendingAfter1600MsAndRestartsFireEvery250Ms()
        {
            // Fires is keyed by ped handle; the Npc entry is a hit not yet ignited, and the Player
            // entry is already burning.
            var owner = new WorkingMk2AmmoNPC();
            var pending = new IncendiaryState();
            pending.RegisterHit(1000);
            var burning = new IncendiaryState();
            burning.MarkIgnited(1000);
            owner.Fires[Npc.Handle] = pending;
            owner.Fires[Player.Handle] = burning;

            // A burning entry restarts fire once 250 ms have passed since 1000, so 1249 does
            // nothing and 1250 sets the player alight.
            Mk2Effects.UpdateIncendiary(owner, 1249);
            Assert.False(Player.IsOnFire);
            Mk2Effects.UpdateIncendiary(owner, 1250);
            Assert.True(Player.IsOnFire);
            // A pending hit survives through 2600, exactly 1600 ms, and is cleared at 2601, with 0
            // meaning nothing pending.
            Mk2Effects.UpdateIncendiary(owner, 2600);
            Assert.Equal(1000, pending.PendingSince);
            Mk2Effects.UpdateIncendiary(owner, 2601);
            Assert.Equal(0, pending.PendingSince);
        }

        [Fact]
        public void UpdateIncendiary_PutsTheFireOutAtDeath()
        {
            var owner = new WorkingMk2AmmoNPC();
            var burning = new IncendiaryState();
            burning.MarkIgnited(1000);
            owner.Fires[Npc.Handle] = burning;
            // The ped is burning and dead before the tick, so the update must both put the fire
            // out and clear the ignition.
            N.StartFire(Npc.Handle);
            N.SetHealth(Npc.Handle, 0);

            Mk2Effects.UpdateIncendiary(owner, 1100);

            Assert.False(Npc.IsOnFire);
            Assert.False(burning.IsIgnited);
        }

        [Fact]
        public void HeadshotDetector_NearBoneCountsOnlyWithTheFallbackAndWithinItsRadius()
        {
            // The 1-point hit lands on a bone near the head. That bone counts with the default
            // config but not with the fallback off or a 0.1 anchor radius.
            GameHost.FireAtBone(Shooter, Npc, GameHost.NearHeadBone, 1);
            Assert.True(HeadshotDetector.TryIsHeadshot(Npc, HeadshotRuntimeConfig.From(new HeadshotRuleConfig()), out int bone));
            Assert.Equal(GameHost.NearHeadBone, bone);
            Assert.False(HeadshotDetector.TryIsHeadshot(Npc, HeadshotRuntimeConfig.From(new HeadshotRuleConfig { EnableHeadAnchorFallback = false }), out _));
            Assert.False(HeadshotDetector.TryIsHeadshot(Npc, HeadshotRuntimeConfig.From(new HeadshotRuleConfig { HeadAnchorRadius = 0.1f }), out _));
        }

        [Fact]
        public void Loader_RewritesABrokenFileWithDefaultsAndRepairsFields()
        {
            // Unparseable primary file; the addon has an unknown field and no DataMethod.
            File.WriteAllText(PrimaryFile, "{ broken");
            Directory.CreateDirectory(AddonFolder);
            string addon = Path.Combine(AddonFolder, "pack.json");
            File.WriteAllText(addon, "{ \"PackId\": \"p\", \"Bogus\": 1, \"Rules\": [] }");

            GameHost.GiveWeapon(Shooter, "WEAPON_PISTOL_MK2", "COMPONENT_PISTOL_MK2_CLIP_HOLLOWPOINT");
            new WorkingMk2AmmoNPC();
            HitNpc(250);

            // 140 against the 170 of a plain 30-point hit shows the default hollow-point rule
            // applied after the broken file was replaced.
            Assert.Equal(140, Npc.Health);
            Assert.Equal(DefaultRuleCatalog.CreateRules().Count, JsonNode.Parse(File.ReadAllText(PrimaryFile))["Rules"].AsArray().Count);
            var repaired = JsonNode.Parse(File.ReadAllText(addon)).AsObject();
            Assert.False(repaired.ContainsKey("Bogus"));
            Assert.Equal("AppendMissing", (string)repaired["DataMethod"]);
        }

        [Fact]
        public void Loader_SkipsAnAddonOfAnotherDataType()
        {
            Directory.CreateDirectory(AddonFolder);
            // The rule is valid, but the pack's DataType does not match, so the whole pack is
            // ignored.
            File.WriteAllText(Path.Combine(AddonFolder, "pack.json"),
                "{ \"DataType\": \"Other\", \"Rules\": [ { \"Weapon\": \"WEAPON_PISTOL\", \"Component\": \"COMPONENT_PISTOL_CLIP_01\", \"Ammo\": \"AMMO_PISTOL\", \"Effect\": \"HollowPoint\" } ] }");
            GameHost.GiveWeapon(Shooter, "WEAPON_PISTOL", "COMPONENT_PISTOL_CLIP_01");
            new WorkingMk2AmmoNPC();
            HitNpc(250);
            // Only the game's own 30 damage is taken.
            Assert.Equal(170, Npc.Health);
        }
    }
}
