// Stand-in for the native-call part of the maker's Alloc8orStandardNatives library (Unified64,
// UnifiedNative, GameFamily, the build it reports), written from what the mod calls. Each native
// hash dispatches to the stand-in game's own implementation on the world model in GameHost.cs.
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace Alloc8orStandardNatives
{
    /// <summary>A 64-bit native hash.</summary>
    public readonly struct Unified64
    {
        public Unified64(ulong value)
        {
            Value = value;
        }

        public ulong Value { get; }

        public static explicit operator Unified64(long value) => new Unified64(unchecked((ulong)value));

        public override string ToString() => "0x" + Value.ToString("X16");
    }

    public enum GameFamily
    {
        Unknown,
        Legacy,
        Enhanced
    }

    public sealed class GameBuild
    {
        public GameBuild(GameFamily family, string version)
        {
            Family = family;
            Version = version;
        }

        public GameFamily Family { get; }
        public string Version { get; }

        public override string ToString() => Family + " " + Version;
    }

    public static class UnifiedNative
    {
        public static GameBuild CurrentBuild => GameHost.Build;

        /// <summary>The game's joaat hash: Jenkins one-at-a-time over the lower-cased name.</summary>
        public static uint HashOf(string name)
        {
            uint hash = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return hash;
        }

        public static void Call(Unified64 hash, params object[] args) => Invoke(hash, args);

        public static T Call<T>(Unified64 hash, params object[] args) => (T)Invoke(hash, args);

        private static object Invoke(Unified64 hash, object[] args)
        {
            if (!Natives.TryGetValue(hash.Value, out Func<object[], object> native))
                throw new InvalidOperationException("The stand-in game has no native " + hash + ".");
            return native(args);
        }

        private static Entity E(object handle) =>
            Entity.FromHandle(Convert.ToInt32(handle)) ?? throw new ArgumentException("No entity has the handle " + handle + ".");
        private static Ped P(object handle) => (Ped)E(handle);
        private static Vehicle V(object handle) => (Vehicle)E(handle);
        private static int I(object value) => Convert.ToInt32(value);
        private static uint U(object value) => Convert.ToUInt32(value);
        private static float F(object value) => Convert.ToSingle(value);

        private static object Fill(object argument, bool found, object result)
        {
            if (found) ((OutputArgument)argument).SetResult(result);
            return found;
        }

        /// <summary>
        /// GET_WORLD_POSITION_OF_ENTITY_BONE here adds a fixed offset to the entity's position and
        /// ignores its heading and pose, unlike the game, where bone positions follow the ped's
        /// rotation and animation. GET_PED_BONE_INDEX returns an index into this stub's three-bone
        /// table, not the game's skeleton.
        /// </summary>
        private static readonly Dictionary<ulong, Func<object[], object>> Natives = new Dictionary<ulong, Func<object[], object>>
        {
            // HAS_PED_GOT_WEAPON(ped, weaponHash, p2)
            [0x8DECB02F88F428BC] = a => P(a[0]).Weapons.ContainsKey(U(a[1])),
            // HAS_PED_GOT_WEAPON_COMPONENT(ped, weaponHash, componentHash)
            [0xC593212475FAE340] = a => P(a[0]).Weapons.TryGetValue(U(a[1]), out HashSet<uint> fitted) && fitted.Contains(U(a[2])),
            // GET_SELECTED_PED_WEAPON(ped)
            [0x0A6DB4965674D243] = a => P(a[0]).SelectedWeapon,
            // IS_PED_SHOOTING(ped)
            [0x34616828CD07F1A1] = a => P(a[0]).FiredThisFrame,
            // HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY(entity, damager, p2)
            [0xC86D67D52A707CF8] = a => E(a[0]).LastDamager != 0 && E(a[0]).LastDamager == I(a[1]),
            // HAS_ENTITY_BEEN_DAMAGED_BY_WEAPON(entity, weaponHash, weaponType)
            [0x131D401334815E94] = a => E(a[0]).LastDamageWeapon != 0 && E(a[0]).LastDamageWeapon == U(a[1]),
            // CLEAR_ENTITY_LAST_DAMAGE_ENTITY(entity)
            [0xA72CD9CA74A5ECBA] = a => E(a[0]).LastDamager = 0,
            // CLEAR_ENTITY_LAST_WEAPON_DAMAGE(entity)
            [0xAC678E40BE7C74D2] = a => E(a[0]).LastDamageWeapon = 0,
            // GET_PED_LAST_WEAPON_IMPACT_COORD(ped, out coords)
            [0x6C4D0409BA1A2BC2] = a => Fill(a[1], P(a[0]).LastImpact.HasValue, P(a[0]).LastImpact),
            // GET_PED_LAST_DAMAGE_BONE(ped, out boneId)
            [0xD75960F6BD9EA49C] = a => Fill(a[1], P(a[0]).LastDamagedBone != 0, P(a[0]).LastDamagedBone),
            // GET_PED_BONE_INDEX(ped, boneId)
            [0x3F428D08BE5AAE31] = a => { P(a[0]); return Array.FindIndex(Ped.Bones, b => b.Id == I(a[1])); },
            // GET_WORLD_POSITION_OF_ENTITY_BONE(entity, boneIndex)
            [0x44A8FCB8ED227738] = a => E(a[0]).Position + Ped.Bones[I(a[1])].Offset,
            // GET_ENTITY_COORDS(entity, alive)
            [0x3FEF770D40960D5A] = a => E(a[0]).Position,
            // GET_PED_ARMOUR(ped)
            [0x9483AF821605B1D8] = a => P(a[0]).Armor,
            // GET_ENTITY_HEALTH(entity)
            [0xEEF059FAD016D209] = a => E(a[0]).Health,
            // GET_ENTITY_MAX_HEALTH(entity)
            [0x15D757606D170C3C] = a => E(a[0]).MaxHealth,
            // SET_ENTITY_HEALTH(entity, health, instigator, weaponHash)
            [0x6B76DC1F3AE6E6A3] = a => E(a[0]).Health = I(a[1]),
            // APPLY_DAMAGE_TO_PED(ped, damage, armorFirst)
            [0x697157CED63F18D4] = a => { P(a[0]).TakeDamage(I(a[1]), (bool)a[2]); return null; },
            // ADD_ARMOUR_TO_PED(ped, amount)
            [0x5BA652A0CD14DF2F] = a => P(a[0]).Armor += I(a[1]),
            // SET_PED_ARMOUR(ped, amount)
            [0xCEA04D83135264CC] = a => P(a[0]).Armor = I(a[1]),
            // GET_VEHICLE_BODY_HEALTH(vehicle)
            [0xF271147EB7B40F12] = a => V(a[0]).BodyHealth,
            // GET_VEHICLE_ENGINE_HEALTH(vehicle)
            [0xC45D23BAF168AAB8] = a => V(a[0]).EngineHealth,
            // SET_VEHICLE_BODY_HEALTH(vehicle, value)
            [0xB77D05AC8C78AADB] = a => V(a[0]).BodyHealth = F(a[1]),
            // SET_VEHICLE_ENGINE_HEALTH(vehicle, value)
            [0x45F6D8EEF34ABEF1] = a => V(a[0]).EngineHealth = F(a[1]),
            // IS_VEHICLE_WINDOW_INTACT(vehicle, windowIndex)
            [0x46E571A0E20D01F1] = a => V(a[0]).Windows[I(a[1])],
            // SMASH_VEHICLE_WINDOW(vehicle, windowIndex)
            [0x9E5B5E4D2CCD2259] = a => V(a[0]).Windows[I(a[1])] = false,
            // START_ENTITY_FIRE(entity): the fire's id, here the entity's handle
            [0xF6A9D9708F6F23DF] = a => { E(a[0]).IsOnFire = true; return I(a[0]); },
            // STOP_ENTITY_FIRE(entity)
            [0x7F0DD2EBBB651AFF] = a => E(a[0]).IsOnFire = false,
            // IS_ENTITY_ON_FIRE(entity)
            [0x28D3FED7190D3A0B] = a => E(a[0]).IsOnFire,
            // ADD_OWNED_EXPLOSION(ped, x, y, z, explosionType, damageScale, isAudible, isInvisible, cameraShake)
            [0x172AA1B624FA1013] = a => { GameHost.RecordExplosion(new Vector3(F(a[1]), F(a[2]), F(a[3])), P(a[0])); return null; }
        };
    }
}
