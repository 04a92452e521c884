/*
 * Cleans configuration values and merges rule lists keyed by WorkingMk2RuleConfig.IdentityKey,
 * compared case-insensitively. NormalizeRules validates and de-duplicates a raw list, using the
 * default catalog only to fill in missing explosive settings. UpsertInto and ApplyAddon then fold
 * one normalized list into another, cloning each incoming rule so the source lists are never
 * shared with the result.
 */
using System;
using System.Collections.Generic;
using Alloc8orStandardNatives;

namespace WorkingMk2AmmoForNPC
{
internal static class RuleSetMerger
{
    /// <summary>
    /// Works on a clone, so the passed object is never changed. A Multiplier at or below 0 takes
    /// the default; any value still below 1 is then raised to 1. For example, 0.5 becomes 1, while
    /// -2 becomes HeadshotDefaultMultiplier.
    /// </summary>
    public static HeadshotRuleConfig NormalizeHeadshot(HeadshotRuleConfig value)
    {
        var result = value == null ? new HeadshotRuleConfig() : value.Clone();
        if (result.Multiplier <= 0f) result.Multiplier = WorkingMk2AmmoNPC.HeadshotDefaultMultiplier;
        if (result.Multiplier < 1f) result.Multiplier = 1f;
        if (result.NormalAmmoScanRadius <= 0f) result.NormalAmmoScanRadius = WorkingMk2AmmoNPC.HeadshotNormalAmmoDefaultRadius;
        if (result.HeadBoneId == 0) result.HeadBoneId = HeadshotRuntimeConfig.DefaultHeadBoneId;
        if (result.HeadAnchorRadius <= 0f) result.HeadAnchorRadius = WorkingMk2AmmoNPC.HeadshotDefaultHeadAnchorRadius;
        return result;
    }

    /// <summary>
    /// Null input yields an empty list. Invalid rules are dropped, and for duplicate identity keys
    /// only the first occurrence is kept; input order is otherwise preserved.
    /// </summary>
    public static List<WorkingMk2RuleConfig> NormalizeRules(List<WorkingMk2RuleConfig> rules, List<WorkingMk2RuleConfig> defaults)
    {
        var input = rules ?? new List<WorkingMk2RuleConfig>();
        var canonical = IndexByKey(defaults);
        var result = new List<WorkingMk2RuleConfig>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < input.Count; i++)
        {
            var normalized = NormalizeRule(input[i], canonical);
            if (normalized == null || seen.Contains(normalized.IdentityKey)) continue;
            seen.Add(normalized.IdentityKey);
            result.Add(normalized);
        }
        return result;
    }

    /// <summary>
    /// A matching rule replaces the target entry at the same position; a new rule is appended and
    /// indexed at once. If the source itself holds the same key twice, the later one overwrites the
    /// earlier.
    /// </summary>
    public static void UpsertInto(List<WorkingMk2RuleConfig> target, List<WorkingMk2RuleConfig> source)
    {
        var index = IndexOfRules(target);
        for (int i = 0; i < source.Count; i++)
        {
            var rule = source[i].Clone();
            if (index.TryGetValue(rule.IdentityKey, out int existing)) target[existing] = rule;
            else { index[rule.IdentityKey] = target.Count; target.Add(rule); }
        }
    }

    /// <summary>
    /// AppendMissing only adds rules whose key is absent; OverrideExisting only replaces rules
    /// whose key is present; any other method does both. For example, with target [A] and addon
    /// [A', B], these give [A, B], [A'] and [A', B].
    /// </summary>
    public static void ApplyAddon(List<WorkingMk2RuleConfig> target, List<WorkingMk2RuleConfig> addonRules, ConfigDataMethod method)
    {
        var index = IndexOfRules(target);
        for (int i = 0; i < addonRules.Count; i++)
        {
            var rule = addonRules[i].Clone();
            bool exists = index.TryGetValue(rule.IdentityKey, out int existing);
            if (method == ConfigDataMethod.AppendMissing)
            {
                if (!exists) { index[rule.IdentityKey] = target.Count; target.Add(rule); }
                continue;
            }
            if (method == ConfigDataMethod.OverrideExisting)
            {
                if (exists) target[existing] = rule;
                continue;
            }
            if (exists) target[existing] = rule;
            else { index[rule.IdentityKey] = target.Count; target.Add(rule); }
        }
    }

    /// <summary>
    /// Null lists give an empty list, and null entries are skipped.
    /// </summary>
    public static List<WorkingMk2RuleConfig> CloneRules(List<WorkingMk2RuleConfig> rules)
    {
        var result = new List<WorkingMk2RuleConfig>();
        if (rules == null) return result;
        for (int i = 0; i < rules.Count; i++) if (rules[i] != null) result.Add(rules[i].Clone());
        return result;
    }

    /// <summary>
    /// Returns null, which drops the rule, when weapon, component or ammo is blank. Radius defaults
    /// to 50 when not positive. For explosive rules, the rule's own Explosive block wins outright;
    /// the catalog rule with the same key is used only when the rule has none. Each distance that
    /// is not positive then falls back to 49 or 6400.
    /// </summary>
    private static WorkingMk2RuleConfig NormalizeRule(WorkingMk2RuleConfig rule, Dictionary<string, WorkingMk2RuleConfig> canonical)
    {
        if (rule == null) return null;
        var weapon = NormalizeToken(rule.Weapon);
        var component = NormalizeToken(rule.Component);
        var ammo = NormalizeToken(rule.Ammo);
        if (string.IsNullOrWhiteSpace(weapon) || string.IsNullOrWhiteSpace(component) || string.IsNullOrWhiteSpace(ammo)) return null;
        var result = new WorkingMk2RuleConfig { Weapon = weapon, Component = component, Ammo = ammo, Effect = rule.Effect, Radius = rule.Radius > 0f ? rule.Radius : 50f };
        canonical.TryGetValue(result.IdentityKey, out var defaultRule);
        if (result.Effect == EffectKind.Explosive)
        {
            var explosive = rule.Explosive ?? defaultRule?.Explosive;
            result.Explosive = new ExplosiveRuleConfig
            {
                NearVictimDistanceSq = explosive != null && explosive.NearVictimDistanceSq > 0f ? explosive.NearVictimDistanceSq : 49f,
                FallbackImpactDistanceSq = explosive != null && explosive.FallbackImpactDistanceSq > 0f ? explosive.FallbackImpactDistanceSq : 6400f
            };
        }
        else result.Explosive = null;
        return result;
    }

    private static string NormalizeToken(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
    /// <summary>
    /// Blank keys and null rules are skipped, and the first rule for each key wins.
    /// </summary>
    private static Dictionary<string, WorkingMk2RuleConfig> IndexByKey(List<WorkingMk2RuleConfig> rules)
    {
        var result = new Dictionary<string, WorkingMk2RuleConfig>(StringComparer.OrdinalIgnoreCase);
        if (rules == null) return result;
        for (int i = 0; i < rules.Count; i++)
        {
            var rule = rules[i];
            if (rule != null && !string.IsNullOrWhiteSpace(rule.IdentityKey) && !result.ContainsKey(rule.IdentityKey)) result.Add(rule.IdentityKey, rule);
        }
        return result;
    }

    /// <summary>
    /// Maps each key to the position of its first occurrence in the list.
    /// </summary>
    private static Dictionary<string, int> IndexOfRules(List<WorkingMk2RuleConfig> rules)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (rules == null) return result;
        for (int i = 0; i < rules.Count; i++) if (!result.ContainsKey(rules[i].IdentityKey)) result.Add(rules[i].IdentityKey, i);
        return result;
    }
}
}
