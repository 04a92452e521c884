/*
 * Builds the built-in configuration: headshot settings from WorkingMk2AmmoNPC and
 * HeadshotRuntimeConfig constants, plus one rule for each entry of a fixed table. Each entry is a
 * DefaultRuleSpec made by Mk2 or Mk2Explosive, which derive the weapon and component names from a
 * weapon key. ToRule then turns each spec into a WorkingMk2RuleConfig. WorkingMk2Defaults.Create
 * only forwards to DefaultRuleCatalog.CreateConfig, and every call builds new objects.
 */
using System.Collections.Generic;

namespace WorkingMk2AmmoForNPC
{
    internal static class WorkingMk2Defaults
    {
        public static WorkingMk2AmmoConfig Create()
        {
            return DefaultRuleCatalog.CreateConfig();
        }
    }

    internal static class DefaultRuleCatalog
    {
        /// <summary>
        /// By default headshots are on, include normal ammo, and use the head-anchor fallback with
        /// the default radius.
        /// </summary>
        public static WorkingMk2AmmoConfig CreateConfig()
        {
            WorkingMk2AmmoConfig config = new WorkingMk2AmmoConfig();
            config.Enabled = true;
            config.Headshot = new HeadshotRuleConfig();
            config.Headshot.Enabled = true;
            config.Headshot.Multiplier = WorkingMk2AmmoNPC.HeadshotDefaultMultiplier;
            config.Headshot.IncludeNormalAmmo = true;
            config.Headshot.NormalAmmoScanRadius = WorkingMk2AmmoNPC.HeadshotNormalAmmoDefaultRadius;
            config.Headshot.HeadBoneId = HeadshotRuntimeConfig.DefaultHeadBoneId;
            config.Headshot.EnableHeadAnchorFallback = true;
            config.Headshot.HeadAnchorRadius = WorkingMk2AmmoNPC.HeadshotDefaultHeadAnchorRadius;
            config.Rules = CreateRules();
            return config;
        }

        /// <summary>
        /// Rules come out in table order, in a new list on each call.
        /// </summary>
        public static List<WorkingMk2RuleConfig> CreateRules()
        {
            List<WorkingMk2RuleConfig> rules = new List<WorkingMk2RuleConfig>();
            DefaultRuleSpec[] specs = CreateSpecs();
            for (int i = 0; i < specs.Length; i++)
                rules.Add(specs[i].ToRule());
            return rules;
        }

        private static DefaultRuleSpec[] CreateSpecs()
        {
            // The table holds 38 entries: 2 explosive, 5 hollow point, 8 armor piercing, 12
            // incendiary and 11 full metal jacket. The heavy sniper and the pump shotgun each
            // appear with four clip kinds. The number after the effect is the Radius that
            // DamageTargetFinder searches around the shooter. The heavy sniper's explosive entry
            // uses 180, while its other clips use 220.
            return new DefaultRuleSpec[]
            {
                Mk2Explosive("PUMPSHOTGUN", "AMMO_SHOTGUN_EXPLOSIVE", 36.0f, 49.0f, 6400.0f),
                Mk2Explosive("HEAVYSNIPER", "AMMO_SNIPER_EXPLOSIVE", 180.0f, 144.0f, 360000.0f),

                Mk2("PISTOL", "HOLLOWPOINT", "AMMO_PISTOL_HOLLOWPOINT", EffectKind.HollowPoint, 55.0f),
                Mk2("SMG", "HOLLOWPOINT", "AMMO_SMG_HOLLOWPOINT", EffectKind.HollowPoint, 70.0f),
                Mk2("PUMPSHOTGUN", "HOLLOWPOINT", "AMMO_SHOTGUN_HOLLOWPOINT", EffectKind.HollowPoint, 36.0f),
                Mk2("REVOLVER", "HOLLOWPOINT", "AMMO_PISTOL_HOLLOWPOINT", EffectKind.HollowPoint, 80.0f),
                Mk2("SNSPISTOL", "HOLLOWPOINT", "AMMO_PISTOL_HOLLOWPOINT", EffectKind.HollowPoint, 45.0f),

                Mk2("ASSAULTRIFLE", "ARMORPIERCING", "AMMO_RIFLE_ARMORPIERCING", EffectKind.ArmorPiercing, 90.0f),
                Mk2("CARBINERIFLE", "ARMORPIERCING", "AMMO_RIFLE_ARMORPIERCING", EffectKind.ArmorPiercing, 90.0f),
                Mk2("COMBATMG", "ARMORPIERCING", "AMMO_MG_ARMORPIERCING", EffectKind.ArmorPiercing, 110.0f),
                Mk2("HEAVYSNIPER", "ARMORPIERCING", "AMMO_SNIPER_ARMORPIERCING", EffectKind.ArmorPiercing, 220.0f),
                Mk2("BULLPUPRIFLE", "ARMORPIERCING", "AMMO_RIFLE_ARMORPIERCING", EffectKind.ArmorPiercing, 90.0f),
                Mk2("MARKSMANRIFLE", "ARMORPIERCING", "AMMO_SNIPER_ARMORPIERCING", EffectKind.ArmorPiercing, 180.0f),
                Mk2("PUMPSHOTGUN", "ARMORPIERCING", "AMMO_SHOTGUN_ARMORPIERCING", EffectKind.ArmorPiercing, 36.0f),
                Mk2("SPECIALCARBINE", "ARMORPIERCING", "AMMO_RIFLE_ARMORPIERCING", EffectKind.ArmorPiercing, 90.0f),

                Mk2("ASSAULTRIFLE", "INCENDIARY", "AMMO_RIFLE_INCENDIARY", EffectKind.Incendiary, 90.0f),
                Mk2("CARBINERIFLE", "INCENDIARY", "AMMO_RIFLE_INCENDIARY", EffectKind.Incendiary, 90.0f),
                Mk2("COMBATMG", "INCENDIARY", "AMMO_MG_INCENDIARY", EffectKind.Incendiary, 110.0f),
                Mk2("HEAVYSNIPER", "INCENDIARY", "AMMO_SNIPER_INCENDIARY", EffectKind.Incendiary, 220.0f),
                Mk2("PISTOL", "INCENDIARY", "AMMO_PISTOL_INCENDIARY", EffectKind.Incendiary, 55.0f),
                Mk2("SMG", "INCENDIARY", "AMMO_SMG_INCENDIARY", EffectKind.Incendiary, 70.0f),
                Mk2("BULLPUPRIFLE", "INCENDIARY", "AMMO_RIFLE_INCENDIARY", EffectKind.Incendiary, 90.0f),
                Mk2("MARKSMANRIFLE", "INCENDIARY", "AMMO_SNIPER_INCENDIARY", EffectKind.Incendiary, 180.0f),
                Mk2("PUMPSHOTGUN", "INCENDIARY", "AMMO_SHOTGUN_INCENDIARY", EffectKind.Incendiary, 36.0f),
                Mk2("REVOLVER", "INCENDIARY", "AMMO_PISTOL_INCENDIARY", EffectKind.Incendiary, 80.0f),
                Mk2("SNSPISTOL", "INCENDIARY", "AMMO_PISTOL_INCENDIARY", EffectKind.Incendiary, 45.0f),
                Mk2("SPECIALCARBINE", "INCENDIARY", "AMMO_RIFLE_INCENDIARY", EffectKind.Incendiary, 90.0f),

                Mk2("ASSAULTRIFLE", "FMJ", "AMMO_RIFLE_FMJ", EffectKind.FullMetalJacket, 90.0f),
                Mk2("CARBINERIFLE", "FMJ", "AMMO_RIFLE_FMJ", EffectKind.FullMetalJacket, 90.0f),
                Mk2("COMBATMG", "FMJ", "AMMO_MG_FMJ", EffectKind.FullMetalJacket, 110.0f),
                Mk2("HEAVYSNIPER", "FMJ", "AMMO_SNIPER_FMJ", EffectKind.FullMetalJacket, 220.0f),
                Mk2("PISTOL", "FMJ", "AMMO_PISTOL_FMJ", EffectKind.FullMetalJacket, 55.0f),
                Mk2("SMG", "FMJ", "AMMO_SMG_FMJ", EffectKind.FullMetalJacket, 70.0f),
                Mk2("BULLPUPRIFLE", "FMJ", "AMMO_RIFLE_FMJ", EffectKind.FullMetalJacket, 90.0f),
                Mk2("MARKSMANRIFLE", "FMJ", "AMMO_SNIPER_FMJ", EffectKind.FullMetalJacket, 180.0f),
                Mk2("REVOLVER", "FMJ", "AMMO_PISTOL_FMJ", EffectKind.FullMetalJacket, 80.0f),
                Mk2("SNSPISTOL", "FMJ", "AMMO_PISTOL_FMJ", EffectKind.FullMetalJacket, 45.0f),
                Mk2("SPECIALCARBINE", "FMJ", "AMMO_RIFLE_FMJ", EffectKind.FullMetalJacket, 90.0f)
            };
        }

        /// <summary>
        /// Builds the names by pattern: key PISTOL with clip kind FMJ gives WEAPON_PISTOL_MK2 and
        /// COMPONENT_PISTOL_MK2_CLIP_FMJ. Both distances are 0 because ToRule keeps them only for
        /// explosive rules.
        /// </summary>
        private static DefaultRuleSpec Mk2(string weaponKey, string clipKind, string ammo, EffectKind effect, float radius)
        {
            return new DefaultRuleSpec(
                "WEAPON_" + weaponKey + "_MK2",
                "COMPONENT_" + weaponKey + "_MK2_CLIP_" + clipKind,
                ammo,
                effect,
                radius,
                0.0f,
                0.0f);
        }

        /// <summary>
        /// Same naming with the clip kind fixed to EXPLOSIVE. The two distances are squared, so the
        /// pump shotgun's 49 and 6400 stand for distances of 7 and 80.
        /// </summary>
        private static DefaultRuleSpec Mk2Explosive(string weaponKey, string ammo, float radius, float nearVictimDistanceSq, float fallbackImpactDistanceSq)
        {
            return new DefaultRuleSpec(
                "WEAPON_" + weaponKey + "_MK2",
                "COMPONENT_" + weaponKey + "_MK2_CLIP_EXPLOSIVE",
                ammo,
                EffectKind.Explosive,
                radius,
                nearVictimDistanceSq,
                fallbackImpactDistanceSq);
        }
    }

    /// <summary>
    /// One table row, whose properties are set only by the constructor.
    /// </summary>
    internal sealed class DefaultRuleSpec
    {
        public DefaultRuleSpec(string weapon, string component, string ammo, EffectKind effect, float radius, float nearVictimDistanceSq, float fallbackImpactDistanceSq)
        {
            Weapon = weapon;
            Component = component;
            Ammo = ammo;
            Effect = effect;
            Radius = radius;
            NearVictimDistanceSq = nearVictimDistanceSq;
            FallbackImpactDistanceSq = fallbackImpactDistanceSq;
        }

        public string Weapon { get; private set; }
        public string Component { get; private set; }
        public string Ammo { get; private set; }
        public EffectKind Effect { get; private set; }
        public float Radius { get; private set; }
        public float NearVictimDistanceSq { get; private set; }
        public float FallbackImpactDistanceSq { get; private set; }

        public WorkingMk2RuleConfig ToRule()
        {
            WorkingMk2RuleConfig rule = new WorkingMk2RuleConfig();
            rule.Weapon = Weapon;
            rule.Component = Component;
            rule.Ammo = Ammo;
            rule.Effect = Effect;
            rule.Radius = Radius;
            // Only explosive rules get an ExplosiveRuleConfig. For every other kind it is null and
            // the two distances are dropped.
            rule.Explosive = Effect == EffectKind.Explosive ? new ExplosiveRuleConfig
            {
                NearVictimDistanceSq = NearVictimDistanceSq,
                FallbackImpactDistanceSq = FallbackImpactDistanceSq
            } : null;
            return rule;
        }
    }

    /// <summary>
    /// Mk2Effects.TryHandle handles Normal with only the headshot bonus, and no default rule in the
    /// table uses it.
    /// </summary>
    public enum EffectKind
    {
        Explosive,
        HollowPoint,
        ArmorPiercing,
        Incendiary,
        FullMetalJacket,
        Normal
    }
}
