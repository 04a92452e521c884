// Stand-in for the game itself and for ScriptHookVDotNet's script host: a plain world model of peds
// and vehicles, the game's own bullet hits, and a clock that ticks the constructed scripts frame by
// frame. Explosions and fires are only recorded. This is the host side, for the example and tests.
using System;
using System.Collections.Generic;
using Alloc8orStandardNatives;
using GTA.Math;

namespace GTA
{
    public sealed class Explosion
    {
        internal Explosion(Vector3 position, Ped owner)
        {
            Position = position;
            Owner = owner;
        }

        public Vector3 Position { get; }
        public Ped Owner { get; }
    }

    public static class GameHost
    {
        public const int HeadBone = 31086;
        /// <summary>A bone 0.2 m from the head.</summary>
        public const int NearHeadBone = 39317;
        /// <summary>A bone 0.4 m from the head.</summary>
        public const int SpineBone = 24818;

        internal static readonly List<Entity> Entities = new List<Entity>();
        internal static readonly List<Script> Scripts = new List<Script>();
        private static readonly List<Explosion> ExplosionList = new List<Explosion>();
        private static readonly GameBuild LegacyBuild = new GameBuild(GameFamily.Legacy, "1.0.3586.0");
        private static int _nextHandle = 1;

        public static int GameTime { get; private set; }
        public static Ped PlayerPed { get; private set; }
        public static GameBuild Build { get; set; } = LegacyBuild;
        public static IReadOnlyList<Explosion> Explosions => ExplosionList;

        /// <summary>Empties the world, forgets the scripts and sets the clock to 0 and the build to Legacy.</summary>
        public static void Reset()
        {
            Entities.Clear();
            Scripts.Clear();
            ExplosionList.Clear();
            _nextHandle = 1;
            GameTime = 0;
            PlayerPed = null;
            Build = LegacyBuild;
        }

        public static Ped CreatePlayer(Vector3 position, int health, int armour)
        {
            PlayerPed = CreatePed(position, health, armour);
            return PlayerPed;
        }

        public static Ped CreatePed(Vector3 position, int health, int armour)
        {
            var ped = new Ped(_nextHandle++, position, health, armour);
            Entities.Add(ped);
            return ped;
        }

        public static Vehicle CreateVehicle(Vector3 position)
        {
            var vehicle = new Vehicle(_nextHandle++, position);
            Entities.Add(vehicle);
            return vehicle;
        }

        /// <summary>Gives the ped the weapon with these components fitted and selects it.</summary>
        public static void GiveWeapon(Ped ped, string weapon, params string[] components)
        {
            uint weaponHash = UnifiedNative.HashOf(weapon);
            var fitted = new HashSet<uint>();
            foreach (string component in components) fitted.Add(UnifiedNative.HashOf(component));
            ped.Weapons[weaponHash] = fitted;
            ped.SelectedWeapon = weaponHash;
        }

        /// <summary>The game's own hit on a ped's bone: armour absorbs first, then health.</summary>
        public static void FireAtBone(Ped shooter, Ped target, int boneId, int damage)
        {
            int bone = Array.FindIndex(Ped.Bones, b => b.Id == boneId);
            if (bone < 0) throw new ArgumentException("The ped has no bone " + boneId + ".", nameof(boneId));
            target.TakeDamage(damage, true);
            target.LastDamagedBone = boneId;
            Hit(shooter, target, target.Position + Ped.Bones[bone].Offset);
        }

        /// <summary>The game's own hit on a vehicle: body and engine health each lose the damage.</summary>
        public static void FireAtVehicle(Ped shooter, Vehicle target, int damage)
        {
            target.BodyHealth -= damage;
            target.EngineHealth -= damage;
            Hit(shooter, target, target.Position);
        }

        /// <summary>A shot that hits nothing but the ground at this point.</summary>
        public static void FireAtPoint(Ped shooter, Vector3 point)
        {
            shooter.LastImpact = point;
            shooter.FiredThisFrame = true;
        }

        private static void Hit(Ped shooter, Entity target, Vector3 impact)
        {
            target.LastDamager = shooter.Handle;
            target.LastDamageWeapon = shooter.SelectedWeapon;
            FireAtPoint(shooter, impact);
        }

        /// <summary>
        /// Runs one frame at this game time: shots of the last frame are over, the host's own work
        /// (such as the game's hits) is done, then every script whose interval has passed ticks.
        /// </summary>
        public static void RunFrame(int gameTime, Action beforeTick = null)
        {
            if (gameTime < GameTime) throw new ArgumentOutOfRangeException(nameof(gameTime), "The clock only moves forward.");
            GameTime = gameTime;
            foreach (Entity entity in Entities)
                if (entity is Ped ped) ped.FiredThisFrame = false;
            beforeTick?.Invoke();
            foreach (Script script in Scripts.ToArray()) script.RaiseTick(gameTime);
        }

        internal static void RecordExplosion(Vector3 position, Ped owner) => ExplosionList.Add(new Explosion(position, owner));
    }
}
