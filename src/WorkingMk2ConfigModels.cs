/*
 * Defines the data shapes for the Mk2 ammo configuration: the main document with headshot settings
 * and a rule list, single weapon, component and ammo rules, optional explosive distances, and
 * addon packs that carry extra rules. Rules are matched across documents by IdentityKey, and the
 * Clone methods give the merge code copies it can change without touching the source objects.
 */
using System;
using System.Collections.Generic;
using Alloc8orStandardNatives;

namespace WorkingMk2AmmoForNPC
{
public sealed class WorkingMk2AmmoConfig : ConfigDocumentBase
{
    public WorkingMk2AmmoConfig() : base("Mk2AmmoRuleSet", ConfigDataMethod.Complete, 1) { }
    public bool Enabled { get; set; } = true;
    public string AddonFolderName { get; set; } = "WorkingMk2AmmoAddons";
    public HeadshotRuleConfig Headshot { get; set; } = new HeadshotRuleConfig();
    public List<WorkingMk2RuleConfig> Rules { get; set; } = new List<WorkingMk2RuleConfig>();
    public bool IsAddonable { get; set; }
    public bool IsMultiJsonMod { get; set; }
    public string MultiJsonFolderName { get; set; }
}

/// <summary>
/// The defaults here match the fallbacks that RuleSetMerger.NormalizeHeadshot applies.
/// </summary>
public sealed class HeadshotRuleConfig
{
    public bool Enabled { get; set; } = true;
    public float Multiplier { get; set; } = WorkingMk2AmmoNPC.HeadshotDefaultMultiplier;
    public bool IncludeNormalAmmo { get; set; } = true;
    public float NormalAmmoScanRadius { get; set; } = WorkingMk2AmmoNPC.HeadshotNormalAmmoDefaultRadius;
    public int HeadBoneId { get; set; } = HeadshotRuntimeConfig.DefaultHeadBoneId;
    public bool EnableHeadAnchorFallback { get; set; } = true;
    public float HeadAnchorRadius { get; set; } = WorkingMk2AmmoNPC.HeadshotDefaultHeadAnchorRadius;
    public HeadshotRuleConfig Clone() => new HeadshotRuleConfig { Enabled = Enabled, Multiplier = Multiplier, IncludeNormalAmmo = IncludeNormalAmmo, NormalAmmoScanRadius = NormalAmmoScanRadius, HeadBoneId = HeadBoneId, EnableHeadAnchorFallback = EnableHeadAnchorFallback, HeadAnchorRadius = HeadAnchorRadius };
}

public sealed class WorkingMk2RuleConfig
{
    public string Weapon { get; set; }
    public string Component { get; set; }
    public string Ammo { get; set; }
    public EffectKind Effect { get; set; }
    public float Radius { get; set; }
    public ExplosiveRuleConfig Explosive { get; set; }
    /// <summary>
    /// Built from trimmed, upper-cased weapon, component and ammo plus the effect name. For
    /// example, " abc ", "def", "x" with Explosive gives "ABC|DEF|X|Explosive". Radius and
    /// Explosive are not part of the key, so rules that differ only in those collide.
    /// </summary>
    public string IdentityKey => (Weapon ?? string.Empty).Trim().ToUpperInvariant() + "|" + (Component ?? string.Empty).Trim().ToUpperInvariant() + "|" + (Ammo ?? string.Empty).Trim().ToUpperInvariant() + "|" + Effect.ToString();
    /// <summary>
    /// The Explosive block is copied into a new object; the strings are shared, which is harmless
    /// because strings are immutable.
    /// </summary>
    public WorkingMk2RuleConfig Clone() => new WorkingMk2RuleConfig { Weapon = Weapon, Component = Component, Ammo = Ammo, Effect = Effect, Radius = Radius, Explosive = Explosive?.Clone() };
}

public sealed class ExplosiveRuleConfig
{
    /// <summary>
    /// Both values are squared distances and are compared without taking a square root.
    /// </summary>
    public float NearVictimDistanceSq { get; set; }
    public float FallbackImpactDistanceSq { get; set; }
    public ExplosiveRuleConfig Clone() => new ExplosiveRuleConfig { NearVictimDistanceSq = NearVictimDistanceSq, FallbackImpactDistanceSq = FallbackImpactDistanceSq };
}

public sealed class WorkingMk2AddonPack : ConfigDocumentBase
{
    /// <summary>
    /// Packs default to AppendMissing, so a pack that does not state a method only adds rules whose
    /// keys are missing.
    /// </summary>
    public WorkingMk2AddonPack() : base("Mk2AmmoRuleSet", ConfigDataMethod.AppendMissing, 1) { }
    public string PackId { get; set; }
    public List<WorkingMk2RuleConfig> Rules { get; set; } = new List<WorkingMk2RuleConfig>();
}
}
