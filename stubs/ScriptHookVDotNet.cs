// Stand-in for ScriptHookVDotNet v3's API (namespaces GTA, GTA.Math, GTA.Native): only the members
// the mod calls, plus the world-model state the host side reads. The game behind it is the plain
// world model in GameHost.cs. This is not ScriptHookVDotNet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GTA.Math;

namespace GTA.Math
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        internal float DistanceSq(Vector3 other)
        {
            float dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", X, Y, Z);
    }
}

namespace GTA.Native
{
    public sealed class OutputArgument
    {
        private object _result;

        internal void SetResult(object result) => _result = result;

        public T GetResult<T>() => (T)_result;
    }
}

namespace GTA
{
    /// <summary>
    /// A script the host constructs; the host raises Tick once Interval ms have passed since the
    /// last one (0: every frame).
    /// </summary>
    public abstract class Script
    {
        private int _nextTickAt;

        protected Script()
        {
            GameHost.Scripts.Add(this);
        }

        public int Interval { get; set; }

        public event EventHandler Tick;

        internal void RaiseTick(int now)
        {
            if (now < _nextTickAt) return;
            _nextTickAt = now + Interval;
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }

    public static class Game
    {
        public static int GameTime => GameHost.GameTime;

        public static Player Player => new Player();
    }

    public sealed class Player
    {
        public Ped Character => GameHost.PlayerPed;
    }

    public static class World
    {
        public static Ped[] GetAllPeds() => GameHost.Entities.OfType<Ped>().ToArray();

        public static Vehicle[] GetAllVehicles() => GameHost.Entities.OfType<Vehicle>().ToArray();

        public static Ped[] GetNearbyPeds(Ped ped, float radius) =>
            GameHost.Entities.OfType<Ped>().Where(p => p != ped && p.Position.DistanceSq(ped.Position) <= radius * radius).ToArray();

        public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius) =>
            GameHost.Entities.OfType<Vehicle>().Where(v => v.Position.DistanceSq(position) <= radius * radius).ToArray();
    }

    public abstract class Entity
    {
        internal Entity(int handle, Vector3 position, int health, int maxHealth)
        {
            Handle = handle;
            Position = position;
            Health = health;
            MaxHealth = maxHealth;
        }

        public int Handle { get; }
        public Vector3 Position { get; set; }
        public int Health { get; internal set; }
        public int MaxHealth { get; }
        public bool IsOnFire { get; internal set; }
        /// <summary>The handle of the entity that damaged this one last (0: none) and its weapon.</summary>
        internal int LastDamager;
        internal uint LastDamageWeapon;

        public static Entity FromHandle(int handle) => GameHost.Entities.FirstOrDefault(e => e.Handle == handle);

        public bool Exists() => GameHost.Entities.Contains(this);
    }

    public sealed class Ped : Entity
    {
        /// <summary>Bone ids with their offsets from the ped's position: the head, the neck beside it, the upper spine.</summary>
        internal static readonly (int Id, Vector3 Offset)[] Bones =
        {
            (GameHost.HeadBone, new Vector3(0f, 0f, 0.65f)),
            (GameHost.NearHeadBone, new Vector3(0f, 0f, 0.45f)),
            (GameHost.SpineBone, new Vector3(0f, 0f, 0.25f))
        };

        /// <summary>Each weapon the ped carries, with the components fitted to it.</summary>
        internal readonly Dictionary<uint, HashSet<uint>> Weapons = new Dictionary<uint, HashSet<uint>>();
        internal uint SelectedWeapon;
        internal int LastDamagedBone;
        internal Vector3? LastImpact;
        internal bool FiredThisFrame;

        internal Ped(int handle, Vector3 position, int health, int armour) : base(handle, position, health, 200)
        {
            Armor = armour;
        }

        public int Armor { get; internal set; }

        public bool IsDead => Health <= 0;

        /// <summary>The stand-in world holds human peds only.</summary>
        public bool IsHuman => true;

        public Vehicle CurrentVehicle { get; set; }

        /// <summary>Damage to health, absorbed by armour first when armorFirst is set; health stops at 0.</summary>
        internal void TakeDamage(int damage, bool armorFirst)
        {
            int absorbed = armorFirst ? System.Math.Min(Armor, damage) : 0;
            Armor -= absorbed;
            Health = System.Math.Max(0, Health - (damage - absorbed));
        }
    }

    public sealed class Vehicle : Entity
    {
        internal readonly bool[] Windows = Enumerable.Repeat(true, 8).ToArray();

        internal Vehicle(int handle, Vector3 position) : base(handle, position, 1000, 1000)
        {
        }

        public float BodyHealth { get; internal set; } = 1000f;
        public float EngineHealth { get; internal set; } = 1000f;
        public int IntactWindows => Windows.Count(intact => intact);
    }
}
