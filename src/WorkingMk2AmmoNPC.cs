/*
 * Tracks other peds that fire weapons and routes their shots to the effect handler. Work happens
 * on a polling schedule: every ScanIntervalMs it rescans all peds to register shooters, snapshots
 * armour and health for every ped and body, engine and health for every vehicle, then prunes
 * handles that no longer exist. Every tick it walks the tracked shooters and resolves a rule for
 * each. The rule comes from a configured weapon and component pair, or is a generated headshot
 * rule for plain weapons. A detected shot opens a short pending window, and pending shots are
 * passed to Mk2Effects.TryHandle. ApplyConfig replaces the enabled flag, headshot settings and
 * rule array together.
 */
using System;
using System.Collections.Generic;
using Alloc8orStandardNatives;
using GTA;
using GTA.Math;

namespace WorkingMk2AmmoForNPC
{
    public sealed class WorkingMk2AmmoNPC : Script
    {
        /// <summary>
        /// Used by IsDuplicateExplosion: an explosion counts as a repeat only if it comes at most
        /// this many milliseconds after the last recorded one.
        /// </summary>
        public const int ExplosionCooldownMs = 20;
        /// <summary>
        /// Squared distance, so 0.0001 means positions less than 0.01 units apart are treated as
        /// the same explosion point.
        /// </summary>
        public const float LastExplosionMinDistanceSq = 0.0001f;
        public const float PlayerCoverVehicleSearchRadius = 18.0f;
        public const float PlayerNearCoverVehicleMaxDistanceSq = 100.0f;
        public const int IncendiaryIgniteDelayMs = 0;
        /// <summary>
        /// Used by IncendiaryState.RegisterHit: a hit arriving more than 1600 ms after the previous
        /// hit starts a new pending run instead of extending the old one.
        /// </summary>
        public const int IncendiaryPendingWindowMs = 1600;
        public const int IncendiaryKeepAliveMs = 10000;
        public const int IncendiaryRefreshIntervalMs = 250;
        public const int IncendiaryIgniteChancePercent = 35;
        public const float FmjVehicleMultiplier = 2.0f;
        public const float HeadshotDefaultMultiplier = 1000.0f;
        /// <summary>
        /// Fallback scan radius for generated normal-ammo rules and headshot config whenever the
        /// configured radius is zero or negative.
        /// </summary>
        public const float HeadshotNormalAmmoDefaultRadius = 90.0f;
        /// <summary>
        /// Fallback head anchor radius when the configured one is zero or negative;
        /// HeadAnchorRadiusSq turns the 0.30 default into 0.09.
        /// </summary>
        public const float HeadshotDefaultHeadAnchorRadius = 0.30f;

        /// <summary>
        /// The full-world rescan, snapshot refresh and prune run at most once per 200 ms, while
        /// shot processing runs on every tick.
        /// </summary>
        private const int ScanIntervalMs = 200;
        /// <summary>
        /// BeginShot ignores shots from the same shooter that come less than 65 ms after its last
        /// accepted shot, so consecutive shooting frames do not keep restarting the window.
        /// </summary>
        private const int MinShotIntervalMs = 65;
        /// <summary>
        /// A pending shot stays eligible for handling for 650 ms after it was accepted.
        /// </summary>
        private const int PendingShotLifetimeMs = 650;
        /// <summary>
        /// With a zero delay, CanFallback is true from the very tick the shot was accepted.
        /// </summary>
        private const int ImpactFallbackDelayMs = 0;

        /// <summary>
        /// Game time of the next scan; the constructor seeds it one interval ahead, so the first
        /// scan waits 200 ms after startup.
        /// </summary>
        private int _nextScanAt;

        /// <summary>
        /// Last armour and health per ped handle; PedDamageSnapshot compares against these to
        /// compute losses.
        /// </summary>
        internal Dictionary<int, VictimVitals> Victims
        {
            get { return _victims; }
        }

        /// <summary>
        /// Keyed by ped handle; Cleanup drops entries whose ped no longer exists.
        /// </summary>
        internal Dictionary<int, IncendiaryState> Fires
        {
            get { return _fires; }
        }

        /// <summary>
        /// Last body, engine and entity health per vehicle handle; VehicleDamageSnapshot reads
        /// these as the previous values.
        /// </summary>
        internal Dictionary<int, VehicleVitals> Vehicles
        {
            get { return _vehicles; }
        }

        internal HeadshotRuntimeConfig Headshot
        {
            get { return _headshot; }
        }

        /// <summary>
        /// Ped handles with per-shooter shot timing. ScanShooters adds entries without resetting
        /// existing ones; ProcessShooters and Cleanup remove them.
        /// </summary>
        private readonly Dictionary<int, ShooterState> _shooters =
            new Dictionary<int, ShooterState>();
        private readonly Dictionary<int, VictimVitals> _victims =
            new Dictionary<int, VictimVitals>();
        private readonly Dictionary<int, IncendiaryState> _fires =
            new Dictionary<int, IncendiaryState>();
        private readonly Dictionary<int, VehicleVitals> _vehicles =
            new Dictionary<int, VehicleVitals>();
        /// <summary>
        /// Starts empty and is replaced as a whole by ApplyConfig, never edited in place.
        /// </summary>
        private RuntimeRule[] _rules = Array.Empty<RuntimeRule>();
        /// <summary>
        /// Stays Disabled until a config with a headshot section is applied.
        /// </summary>
        private HeadshotRuntimeConfig _headshot = HeadshotRuntimeConfig.Disabled;
        private bool _enabled = true;

        /// <summary>
        /// The game family is checked first, so an unsupported build throws before any config is
        /// loaded or the tick handler is attached. Interval 0 lets Tick run on every script update.
        /// </summary>
        public WorkingMk2AmmoNPC()
        {
            EnsureSupportedGame();
            OptionalConfigBridge.ApplyDefaultThenTryLoad(
                new WorkingMk2AmmoConfigModule(this));

            Interval = 0;
            Tick += OnTick;
            _nextScanAt = Game.GameTime + ScanIntervalMs;
        }

        private static void EnsureSupportedGame()
        {
            var build = UnifiedNative.CurrentBuild;
            if (build.Family != GameFamily.Legacy &&
                build.Family != GameFamily.Enhanced)
            {
                throw new NotSupportedException(
                    "WorkingMk2AmmoForNPC requires GTA V Legacy or Enhanced but current game is " +
                    build + ".");
            }
        }

        /// <summary>
        /// A null config disables the script, sets headshot to Disabled and leaves an empty rule
        /// array, because Create returns an empty array for null.
        /// </summary>
        internal void ApplyConfig(WorkingMk2AmmoConfig config)
        {
            _enabled = config != null && config.Enabled;
            _headshot = HeadshotRuntimeConfig.From(
                config == null ? null : config.Headshot);
            _rules = RuntimeRuleFactory.Create(config);
        }

        private void OnTick(object sender, EventArgs e)
        {
            // Nothing can apply when the script is disabled, or when there are no configured rules
            // and normal-ammo headshots are off. For example, headshots enabled with
            // IncludeNormalAmmo false and no rules still exits here.
            if (!_enabled || (_rules.Length == 0 && !_headshot.IncludeNormalAmmo))
            {
                return;
            }

            var player = Game.Player == null ? null : Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return;
            }

            int now = Game.GameTime;
            if (now >= _nextScanAt)
            {
                ScanShooters(player);
                RefreshSnapshots();
                Cleanup();
                _nextScanAt = now + ScanIntervalMs;
            }

            // Runs after the optional scan, so shooters added by this tick's scan are processed in
            // the same tick.
            ProcessShooters(player, now);
            Mk2Effects.UpdateIncendiary(this, now);
        }

        /// <summary>
        /// Registers a ped only if it passes the validity check and either carries a configured
        /// weapon component or qualifies for normal-ammo headshots. Existing entries keep their
        /// ShooterState.
        /// </summary>
        private void ScanShooters(Ped player)
        {
            var peds = World.GetAllPeds();
            for (int i = 0; i < peds.Length; i++)
            {
                var ped = peds[i];
                if (!N.IsValidNpc(ped, player))
                {
                    continue;
                }

                if (!HasAnySpecialComponent(ped) &&
                    !ShouldTrackNormalAmmoHeadshot(ped))
                {
                    continue;
                }

                if (!_shooters.ContainsKey(ped.Handle))
                {
                    _shooters.Add(ped.Handle, new ShooterState());
                }
            }
        }

        /// <summary>
        /// Removals are collected and applied after the loop because a Dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        private void ProcessShooters(Ped player, int now)
        {
            List<int> remove = null;
            foreach (var pair in _shooters)
            {
                var ped = N.Ped(pair.Key);
                RuntimeRule rule;
                // A shooter that fails the check or no longer resolves a rule is dropped; a later
                // scan can add it again with fresh state.
                if (!N.IsValidNpc(ped, player) || !TryGetRule(ped, out rule))
                {
                    if (remove == null)
                    {
                        remove = new List<int>();
                    }
                    remove.Add(pair.Key);
                    continue;
                }

                var state = pair.Value;
                // BeginShot itself applies the minimum shot interval, so calling it on every
                // shooting frame is expected.
                if (N.IsShooting(ped))
                {
                    state.BeginShot(now, MinShotIntervalMs,
                        PendingShotLifetimeMs, ImpactFallbackDelayMs);
                }

                // A pending shot is offered to the effect handler on each tick until the handler
                // reports success or the window lapses.
                if (state.HasPending(now) &&
                    !Mk2Effects.TryHandle(this, ped, player, rule, state, now))
                {
                    if (state.Expired(now))
                    {
                        state.Clear();
                    }
                }
            }

            if (remove != null)
            {
                for (int i = 0; i < remove.Count; i++)
                {
                    _shooters.Remove(remove[i]);
                }
            }
        }

        /// <summary>
        /// Checks every configured weapon and component pair whether or not that weapon is
        /// currently selected.
        /// </summary>
        private bool HasAnySpecialComponent(Ped ped)
        {
            for (int i = 0; i < _rules.Length; i++)
            {
                if (N.HasWeaponComponent(ped, _rules[i].WeaponHash,
                    _rules[i].ComponentHash))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Configured rules take priority over the generated headshot rule; among configured rules,
        /// the first match in config order wins.
        /// </summary>
        private bool TryGetRule(Ped ped, out RuntimeRule rule)
        {
            uint selectedWeapon = N.SelectedWeapon(ped);
            if (TryGetConfiguredRule(ped, selectedWeapon, out rule))
            {
                return true;
            }

            return TryGetNormalHeadshotRule(ped, selectedWeapon, out rule);
        }

        /// <summary>
        /// A rule matches only if its weapon is the selected one and the ped has that rule's
        /// component on it.
        /// </summary>
        private bool TryGetConfiguredRule(
            Ped ped,
            uint selectedWeapon,
            out RuntimeRule rule)
        {
            for (int i = 0; i < _rules.Length; i++)
            {
                var candidate = _rules[i];
                if (selectedWeapon == candidate.WeaponHash &&
                    N.HasWeaponComponent(ped, candidate.WeaponHash,
                        candidate.ComponentHash))
                {
                    rule = candidate;
                    return true;
                }
            }

            rule = null;
            return false;
        }

        /// <summary>
        /// A normal rule is built only when the ped owns no configured component at all. A ped
        /// holding a plain weapon while carrying a configured component on another weapon therefore
        /// gets no rule and is removed. Each call allocates a new rule.
        /// </summary>
        private bool TryGetNormalHeadshotRule(
            Ped ped,
            uint selectedWeapon,
            out RuntimeRule rule)
        {
            if (!_headshot.Enabled ||
                !_headshot.IncludeNormalAmmo ||
                selectedWeapon == 0u ||
                HasAnySpecialComponent(ped))
            {
                rule = null;
                return false;
            }

            rule = RuntimeRuleFactory.CreateNormalHeadshotRule(
                selectedWeapon,
                _headshot.NormalAmmoScanRadius);
            return true;
        }

        /// <summary>
        /// Omits the HasAnySpecialComponent test that TryGetNormalHeadshotRule applies.
        /// ScanShooters only reaches this call after that test has already failed, so both paths
        /// agree.
        /// </summary>
        private bool ShouldTrackNormalAmmoHeadshot(Ped ped)
        {
            return _headshot.Enabled &&
                _headshot.IncludeNormalAmmo &&
                N.SelectedWeapon(ped) != 0u;
        }

        /// <summary>
        /// Overwrites snapshots for every ped and vehicle in the world, so each later damage delta
        /// measures change since the last scan or the last explicit Touch call.
        /// </summary>
        private void RefreshSnapshots()
        {
            var peds = World.GetAllPeds();
            for (int i = 0; i < peds.Length; i++)
            {
                TouchVictim(peds[i]);
            }

            var vehicles = World.GetAllVehicles();
            for (int i = 0; i < vehicles.Length; i++)
            {
                TouchVehicle(vehicles[i]);
            }
        }

        /// <summary>
        /// Replaces the entry rather than updating it, so a caller that touches a ped after
        /// applying an effect resets that ped's baseline.
        /// </summary>
        internal void TouchVictim(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }

            _victims[ped.Handle] = new VictimVitals(N.Armour(ped), N.Health(ped.Handle));
        }

        internal void TouchVehicle(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return;
            }

            _vehicles[vehicle.Handle] = new VehicleVitals(
                N.VehicleBody(vehicle.Handle),
                N.VehicleEngine(vehicle.Handle),
                N.Health(vehicle.Handle));
        }

        /// <summary>
        /// Shooters are also dropped when dead. Victim and fire entries survive for dead peds that
        /// still exist, so damage and fire state remain readable for them.
        /// </summary>
        private void Cleanup()
        {
            Prune(_shooters, h => { var p = N.Ped(h); return p == null || !p.Exists() || p.IsDead; });
            Prune(_victims, h => { var p = N.Ped(h); return p == null || !p.Exists(); });
            Prune(_fires, h => { var p = N.Ped(h); return p == null || !p.Exists(); });
            Prune(_vehicles, h => { var v = N.Vehicle(h); return v == null || !v.Exists(); });
        }

        /// <summary>
        /// The predicate returns true for handles to remove; keys are collected first for the same
        /// enumeration reason as in ProcessShooters.
        /// </summary>
        private static void Prune<T>(Dictionary<int, T> dict, Predicate<int> remove)
            where T : class
        {
            if (dict.Count == 0) return;
            List<int> list = null;
            foreach (var pair in dict)
            {
                if (remove(pair.Key))
                {
                    if (list == null) list = new List<int>();
                    list.Add(pair.Key);
                }
            }
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++) dict.Remove(list[i]);
            }
        }
    }

    /// <summary>
    /// Resolved form of one configured rule: names are already hashed and explosive distances are
    /// flattened to zeros when absent.
    /// </summary>
    internal sealed class RuntimeRule
    {
        public EffectKind Kind;
        public uint WeaponHash;
        public uint ComponentHash;
        public uint SpecialAmmoHash;
        public float Radius;
        public float NearVictimDistanceSq;
        public float FallbackImpactDistanceSq;
    }

    internal static class RuntimeRuleFactory
    {
        /// <summary>
        /// Produces one runtime rule per config entry in the same order, which sets the match
        /// priority in TryGetConfiguredRule.
        /// </summary>
        public static RuntimeRule[] Create(WorkingMk2AmmoConfig config)
        {
            if (config == null || config.Rules == null || config.Rules.Count == 0)
            {
                return new RuntimeRule[0];
            }

            var rules = new RuntimeRule[config.Rules.Count];
            for (int i = 0; i < config.Rules.Count; i++)
            {
                var source = config.Rules[i];
                rules[i] = new RuntimeRule
                {
                    Kind = source.Effect,
                    WeaponHash = UnifiedNative.HashOf(source.Weapon),
                    ComponentHash = UnifiedNative.HashOf(source.Component),
                    SpecialAmmoHash = UnifiedNative.HashOf(source.Ammo),
                    Radius = source.Radius,
                    NearVictimDistanceSq = source.Explosive == null
                        ? 0f
                        : source.Explosive.NearVictimDistanceSq,
                    FallbackImpactDistanceSq = source.Explosive == null
                        ? 0f
                        : source.Explosive.FallbackImpactDistanceSq
                };
            }

            return rules;
        }

        /// <summary>
        /// Uses zero component and ammo hashes; a non-positive radius falls back to the 90 default.
        /// </summary>
        public static RuntimeRule CreateNormalHeadshotRule(uint weaponHash, float radius)
        {
            return new RuntimeRule
            {
                Kind = EffectKind.Normal,
                WeaponHash = weaponHash,
                ComponentHash = 0u,
                SpecialAmmoHash = 0u,
                Radius = radius > 0f ? radius : WorkingMk2AmmoNPC.HeadshotNormalAmmoDefaultRadius,
                NearVictimDistanceSq = 0f,
                FallbackImpactDistanceSq = 0f
            };
        }
    }

    /// <summary>
    /// Immutable headshot settings. From substitutes defaults for non-positive or zero values, and
    /// the constructor clamps the multiplier to at least 1. For example, a configured multiplier of
    /// 0 becomes 1000, while 0.5 passes From unchanged and is raised to 1 here.
    /// </summary>
    internal sealed class HeadshotRuntimeConfig
    {
        /// <summary>
        /// Used whenever the configured head bone id is 0.
        /// </summary>
        public const int DefaultHeadBoneId = 31086;

        private HeadshotRuntimeConfig(
            bool enabled,
            float multiplier,
            bool includeNormalAmmo,
            float normalAmmoScanRadius,
            int headBoneId,
            bool enableHeadAnchorFallback,
            float headAnchorRadius)
        {
            Enabled = enabled;
            Multiplier = multiplier < 1f ? 1f : multiplier;
            IncludeNormalAmmo = includeNormalAmmo;
            NormalAmmoScanRadius = normalAmmoScanRadius > 0f
                ? normalAmmoScanRadius
                : WorkingMk2AmmoNPC.HeadshotNormalAmmoDefaultRadius;
            HeadBoneId = headBoneId != 0 ? headBoneId : DefaultHeadBoneId;
            EnableHeadAnchorFallback = enableHeadAnchorFallback;
            HeadAnchorRadius = headAnchorRadius > 0f
                ? headAnchorRadius
                : WorkingMk2AmmoNPC.HeadshotDefaultHeadAnchorRadius;
        }

        public bool Enabled { get; private set; }
        public float Multiplier { get; private set; }
        public bool IncludeNormalAmmo { get; private set; }
        public float NormalAmmoScanRadius { get; private set; }
        public int HeadBoneId { get; private set; }
        public bool EnableHeadAnchorFallback { get; private set; }
        public float HeadAnchorRadius { get; private set; }

        /// <summary>
        /// Squared so it can be compared directly with squared distances without a square root.
        /// </summary>
        public float HeadAnchorRadiusSq
        {
            get { return HeadAnchorRadius * HeadAnchorRadius; }
        }

        /// <summary>
        /// Keeps the default numbers but turns both Enabled and IncludeNormalAmmo off, so no
        /// headshot rules are generated.
        /// </summary>
        public static readonly HeadshotRuntimeConfig Disabled =
            new HeadshotRuntimeConfig(
                false,
                WorkingMk2AmmoNPC.HeadshotDefaultMultiplier,
                false,
                WorkingMk2AmmoNPC.HeadshotNormalAmmoDefaultRadius,
                DefaultHeadBoneId,
                true,
                WorkingMk2AmmoNPC.HeadshotDefaultHeadAnchorRadius);

        public static HeadshotRuntimeConfig From(HeadshotRuleConfig config)
        {
            if (config == null)
            {
                return Disabled;
            }

            return new HeadshotRuntimeConfig(
                config.Enabled,
                config.Multiplier <= 0f
                    ? WorkingMk2AmmoNPC.HeadshotDefaultMultiplier
                    : config.Multiplier,
                config.IncludeNormalAmmo,
                config.NormalAmmoScanRadius <= 0f
                    ? WorkingMk2AmmoNPC.HeadshotNormalAmmoDefaultRadius
                    : config.NormalAmmoScanRadius,
                config.HeadBoneId != 0 ? config.HeadBoneId : DefaultHeadBoneId,
                config.EnableHeadAnchorFallback,
                config.HeadAnchorRadius <= 0f
                    ? WorkingMk2AmmoNPC.HeadshotDefaultHeadAnchorRadius
                    : config.HeadAnchorRadius);
        }
    }

    /// <summary>
    /// Immutable armour and health pair stored per ped at snapshot time.
    /// </summary>
    internal sealed class VictimVitals
    {
        public VictimVitals(int armour, int health)
        {
            Armour = armour;
            Health = health;
        }

        public int Armour { get; private set; }
        public int Health { get; private set; }
    }

    internal sealed class VehicleVitals
    {
        public VehicleVitals(float body, float engine, int health)
        {
            Body = body;
            Engine = engine;
            Health = health;
        }

        public float Body { get; private set; }
        public float Engine { get; private set; }
        public int Health { get; private set; }
    }

    /// <summary>
    /// Losses are clamped at zero, so healing or gaining armour counts as no loss. For example,
    /// previous armour 50 and health 200 against current 30 and 210 gives ArmourLoss 20, HealthLoss
    /// 0 and TotalLoss 20.
    /// </summary>
    internal sealed class PedDamageSnapshot
    {
        private PedDamageSnapshot(
            Ped victim,
            VictimVitals previous,
            int currentArmour,
            int currentHealth)
        {
            Victim = victim;
            PreviousArmour = previous.Armour;
            PreviousHealth = previous.Health;
            CurrentArmour = currentArmour;
            CurrentHealth = currentHealth;
            ArmourLoss = Math.Max(0, PreviousArmour - CurrentArmour);
            HealthLoss = Math.Max(0, PreviousHealth - CurrentHealth);
            TotalLoss = ArmourLoss + HealthLoss;
        }

        public Ped Victim { get; private set; }
        public int PreviousArmour { get; private set; }
        public int PreviousHealth { get; private set; }
        public int CurrentArmour { get; private set; }
        public int CurrentHealth { get; private set; }
        public int ArmourLoss { get; private set; }
        public int HealthLoss { get; private set; }
        public int TotalLoss { get; private set; }
        public bool HasDamage { get { return TotalLoss > 0; } }

        /// <summary>
        /// Returns false when no earlier snapshot exists for the ped, for example one that appeared
        /// after the last scan.
        /// </summary>
        public static bool TryCreate(
            WorkingMk2AmmoNPC owner,
            Ped victim,
            out PedDamageSnapshot snapshot)
        {
            snapshot = null;
            if (owner == null || victim == null || !victim.Exists())
            {
                return false;
            }

            VictimVitals previous;
            if (!owner.Victims.TryGetValue(victim.Handle, out previous))
            {
                return false;
            }

            snapshot = new PedDamageSnapshot(
                victim,
                previous,
                N.Armour(victim),
                N.Health(victim.Handle));
            return true;
        }
    }

    /// <summary>
    /// Each of the three values is compared separately and clamped at zero; HasDamage is true if
    /// any of them dropped.
    /// </summary>
    internal sealed class VehicleDamageSnapshot
    {
        private VehicleDamageSnapshot(
            Vehicle vehicle,
            VehicleVitals previous,
            float currentBody,
            float currentEngine,
            int currentHealth)
        {
            Vehicle = vehicle;
            PreviousBody = previous.Body;
            PreviousEngine = previous.Engine;
            PreviousHealth = previous.Health;
            CurrentBody = currentBody;
            CurrentEngine = currentEngine;
            CurrentHealth = currentHealth;
            BodyLoss = Math.Max(0.0f, PreviousBody - CurrentBody);
            EngineLoss = Math.Max(0.0f, PreviousEngine - CurrentEngine);
            EntityHealthLoss = Math.Max(0, PreviousHealth - CurrentHealth);
        }

        public Vehicle Vehicle { get; private set; }
        public float PreviousBody { get; private set; }
        public float PreviousEngine { get; private set; }
        public int PreviousHealth { get; private set; }
        public float CurrentBody { get; private set; }
        public float CurrentEngine { get; private set; }
        public int CurrentHealth { get; private set; }
        public float BodyLoss { get; private set; }
        public float EngineLoss { get; private set; }
        public int EntityHealthLoss { get; private set; }
        public bool HasDamage
        {
            get
            {
                return BodyLoss > 0f || EngineLoss > 0f || EntityHealthLoss > 0;
            }
        }

        /// <summary>
        /// As with peds, this fails when the vehicle has no stored baseline yet.
        /// </summary>
        public static bool TryCreate(
            WorkingMk2AmmoNPC owner,
            Vehicle vehicle,
            out VehicleDamageSnapshot snapshot)
        {
            snapshot = null;
            if (owner == null || vehicle == null || !vehicle.Exists())
            {
                return false;
            }

            VehicleVitals previous;
            if (!owner.Vehicles.TryGetValue(vehicle.Handle, out previous))
            {
                return false;
            }

            snapshot = new VehicleDamageSnapshot(
                vehicle,
                previous,
                N.VehicleBody(vehicle.Handle),
                N.VehicleEngine(vehicle.Handle),
                N.Health(vehicle.Handle));
            return true;
        }
    }

    /// <summary>
    /// Holds one pending shot per shooter; accepting a new shot overwrites the previous window
    /// instead of queueing it.
    /// </summary>
    internal sealed class ShooterState
    {
        private bool _pending;
        private int _lastShotAt;
        private int _pendingUntil;
        private int _fallbackAt;

        private bool _hasExplosion;
        private Vector3 _lastExplosion;
        private int _lastExplosionAt;

        /// <summary>
        /// Example: with the last accepted shot at 960, a call at 1000 is ignored because 40 is
        /// less than 65. A call at 1030 is accepted, giving pending until 1680 and fallback at
        /// 1030.
        /// </summary>
        public void BeginShot(
            int now,
            int minShotIntervalMs,
            int pendingShotLifetimeMs,
            int impactFallbackDelayMs)
        {
            if (now - _lastShotAt < minShotIntervalMs)
            {
                return;
            }

            _lastShotAt = now;
            _pending = true;
            _pendingUntil = now + pendingShotLifetimeMs;
            _fallbackAt = now + impactFallbackDelayMs;
        }

        /// <summary>
        /// Inclusive at _pendingUntil, while Expired uses a strict greater-than, so at any given
        /// time at most one of the two is true.
        /// </summary>
        public bool HasPending(int now)
        {
            return _pending && now <= _pendingUntil;
        }

        public bool Expired(int now)
        {
            return _pending && now > _pendingUntil;
        }

        /// <summary>
        /// True only inside the pending window and at or after the fallback time.
        /// </summary>
        public bool CanFallback(int now)
        {
            return _pending && now >= _fallbackAt && now <= _pendingUntil;
        }

        public void Clear()
        {
            _pending = false;
        }

        /// <summary>
        /// An explosion is a duplicate only if it meets both conditions: it comes within the
        /// cooldown and lies within the minimum distance of the last recorded one.
        /// </summary>
        public bool IsDuplicateExplosion(Vector3 pos, int now)
        {
            if (!_hasExplosion)
            {
                return false;
            }

            if (now - _lastExplosionAt > WorkingMk2AmmoNPC.ExplosionCooldownMs)
            {
                return false;
            }

            return N.DistanceSq(_lastExplosion, pos) < WorkingMk2AmmoNPC.LastExplosionMinDistanceSq;
        }

        /// <summary>
        /// Recording an explosion also ends the pending shot, so the same shot does not trigger
        /// again.
        /// </summary>
        public void RecordExplosion(Vector3 pos, int now)
        {
            _hasExplosion = true;
            _lastExplosion = pos;
            _lastExplosionAt = now;
            _pending = false;
        }
    }

    /// <summary>
    /// A PendingSince of 0 means no hit run is in progress.
    /// </summary>
    internal sealed class IncendiaryState
    {
        public int PendingSince;
        public int LastHitAt;
        public int LastRefreshAt;
        public int IgnitedAt;
        public bool IsIgnited;

        /// <summary>
        /// Example: hits at 1000 and 2000 keep PendingSince at 1000 because the gap is at most 1600
        /// ms. A hit at 4000 comes 2000 ms after the previous one and restarts it at 4000.
        /// </summary>
        public void RegisterHit(int now)
        {
            if (PendingSince == 0 || now - LastHitAt > WorkingMk2AmmoNPC.IncendiaryPendingWindowMs)
            {
                PendingSince = now;
            }

            LastHitAt = now;
        }

        public void MarkIgnited(int now)
        {
            IsIgnited = true;
            IgnitedAt = now;
            LastRefreshAt = now;
        }

        public void ClearPending()
        {
            PendingSince = 0;
            LastHitAt = 0;
        }

        /// <summary>
        /// Resets ignition timing and then the pending run, returning the state to the same values
        /// as a new instance.
        /// </summary>
        public void ClearAll()
        {
            IsIgnited = false;
            IgnitedAt = 0;
            LastRefreshAt = 0;
            ClearPending();
        }
    }
}
