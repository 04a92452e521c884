using System;
using System.IO;
using GTA;
using GTA.Math;
using WorkingMk2AmmoForNPC;
using Xunit;

// The stand-in world is global: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkingMk2AmmoForNPC.Tests
{
    /// <summary>
    /// The example's world on a reset stand-in game: the player at the origin (health 200, armour
    /// 50), a shooter 10 m away, an unarmoured NPC 2 m and a vehicle 3 m from the player. Config
    /// files beside the DLL are removed before and after each test.
    /// </summary>
    public abstract class Scene : IDisposable
    {
        protected static readonly string Folder = Path.GetDirectoryName(typeof(WorkingMk2AmmoNPC).Assembly.Location);
        protected static readonly string PrimaryFile = Path.Combine(Folder, "WorkingMk2AmmoForNPC.json");
        protected static readonly string AddonFolder = Path.Combine(Folder, "WorkingMk2AmmoAddons");
        protected readonly Ped Player;
        protected readonly Ped Shooter;
        protected readonly Ped Npc;
        protected readonly Vehicle Car;
        private int _nextFrame;

        protected Scene()
        {
            GameHost.Reset();
            RemoveConfigFiles();
            Player = GameHost.CreatePlayer(Vector3.Zero, 200, 50);
            Shooter = GameHost.CreatePed(new Vector3(10f, 0f, 0f), 200, 0);
            Npc = GameHost.CreatePed(new Vector3(0f, 2f, 0f), 200, 0);
            Car = GameHost.CreateVehicle(new Vector3(-3f, 0f, 0f));
        }

        public void Dispose() => RemoveConfigFiles();

        private static void RemoveConfigFiles()
        {
            File.Delete(PrimaryFile);
            if (Directory.Exists(AddonFolder)) Directory.Delete(AddonFolder, true);
        }

        /// <summary>Arms the shooter with the weapon and its components, then constructs the script as the host does.</summary>
        protected WorkingMk2AmmoNPC Start(string weapon, params string[] components)
        {
            GameHost.GiveWeapon(Shooter, weapon, components);
            return new WorkingMk2AmmoNPC();
        }

        /// <summary>Runs 50 ms frames up to this time; the hit, if any, lands in that last frame before the script ticks.</summary>
        protected void RunTo(int time, Action hit = null)
        {
            for (; _nextFrame <= time; _nextFrame += 50)
                GameHost.RunFrame(_nextFrame, _nextFrame == time ? hit : null);
        }

        /// <summary>The game's own hit at this time (off the 200 ms scan frames), then the frame after it.</summary>
        protected void Shoot(int time, Action hit)
        {
            RunTo(time, hit);
            RunTo(time + 50);
        }

        protected void HitNpc(int time, int bone = GameHost.SpineBone, int damage = 30) =>
            Shoot(time, () => GameHost.FireAtBone(Shooter, Npc, bone, damage));
    }
}
