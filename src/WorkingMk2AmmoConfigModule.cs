/*
 * Plugs the Mk2 ammo rule set into the ConfigModuleBase framework: it supplies defaults, a file
 * and addon-folder policy, normalization, merge steps and the final hand-off to the owning
 * WorkingMk2AmmoNPC. Every merge step normalizes its inputs first, so rule lists are validated and
 * de-duplicated before RuleSetMerger combines them. The primary document is merged over the
 * defaults, addon packs are then folded in by their DataMethod, and Apply normalizes once more
 * before calling the owner's ApplyConfig.
 */
using System.Collections.Generic;
using System.Reflection;
using Alloc8orStandardNatives;

namespace WorkingMk2AmmoForNPC
{
internal sealed class WorkingMk2AmmoConfigModule : ConfigModuleBase<WorkingMk2AmmoConfig>
{
    /// <summary>
    /// Built once and used only as the fallback source for explosive settings during rule
    /// normalization.
    /// </summary>
    private static readonly List<WorkingMk2RuleConfig> CanonicalRules = DefaultRuleCatalog.CreateRules();
    private readonly WorkingMk2AmmoNPC _owner;

    public WorkingMk2AmmoConfigModule(WorkingMk2AmmoNPC owner) : base("WorkingMk2AmmoForNPC", "Mk2AmmoRuleSet", CreatePolicy()) { _owner = owner; }
    public override Assembly ModuleAssembly => typeof(WorkingMk2AmmoNPC).Assembly;
    public override System.Type AddonType => typeof(WorkingMk2AddonPack);
    public override string AddonDataType => PrimaryDataType;

    private static ParseModifierPolicy CreatePolicy()
    {
        var policy = ParseModifierPolicyFactory.Addonable("WorkingMk2AmmoForNPC.json", "WorkingMk2AmmoAddons", DuplicateRulePolicy.AddonOverrides);
        policy.FilePattern = "*.json"; policy.RecursiveFolderSearch = true; policy.RepairOnInvalid = true; policy.RepairOnMissingFields = true; policy.RemoveUnknownFields = true; policy.MergeMode = MergeMode.UpsertByIdentity;
        return policy;
    }

    public override WorkingMk2AmmoConfig CreateDefault() => WorkingMk2Defaults.Create();

    /// <summary>
    /// Changes the passed object in place and returns it; only a null config is replaced by fresh
    /// defaults. A Version of 0 or below is stored as 1.
    /// </summary>
    public override WorkingMk2AmmoConfig Normalize(WorkingMk2AmmoConfig config)
    {
        var cfg = config ?? WorkingMk2Defaults.Create();
        ConfigDocumentHeader.Ensure(cfg, PrimaryDataType, ConfigDataMethod.Complete, cfg.Version <= 0 ? 1 : cfg.Version);
        if (string.IsNullOrWhiteSpace(cfg.AddonFolderName)) cfg.AddonFolderName = "WorkingMk2AmmoAddons";
        cfg.Headshot = RuleSetMerger.NormalizeHeadshot(cfg.Headshot);
        cfg.Rules = RuleSetMerger.NormalizeRules(cfg.Rules, CanonicalRules);
        return cfg;
    }

    public override object NormalizeAddon(object addon, object currentConfig)
    {
        // Anything that is not a WorkingMk2AddonPack yields null.
        if (!(addon is WorkingMk2AddonPack pack)) return null;
        ConfigDocumentHeader.Ensure(pack, AddonDataType, NormalizeAddonMethod(pack.DataMethod), pack.Version <= 0 ? 1 : pack.Version);
        pack.Rules = RuleSetMerger.NormalizeRules(pack.Rules, CanonicalRules);
        return pack;
    }

    /// <summary>
    /// Only AppendMissing, OverrideExisting and Complete are kept; any other method falls back to
    /// AppendMissing.
    /// </summary>
    private static ConfigDataMethod NormalizeAddonMethod(ConfigDataMethod method)
    {
        if (method == ConfigDataMethod.AppendMissing || method == ConfigDataMethod.OverrideExisting || method == ConfigDataMethod.Complete) return method;
        return ConfigDataMethod.AppendMissing;
    }

    /// <summary>
    /// Flags and Version come from the primary config, while the folder names fall back to the
    /// defaults when blank. The headshot settings come wholly from the primary config. The rules
    /// start as clones of the defaults, and primary rules then replace matching entries or are
    /// appended.
    /// </summary>
    public override WorkingMk2AmmoConfig MergePrimary(WorkingMk2AmmoConfig defaults, WorkingMk2AmmoConfig primary)
    {
        var d = Normalize(defaults);
        var p = Normalize(primary);
        var result = new WorkingMk2AmmoConfig { DataType = PrimaryDataType, DataMethod = ConfigDataMethod.Complete, Version = p.Version, Enabled = p.Enabled, IsAddonable = p.IsAddonable, IsMultiJsonMod = p.IsMultiJsonMod };
        result.AddonFolderName = string.IsNullOrWhiteSpace(p.AddonFolderName) ? d.AddonFolderName : p.AddonFolderName;
        result.MultiJsonFolderName = string.IsNullOrWhiteSpace(p.MultiJsonFolderName) ? d.MultiJsonFolderName : p.MultiJsonFolderName;
        result.Headshot = RuleSetMerger.NormalizeHeadshot(p.Headshot).Clone();
        result.Rules = RuleSetMerger.CloneRules(d.Rules);
        RuleSetMerger.UpsertInto(result.Rules, p.Rules);
        return result;
    }

    /// <summary>
    /// A missing or empty pack returns the normalized current config unchanged. Otherwise the
    /// pack's rules are merged into that same config's rule list by the pack's DataMethod.
    /// </summary>
    public override object MergeAddon(object current, object addon)
    {
        var cfg = Normalize(current as WorkingMk2AmmoConfig);
        if (!(addon is WorkingMk2AddonPack pack) || pack.Rules == null || pack.Rules.Count == 0) return cfg;
        RuleSetMerger.ApplyAddon(cfg.Rules, pack.Rules, pack.DataMethod);
        return cfg;
    }

    public override void Apply(WorkingMk2AmmoConfig config) => _owner.ApplyConfig(Normalize(config));
}
}
