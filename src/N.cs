/*
 * Wraps the game natives used by the Mk2 ammo logic in small typed helpers, so callers work with
 * Ped, Vehicle and Vector3 values instead of raw native calls. Every native is reached through
 * UnifiedNative.Call with an identifier from the nested Hashes table. Most query and vehicle or
 * fire helpers catch any exception and return a fixed fallback (0, false, 200, 1000, -1 or
 * Vector3.Zero), so a failed call reads as "nothing found" rather than stopping the caller. The
 * Try helpers chain to turn a ped's last damaged bone into a world position, and a few utilities
 * supply squared distances, rounded-up division and percentage rolls.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using Alloc8orStandardNatives;

namespace WorkingMk2AmmoForNPC
{
internal static class N
{
    /// <summary>
    /// One generator shared by every Roll call; Roll takes a lock on it because System.Random is
    /// not thread-safe.
    /// </summary>
    private static readonly Random Rng = new Random();

    /// <summary>
    /// Passed as the explosion type argument by AddOwnedExplosion.
    /// </summary>
    private const int ExplosionTypeBullet = 18;

    /// <summary>
    /// Native identifiers passed as the first argument to UnifiedNative.Call; they are read-only
    /// and set once when the class is first used.
    /// </summary>
    private static class Hashes
    {
        public static readonly Unified64 HasPedGotWeapon = unchecked((Unified64)(-8220001501650343748L));
        public static readonly Unified64 HasPedGotWeaponComponent = unchecked((Unified64)(-4209984786179366080L));
        public static readonly Unified64 GetSelectedPedWeapon = (Unified64)751455270629331523L;
        public static readonly Unified64 IsPedShooting = (Unified64)3774412487161016737L;
        public static readonly Unified64 HasEntityBeenDamagedByEntity = unchecked((Unified64)(-4004430328424792840L));
        public static readonly Unified64 HasEntityBeenDamagedByWeapon = (Unified64)1377327512274689684L;
        public static readonly Unified64 ClearEntityLastDamageEntity = unchecked((Unified64)(-6400501506836665158L));
        public static readonly Unified64 ClearEntityLastWeaponDamage = unchecked((Unified64)(-6023689567859870510L));
        public static readonly Unified64 GetPedLastWeaponImpactCoord = (Unified64)7803898169126431682L;
        public static readonly Unified64 GetPedLastDamageBone = unchecked((Unified64)(-2929203469768285028L));
        public static readonly Unified64 GetPedBoneIndex = (Unified64)4558360841545231921L;
        public static readonly Unified64 GetWorldPositionOfEntityBone = (Unified64)4947482061849130808L;
        public static readonly Unified64 GetEntityCoords = (Unified64)4607031842625162586L;
        public static readonly Unified64 GetPedArmour = unchecked((Unified64)(-7745153960897039912L));
        public static readonly Unified64 GetEntityHealth = unchecked((Unified64)(-1229383764504292855L));
        public static readonly Unified64 GetEntityMaxHealth = (Unified64)1573822666447981628L;
        public static readonly Unified64 SetEntityHealth = (Unified64)7743618636000454307L;
        public static readonly Unified64 ApplyDamageToPed = (Unified64)7597950592220076244L;
        public static readonly Unified64 AddArmourToPed = (Unified64)6604056754174353199L;
        public static readonly Unified64 SetPedArmour = unchecked((Unified64)(-3557758480262470452L));
        public static readonly Unified64 GetVehicleBodyHealth = unchecked((Unified64)(-976977109682221294L));
        public static readonly Unified64 GetVehicleEngineHealth = unchecked((Unified64)(-4297239183620527432L));
        public static readonly Unified64 SetVehicleBodyHealth = unchecked((Unified64)(-5225013754030675237L));
        public static readonly Unified64 SetVehicleEngineHealth = (Unified64)5041455353683427057L;
        public static readonly Unified64 IsVehicleWindowIntact = (Unified64)5108614288122905073L;
        public static readonly Unified64 SmashVehicleWindow = unchecked((Unified64)(-7035926307279134119L));
        public static readonly Unified64 StartEntityFire = unchecked((Unified64)(-672767591849188385L));
        public static readonly Unified64 StopEntityFire = (Unified64)9155205527417199359L;
        public static readonly Unified64 IsEntityOnFire = (Unified64)2941975181394786827L;
        public static readonly Unified64 AddExplosion = (Unified64)1669324415570677779L;
    }

    // --- Basic Entity Queries ---
    public static Ped Ped(int handle) => Entity.FromHandle(handle) as Ped;
    /// <summary>
    /// Returns null when the handle does not resolve to an entity of the requested type, so callers
    /// must null-check.
    /// </summary>
    public static Vehicle Vehicle(int handle) => Entity.FromHandle(handle) as Vehicle;
    /// <summary>
    /// A null player skips the "not the player" test, so any live, human, non-dead ped passes.
    /// </summary>
    public static bool IsValidNpc(Ped ped, Ped player) => ped != null && ped.Exists() && (player == null || ped.Handle != player.Handle) && !ped.IsDead && ped.IsHuman;

    // --- Weapon Queries ---
    public static bool HasWeaponComponent(Ped ped, uint weaponHash, uint componentHash) => UnifiedNative.Call<bool>(Hashes.HasPedGotWeapon, ped.Handle, weaponHash, false) && UnifiedNative.Call<bool>(Hashes.HasPedGotWeaponComponent, ped.Handle, weaponHash, componentHash);
    public static uint SelectedWeapon(Ped ped) { try { return UnifiedNative.Call<uint>(Hashes.GetSelectedPedWeapon, ped.Handle); } catch { return 0; } }
    public static bool IsShooting(Ped ped) { try { return UnifiedNative.Call<bool>(Hashes.IsPedShooting, ped.Handle); } catch { return false; } }

    // --- Damage & Health ---
    public static bool WasDamagedByWeapon(int victimHandle, int shooterHandle, uint weaponHash) => UnifiedNative.Call<bool>(Hashes.HasEntityBeenDamagedByEntity, victimHandle, shooterHandle, true) && UnifiedNative.Call<bool>(Hashes.HasEntityBeenDamagedByWeapon, victimHandle, weaponHash, 0);
    /// <summary>
    /// Clears both the last damaging entity and the last weapon damage, the two records that
    /// WasDamagedByWeapon reads.
    /// </summary>
    public static void ClearDamage(int entityHandle) { UnifiedNative.Call(Hashes.ClearEntityLastDamageEntity, entityHandle); UnifiedNative.Call(Hashes.ClearEntityLastWeaponDamage, entityHandle); }

    /// <summary>
    /// The native reports through an OutputArgument; the coordinate is read from it only when the
    /// native returns true, and is otherwise reported as Vector3.Zero.
    /// </summary>
    public static bool TryLastImpact(Ped shooter, out Vector3 impact)
    {
        try
        {
            var argument = new OutputArgument();
            bool found = UnifiedNative.Call<bool>(Hashes.GetPedLastWeaponImpactCoord, shooter.Handle, argument);
            impact = found ? argument.GetResult<Vector3>() : Vector3.Zero;
            return found;
        }
        catch
        {
            impact = Vector3.Zero;
            return false;
        }
    }

    /// <summary>
    /// A bone id of 0 counts as "no bone", so a true result always comes with a non-zero id.
    /// </summary>
    public static bool TryLastDamageBoneId(Ped ped, out int boneId)
    {
        boneId = 0;
        if (ped == null || !ped.Exists()) return false;
        try
        {
            var argument = new OutputArgument();
            if (!UnifiedNative.Call<bool>(Hashes.GetPedLastDamageBone, ped.Handle, argument)) return false;
            boneId = argument.GetResult<int>();
            return boneId != 0;
        }
        catch { boneId = 0; return false; }
    }

    /// <summary>
    /// Converts a bone id into the ped's bone index; a negative index from the native counts as
    /// failure and is returned as -1.
    /// </summary>
    public static bool TryPedBoneIndex(Ped ped, int boneId, out int boneIndex)
    {
        boneIndex = -1;
        if (ped == null || !ped.Exists() || boneId == 0) return false;
        try
        {
            boneIndex = UnifiedNative.Call<int>(Hashes.GetPedBoneIndex, ped.Handle, boneId);
            return boneIndex >= 0;
        }
        catch { boneIndex = -1; return false; }
    }

    /// <summary>
    /// The world-position native takes a bone index rather than a bone id, so the id is first
    /// converted through TryPedBoneIndex.
    /// </summary>
    public static bool TryBoneWorldPos(Ped ped, int boneId, out Vector3 pos)
    {
        pos = Vector3.Zero;
        if (!TryPedBoneIndex(ped, boneId, out int boneIndex)) return false;
        try { pos = UnifiedNative.Call<Vector3>(Hashes.GetWorldPositionOfEntityBone, ped.Handle, boneIndex); return true; }
        catch { pos = Vector3.Zero; return false; }
    }

    /// <summary>
    /// Chains the id lookup and the position lookup; if either step fails, pos stays Vector3.Zero
    /// and the result is false.
    /// </summary>
    public static bool TryLastDamageBoneWorldPos(Ped ped, out Vector3 pos)
    {
        pos = Vector3.Zero;
        return TryLastDamageBoneId(ped, out int boneId) && TryBoneWorldPos(ped, boneId, out pos);
    }

    public static Vector3 Coords(int entityHandle) { try { return UnifiedNative.Call<Vector3>(Hashes.GetEntityCoords, entityHandle, true); } catch { return Vector3.Zero; } }
    public static int Armour(Ped ped) { try { return UnifiedNative.Call<int>(Hashes.GetPedArmour, ped.Handle); } catch { return 0; } }
    public static int Health(int entityHandle) { try { return UnifiedNative.Call<int>(Hashes.GetEntityHealth, entityHandle); } catch { return 0; } }
    /// <summary>
    /// Falls back to 200 rather than 0 when the call throws, so a ratio of Health to MaxHealth
    /// never divides by zero on failure.
    /// </summary>
    public static int MaxHealth(int entityHandle) { try { return UnifiedNative.Call<int>(Hashes.GetEntityMaxHealth, entityHandle); } catch { return 200; } }
    /// <summary>
    /// Negative amounts are clamped to 0; this call has no try/catch, so an exception reaches the
    /// caller.
    /// </summary>
    public static void SetHealth(int entityHandle, int amount) { UnifiedNative.Call(Hashes.SetEntityHealth, entityHandle, Math.Max(0, amount), 0, 0); }
    /// <summary>
    /// Zero or negative damage is ignored, as are missing peds.
    /// </summary>
    public static void ApplyDamage(Ped ped, int damage, bool armorFirst) { if (ped != null && ped.Exists() && damage > 0) UnifiedNative.Call(Hashes.ApplyDamageToPed, ped.Handle, damage, armorFirst); }
    /// <summary>
    /// Only an amount of exactly zero is skipped, so a negative amount is still passed to the
    /// native.
    /// </summary>
    public static void AddArmour(Ped ped, int amount) { if (ped != null && ped.Exists() && amount != 0) UnifiedNative.Call(Hashes.AddArmourToPed, ped.Handle, amount); }
    /// <summary>
    /// Clamps to at least 0 before setting.
    /// </summary>
    public static void SetArmour(Ped ped, int amount) { if (ped != null && ped.Exists()) UnifiedNative.Call(Hashes.SetPedArmour, ped.Handle, Math.Max(0, amount)); }

    // --- Vehicle Damage ---
    public static float VehicleBody(int handle) { try { return UnifiedNative.Call<float>(Hashes.GetVehicleBodyHealth, handle); } catch { return 1000; } }
    public static float VehicleEngine(int handle) { try { return UnifiedNative.Call<float>(Hashes.GetVehicleEngineHealth, handle); } catch { return 1000; } }
    public static void SetVehicleBody(int handle, float amount) { try { UnifiedNative.Call(Hashes.SetVehicleBodyHealth, handle, amount); } catch { } }
    public static void SetVehicleEngine(int handle, float amount) { try { UnifiedNative.Call(Hashes.SetVehicleEngineHealth, handle, amount); } catch { } }
    public static bool WindowIntact(int vehicleHandle, int windowIndex) { try { return UnifiedNative.Call<bool>(Hashes.IsVehicleWindowIntact, vehicleHandle, windowIndex); } catch { return false; } }
    public static void SmashWindow(int vehicleHandle, int windowIndex) { try { UnifiedNative.Call(Hashes.SmashVehicleWindow, vehicleHandle, windowIndex); } catch { } }

    // --- Fire ---
    public static int StartFire(int entityHandle) { try { return UnifiedNative.Call<int>(Hashes.StartEntityFire, entityHandle); } catch { return -1; } }
    public static void StopFire(int entityHandle) { try { UnifiedNative.Call(Hashes.StopEntityFire, entityHandle); } catch { } }
    public static bool OnFire(int entityHandle) { try { return UnifiedNative.Call<bool>(Hashes.IsEntityOnFire, entityHandle); } catch { return false; } }

    // --- Explosion ---
    public static void AddOwnedExplosion(Ped shooter, Vector3 pos)
    {
        // The shooter handle is the first argument, followed by the position, ExplosionTypeBullet
        // and a scale of 1f.
        UnifiedNative.Call(Hashes.AddExplosion, shooter.Handle, pos.X, pos.Y, pos.Z, ExplosionTypeBullet, 1f, true, false, 0f);
    }

    // --- Utilities ---
    public static float DistanceSq(Vector3 a, Vector3 b) { float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z; return dx * dx + dy * dy + dz * dz; }
    /// <summary>
    /// Integer division rounded up, valid for non-negative numerators: DivUp(7, 2) = (7 + 1) / 2 =
    /// 4, and DivUp(6, 2) = 7 / 2 = 3. A zero or negative denominator returns 0 instead of
    /// throwing.
    /// </summary>
    public static int DivUp(int numerator, int denominator) => denominator > 0 ? (numerator + denominator - 1) / denominator : 0;
    /// <summary>
    /// Returns true with the given percent chance. Next(0, 100) yields 0 to 99, so Roll(30)
    /// succeeds for the 30 values 0 to 29; values at or below 0 and at or above 100 return without
    /// touching the generator.
    /// </summary>
    public static bool Roll(int percent)
    {
        if (percent <= 0) return false;
        if (percent >= 100) return true;
        lock (Rng) return Rng.Next(0, 100) < percent;
    }
}
}
