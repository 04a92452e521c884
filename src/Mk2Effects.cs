/*
 * Applies ammo effects after a shooter's rule has matched. TryHandle dispatches on rule.Kind. Each
 * handler finds the damaged ped or vehicle through DamageTargetFinder, takes a damage snapshot and
 * adjusts health, armour or vehicle condition, then passes the target to N.ClearDamage and calls
 * state.Clear(). Explosive rounds instead put an owned explosion at a resolved impact point, and
 * ShooterState filters out repeats. Incendiary hits keep per-victim IncendiaryState in
 * owner.Fires, which UpdateIncendiary walks on each call to expire, stop or refresh fires. A true
 * return means a target was found and the hit was handled.
 */
using GTA;
using GTA.Math;
using System;
using System.Collections.Generic;

namespace WorkingMk2AmmoForNPC
{
    internal static class Mk2Effects
    {
        /// <summary>
        /// Returns false when no damaged target is found for the rule, or for a kind not listed
        /// here. Normal ammo gets only the headshot bonus.
        /// </summary>
        public static bool TryHandle(WorkingMk2AmmoNPC owner, Ped shooter, Ped player, RuntimeRule rule, ShooterState state, int now)
        {
            switch (rule.Kind)
            {
                case EffectKind.Explosive:
                    return TryExplosive(owner, shooter, player, rule, state, now);
                case EffectKind.HollowPoint:
                    return TryPedEffect(owner, shooter, player, rule, state, now, ApplyHollowPoint);
                case EffectKind.ArmorPiercing:
                    return TryPedEffect(owner, shooter, player, rule, state, now, ApplyArmorPiercing);
                case EffectKind.Incendiary:
                    return TryPedEffect(owner, shooter, player, rule, state, now, ApplyIncendiary);
                case EffectKind.FullMetalJacket:
                    return TryFullMetalJacket(owner, shooter, player, rule, state, now);
                case EffectKind.Normal:
                    return TryHeadshotOnly(owner, shooter, player, rule, state);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Shared path for the three ped-only kinds; apply receives the owner, the snapshot and the
        /// current time. Clearing, touching the victim and clearing the shooter state run even when
        /// no snapshot could be made, so any found victim makes the method return true.
        /// </summary>
        private static bool TryPedEffect(WorkingMk2AmmoNPC owner, Ped shooter, Ped player, RuntimeRule rule, ShooterState state, int now, Action<WorkingMk2AmmoNPC, PedDamageSnapshot, int> apply)
        {
            Ped victim;
            if (!DamageTargetFinder.TryDamagedPed(shooter, player, rule, out victim))
                return false;

            PedDamageSnapshot snapshot;
            if (PedDamageSnapshot.TryCreate(owner, victim, out snapshot))
            {
                apply(owner, snapshot, now);
                ApplyHeadshotIfEnabled(owner, victim, rule, snapshot);
            }

            N.ClearDamage(victim.Handle);
            owner.TouchVictim(victim);
            state.Clear();
            return true;
        }

/// <summary>
/// Same sequence as TryPedEffect with no ammo effect, leaving only the headshot extra damage.
/// </summary>
private static bool TryHeadshotOnly(WorkingMk2AmmoNPC owner, Ped shooter, Ped player, RuntimeRule rule, ShooterState state)
{
    Ped victim;
    if (!DamageTargetFinder.TryDamagedPed(shooter, player, rule, out victim))
        return false;

    PedDamageSnapshot snapshot;
    if (PedDamageSnapshot.TryCreate(owner, victim, out snapshot))
    {
        ApplyHeadshotIfEnabled(owner, victim, rule, snapshot);
    }

    N.ClearDamage(victim.Handle);
    owner.TouchVictim(victim);
    state.Clear();
    return true;
}

        private static bool TryExplosive(WorkingMk2AmmoNPC owner, Ped shooter, Ped player, RuntimeRule rule, ShooterState state, int now)
        {
            // Vehicles within PlayerCoverVehicleSearchRadius of the player are tried first. Only
            // those whose position is within PlayerNearCoverVehicleMaxDistanceSq of the player
            // count. A hit on such a vehicle detonates before any ped is considered.
            if (player != null && player.Exists())
            {
                Vehicle[] vehicles = World.GetNearbyVehicles(player.Position, WorkingMk2AmmoNPC.PlayerCoverVehicleSearchRadius);
                for (int i = 0; i < vehicles.Length; i++)
                {
                    Vehicle vehicle = vehicles[i];
                    if (vehicle == null || !vehicle.Exists())
                        continue;
                    if (N.DistanceSq(player.Position, vehicle.Position) > WorkingMk2AmmoNPC.PlayerNearCoverVehicleMaxDistanceSq)
                        continue;
                    if (!N.WasDamagedByWeapon(vehicle.Handle, shooter.Handle, rule.WeaponHash))
                        continue;

                    N.ClearDamage(vehicle.Handle);
                    return Detonate(shooter, state, ResolveVehicleImpact(shooter, vehicle), now);
                }
            }

            if (owner == null)
                throw new ArgumentNullException("owner");

            // Order after the player's vehicles: a damaged ped, then any damaged vehicle near the
            // shooter, then the impact fallback.
            Ped victim;
            if (DamageTargetFinder.TryDamagedPed(shooter, player, rule, out victim))
            {
                N.ClearDamage(victim.Handle);
                return Detonate(shooter, state, ResolvePedImpact(shooter, victim, rule), now);
            }

            Vehicle damagedVehicle;
            if (DamageTargetFinder.TryDamagedVehicle(shooter, null, rule, out damagedVehicle))
            {
                N.ClearDamage(damagedVehicle.Handle);
                return Detonate(shooter, state, ResolveVehicleImpact(shooter, damagedVehicle), now);
            }

            Vector3 impact;
            // Last resort when no damaged target is found. Only when state.CanFallback(now) allows
            // it, the shooter's last impact is used if its squared distance from the shooter is at
            // most FallbackImpactDistanceSq. The heavy sniper default of 360000 allows a distance
            // of 600.
            return state.CanFallback(now) && N.TryLastImpact(shooter, out impact) && N.DistanceSq(shooter.Position, impact) <= rule.FallbackImpactDistanceSq && Detonate(shooter, state, impact, now);
        }

        /// <summary>
        /// Returns false without an explosion when ShooterState reports this position and time as a
        /// duplicate. Otherwise it records the explosion so that later calls are compared against
        /// it.
        /// </summary>
        private static bool Detonate(Ped shooter, ShooterState state, Vector3 pos, int now)
        {
            if (state.IsDuplicateExplosion(pos, now))
                return false;
            N.AddOwnedExplosion(shooter, pos);
            state.RecordExplosion(pos, now);
            return true;
        }

        /// <summary>
        /// Prefers the world position of the last damaged bone. Next comes the shooter's last
        /// impact, if it lies within NearVictimDistanceSq of the victim; the pump shotgun default
        /// of 49 means a distance of 7. Otherwise the victim's own coordinates are used.
        /// </summary>
        private static Vector3 ResolvePedImpact(Ped shooter, Ped victim, RuntimeRule rule)
        {
            Vector3 boneCoords;
            if (N.TryLastDamageBoneWorldPos(victim, out boneCoords))
                return boneCoords;

            Vector3 impact;
            if (N.TryLastImpact(shooter, out impact) && N.DistanceSq(impact, N.Coords(victim.Handle)) <= rule.NearVictimDistanceSq)
                return impact;

            return N.Coords(victim.Handle);
        }

        private static Vector3 ResolveVehicleImpact(Ped shooter, Vehicle vehicle)
        {
            Vector3 impact;
            return N.TryLastImpact(shooter, out impact) ? impact : N.Coords(vehicle.Handle);
        }

        /// <summary>
        /// Hands the snapshot's HealthLoss to N.ApplyDamage for a living victim. Nothing happens
        /// when the hit took no health.
        /// </summary>
        private static void ApplyHollowPoint(WorkingMk2AmmoNPC owner, PedDamageSnapshot snapshot, int now)
        {
            if (snapshot == null || snapshot.Victim == null || !snapshot.Victim.Exists() || snapshot.Victim.IsDead)
                return;
            if (snapshot.HealthLoss > 0)
                N.ApplyDamage(snapshot.Victim, snapshot.HealthLoss, false);
        }

        private static void ApplyArmorPiercing(WorkingMk2AmmoNPC owner, PedDamageSnapshot snapshot, int now)
        {
            if (snapshot == null || snapshot.Victim == null || !snapshot.Victim.Exists())
                return;

            Ped victim = snapshot.Victim;
            if (victim.IsDead)
            {
                N.SetArmour(victim, 0);
                return;
            }

            if (!snapshot.HasDamage)
                return;

            // The armour loss is passed to N.ApplyDamage. If the victim is then dead, armour is
            // set to 0 and no refund is made.
            if (snapshot.ArmourLoss > 0)
                N.ApplyDamage(victim, snapshot.ArmourLoss, false);
            if (victim.IsDead)
            {
                N.SetArmour(victim, 0);
                return;
            }

            // Expected armour is PreviousArmour minus N.DivUp(TotalLoss, 5), floored at 0, and
            // only a shortfall is added back. For example, with 50 armour before the hit, a DivUp
            // result of 5 and 30 armour now, the expected value is 45 and the refund is 15.
            int expectedArmour = Math.Max(0, snapshot.PreviousArmour - N.DivUp(snapshot.TotalLoss, 5));
            int currentArmour = N.Armour(victim);
            int refund = expectedArmour - currentArmour;
            if (refund > 0)
                N.AddArmour(victim, refund);
        }

        private static void ApplyIncendiary(WorkingMk2AmmoNPC owner, PedDamageSnapshot snapshot, int now)
        {
            if (owner == null || snapshot == null || snapshot.Victim == null || !snapshot.Victim.Exists() || !snapshot.HasDamage)
                return;

            Ped victim = snapshot.Victim;
            // Ninety percent of the total loss is replayed, rounded half away from zero; a loss of
            // 40 replays 36.
            int replayedLoss = (int)Math.Round(snapshot.TotalLoss * 0.90f, MidpointRounding.AwayFromZero);

            int desiredArmour;
            int desiredHealth;
            // The replayed loss is charged to armour first and the rest to health. With 10 armour,
            // 100 health and a replayed loss of 36, the targets are 0 armour and 74 health.
            if (snapshot.PreviousArmour >= replayedLoss)
            {
                desiredArmour = snapshot.PreviousArmour - replayedLoss;
                desiredHealth = snapshot.PreviousHealth;
            }
            else
            {
                desiredArmour = 0;
                desiredHealth = Math.Max(0, snapshot.PreviousHealth - (replayedLoss - snapshot.PreviousArmour));
            }

            if (!victim.IsDead)
            {
                // Armour is topped up to the target but never reduced, and a dead victim is left
                // alone.
                int currentArmour = N.Armour(victim);
                int missingArmour = desiredArmour - currentArmour;
                if (missingArmour > 0)
                    N.AddArmour(victim, missingArmour);
            }

            int currentHealth = N.Health(victim.Handle);
            // Health is only ever raised here, never lowered, and it is capped at the ped's
            // maximum health; a hit that killed the victim is left as it is.
            if (!victim.IsDead && desiredHealth > currentHealth)
                N.SetHealth(victim.Handle, Math.Min(desiredHealth, N.MaxHealth(victim.Handle)));

            // A victim's fire state is created on its first incendiary hit and kept in
            // owner.Fires, keyed by handle.
            IncendiaryState state;
            if (!owner.Fires.TryGetValue(victim.Handle, out state))
                owner.Fires[victim.Handle] = state = new IncendiaryState();

            state.RegisterHit(now);
            // Ignition needs a state that is not yet ignited, at least IncendiaryIgniteDelayMs
            // since PendingSince, and a successful N.Roll at IncendiaryIgniteChancePercent. The
            // state is marked ignited only if N.OnFire then reports true, so a start that fails
            // can be tried again on a later hit.
            if (state.IsIgnited || now - state.PendingSince < WorkingMk2AmmoNPC.IncendiaryIgniteDelayMs || !N.Roll(WorkingMk2AmmoNPC.IncendiaryIgniteChancePercent))
                return;

            N.StartFire(victim.Handle);
            if (N.OnFire(victim.Handle))
                state.MarkIgnited(now);
        }

        private static void ApplyHeadshotIfEnabled(WorkingMk2AmmoNPC owner, Ped victim, RuntimeRule rule, PedDamageSnapshot snapshot)
        {
            // Explosive rules never get the headshot bonus, and dead victims are skipped.
            if (owner == null || victim == null || !victim.Exists() || victim.IsDead || rule.Kind == EffectKind.Explosive)
                return;

            HeadshotRuntimeConfig headshot = owner.Headshot;
            if (headshot == null || !headshot.Enabled || headshot.Multiplier <= 1.0f || snapshot == null || !snapshot.HasDamage)
                return;

            int damageBoneId;
            if (!HeadshotDetector.TryIsHeadshot(victim, headshot, out damageBoneId))
                return;

            // The extra loss is the total loss times the part of the multiplier above one, rounded
            // half away from zero. A loss of 30 with a multiplier of 2.5 gives 45.
            int extraLoss = (int)Math.Round(snapshot.TotalLoss * (headshot.Multiplier - 1.0f), MidpointRounding.AwayFromZero);
            if (extraLoss > 0)
                N.ApplyDamage(victim, extraLoss, true);
        }

        /// <summary>
        /// Expects to be called repeatedly with the current time. A dead victim's fire is stopped
        /// and its state cleared. A pending state is dropped after IncendiaryPendingWindowMs
        /// without a hit. A fire is stopped IncendiaryKeepAliveMs after ignition. Otherwise a
        /// lapsed fire is restarted no more often than IncendiaryRefreshIntervalMs. Entries stay in
        /// owner.Fires; only their state is cleared.
        /// </summary>
        public static void UpdateIncendiary(WorkingMk2AmmoNPC owner, int now)
        {
            if (owner == null || owner.Fires.Count == 0)
                return;

            foreach (KeyValuePair<int, IncendiaryState> pair in owner.Fires)
            {
                Ped victim = N.Ped(pair.Key);
                IncendiaryState state = pair.Value;
                if (victim == null || !victim.Exists())
                    continue;

                if (victim.IsDead)
                {
                    N.StopFire(victim.Handle);
                    state.ClearAll();
                    continue;
                }

                if (!state.IsIgnited)
                {
                    if (state.PendingSince != 0 && now - state.LastHitAt > WorkingMk2AmmoNPC.IncendiaryPendingWindowMs)
                        state.ClearPending();
                    continue;
                }

                // ClearAll runs only once N.OnFire reports the fire out. Otherwise the stop is
                // tried again on the next call.
                if (now - state.IgnitedAt >= WorkingMk2AmmoNPC.IncendiaryKeepAliveMs)
                {
                    N.StopFire(victim.Handle);
                    if (!N.OnFire(victim.Handle))
                        state.ClearAll();
                    continue;
                }

                // LastRefreshAt moves only when the restart took hold, so a failed restart is
                // retried on the next call rather than after the interval.
                if (!N.OnFire(victim.Handle) && now - state.LastRefreshAt >= WorkingMk2AmmoNPC.IncendiaryRefreshIntervalMs)
                {
                    N.StartFire(victim.Handle);
                    if (N.OnFire(victim.Handle))
                        state.LastRefreshAt = now;
                }
            }
        }

        /// <summary>
        /// A ped hit gets only the headshot bonus. If no ped was hit, the player's current vehicle
        /// is preferred, then any damaged vehicle near the shooter.
        /// </summary>
        private static bool TryFullMetalJacket(WorkingMk2AmmoNPC owner, Ped shooter, Ped player, RuntimeRule rule, ShooterState state, int now)
        {
            if (now < 0)
                throw new ArgumentOutOfRangeException("now", now, "'now' cannot be negative");

            Ped victim;
            if (DamageTargetFinder.TryDamagedPed(shooter, player, rule, out victim))
            {
                PedDamageSnapshot snapshot;
                if (PedDamageSnapshot.TryCreate(owner, victim, out snapshot))
                    ApplyHeadshotIfEnabled(owner, victim, rule, snapshot);

                N.ClearDamage(victim.Handle);
                owner.TouchVictim(victim);
                state.Clear();
                return true;
            }

            Vehicle preferred = player != null && player.Exists() ? player.CurrentVehicle : null;
            Vehicle vehicle;
            if (!DamageTargetFinder.TryDamagedVehicle(shooter, preferred, rule, out vehicle))
                return false;

            ApplyFullMetalJacketToVehicle(owner, vehicle);

            N.ClearDamage(vehicle.Handle);
            owner.TouchVehicle(vehicle);
            state.Clear();
            return true;
        }

        private static void ApplyFullMetalJacketToVehicle(WorkingMk2AmmoNPC owner, Vehicle vehicle)
        {
            VehicleDamageSnapshot snapshot;
            if (!VehicleDamageSnapshot.TryCreate(owner, vehicle, out snapshot))
                return;
            if (!snapshot.HasDamage)
                return;

            if (snapshot.BodyLoss > 0.0f)
            {
                // The extra body loss is the recorded loss times (FmjVehicleMultiplier - 1), and
                // the result is floored at 0. If the multiplier were 2, a body loss of 40 would
                // take another 40.
                float body = Math.Max(0.0f, N.VehicleBody(vehicle.Handle) - snapshot.BodyLoss * (WorkingMk2AmmoNPC.FmjVehicleMultiplier - 1.0f));
                N.SetVehicleBody(vehicle.Handle, body);
            }

            if (snapshot.EngineLoss > 0.0f)
            {
                float engine = N.VehicleEngine(vehicle.Handle) - snapshot.EngineLoss * (WorkingMk2AmmoNPC.FmjVehicleMultiplier - 1.0f);
                N.SetVehicleEngine(vehicle.Handle, engine);
            }

            // Entity health is lowered by the recorded loss again only when neither the body nor
            // the engine recorded a loss.
            if (snapshot.BodyLoss <= 0.0f && snapshot.EngineLoss <= 0.0f && snapshot.EntityHealthLoss > 0)
                N.SetHealth(vehicle.Handle, Math.Max(0, N.Health(vehicle.Handle) - snapshot.EntityHealthLoss));

            // Window indexes 0 through 7 are each passed to N.SmashWindow when N.WindowIntact
            // returns true for them.
            for (int i = 0; i <= 7; i++)
            {
                if (N.WindowIntact(vehicle.Handle, i))
                    N.SmashWindow(vehicle.Handle, i);
            }
        }
    }
}
