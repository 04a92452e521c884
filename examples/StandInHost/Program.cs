// The stand-in host: does ScriptHookVDotNet's and the game's part on the stand-in world in stubs/.
// It builds a small world, constructs WorkingMk2AmmoNPC as the script host would, lets an NPC fire
// and runs the frames, printing what each shot did.
using System;
using System.Linq;
using Alloc8orStandardNatives;
using GTA;
using GTA.Math;
using WorkingMk2AmmoForNPC;

namespace StandInHost
{
    /// <summary>
    /// Parses the command line, builds one fixed scene (a player at the origin with 200 health and
    /// 50 armour, a shooter 10 m along X, an NPC at (0, 2, 0) and a car at (-3, 0, 0)) and drives
    /// it frame by frame. It exits with 2 on bad arguments, 1 when the script's constructor throws
    /// and 0 after a full run.
    /// </summary>
    internal static class Program
    {
        private static readonly string Usage =
            "usage: dotnet run --project examples/StandInHost -- WEAPON COMPONENT|none player|npc|vehicle|miss [BONE] [SHOTS]\n" +
            "  BONE: " + GameHost.SpineBone + " (spine, default), " + GameHost.NearHeadBone + " (near the head) or " + GameHost.HeadBone + " (head)\n" +
            "  GAME_FAMILY=Legacy|Enhanced|Unknown in the environment sets the stand-in game's family (default Legacy)";
        /// <summary>
        /// FirstShotMs and ShotEveryMs must stay multiples of this step. Otherwise the modulo test
        /// in the loop never meets a frame time and no shot is fired.
        /// </summary>
        private const int FrameMs = 50;
        private const int FirstShotMs = 250;
        private const int ShotEveryMs = 300;
        /// <summary>
        /// Against the player's 50 armour, the game's own 30-point hit takes armour first: before
        /// the script acts, armour drops to 20 and health stays 200.
        /// </summary>
        private const int ShotDamage = 30;
        private const int RunAfterLastShotMs = 11000;

        private static int Main(string[] args)
        {
            int bone = GameHost.SpineBone;
            int shots = 1;
            string[] targets = { "player", "npc", "vehicle", "miss" };
            string family = Environment.GetEnvironmentVariable("GAME_FAMILY");
            GameFamily gameFamily = GameFamily.Legacy;
            if (args.Length < 3 || args.Length > 5 || !targets.Contains(args[2]) ||
                (args.Length > 3 && (!int.TryParse(args[3], out bone) || !new[] { GameHost.HeadBone, GameHost.NearHeadBone, GameHost.SpineBone }.Contains(bone))) ||
                (args.Length > 4 && (!int.TryParse(args[4], out shots) || shots < 1)) ||
                (!string.IsNullOrEmpty(family) && !Enum.TryParse(family, out gameFamily)))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // Only the family comes from the environment; the version stays that of the build
            // already set.
            GameHost.Build = new GameBuild(gameFamily, GameHost.Build.Version);
            Ped player = GameHost.CreatePlayer(Vector3.Zero, 200, 50);
            Ped shooter = GameHost.CreatePed(new Vector3(10f, 0f, 0f), 200, 0);
            GameHost.GiveWeapon(shooter, args[0], args[1] == "none" ? new string[0] : new[] { args[1] });
            Ped npc = GameHost.CreatePed(new Vector3(0f, 2f, 0f), 200, 0);
            Vehicle vehicle = GameHost.CreateVehicle(new Vector3(-3f, 0f, 0f));
            Vector3 miss = new Vector3(0f, -5f, 0f);
            // For miss the target is null, so fire falls through to a ground shot at (0, -5, 0)
            // and Vitals reports nothing hit.
            Entity target = args[2] == "player" ? player : args[2] == "npc" ? npc : args[2] == "vehicle" ? (Entity)vehicle : null;

            try
            {
                // The Script base constructor adds the instance to the host's script list, so no
                // variable is needed and RunFrame ticks it from there. A build family the script
                // rejects surfaces here as an exception.
                new WorkingMk2AmmoNPC();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("WorkingMk2AmmoNPC failed to start: " + e.Message);
                return 1;
            }

            // Handed to RunFrame as its pre-tick action, so the hit lands after the frame clears
            // every ped's fired flag and before the script ticks. The script therefore sees the
            // shot in that same frame.
            Action fire = () =>
            {
                if (target is Ped ped) GameHost.FireAtBone(shooter, ped, bone, ShotDamage);
                else if (target is Vehicle car) GameHost.FireAtVehicle(shooter, car, ShotDamage);
                else GameHost.FireAtPoint(shooter, miss);
            };
            // With 3 shots they fall at 250, 550 and 850 ms, and the loop ends at 850 + 11000 =
            // 11850 ms.
            int lastShotAt = FirstShotMs + (shots - 1) * ShotEveryMs;
            for (int now = 0, shot = 0; now <= lastShotAt + RunAfterLastShotMs; now += FrameMs)
            {
                if (shot == shots || now < FirstShotMs || (now - FirstShotMs) % ShotEveryMs != 0)
                {
                    GameHost.RunFrame(now);
                    continue;
                }

                shot++;
                // Taken before the frame, so the line shows the game's hit and the script's
                // reaction together.
                string before = Vitals(target);
                // Skip then lists only the explosions this shot caused.
                int explosionsBefore = GameHost.Explosions.Count;
                GameHost.RunFrame(now, fire);
                Console.WriteLine("shot " + shot + " at " + now + " ms: before " + before + "; after " + Vitals(target));
                foreach (Explosion explosion in GameHost.Explosions.Skip(explosionsBefore))
                    Console.WriteLine("  explosion at " + explosion.Position + " owned by " + (explosion.Owner == shooter ? "the shooter" : "handle " + explosion.Owner?.Handle));
            }

            // 11000 / 1000 is integer division and prints 11.
            Console.WriteLine(target == null
                ? "after " + RunAfterLastShotMs / 1000 + " s: no target to burn"
                : "after " + RunAfterLastShotMs / 1000 + " s: target on fire " + target.IsOnFire);
            return 0;
        }

        private static string Vitals(Entity target)
        {
            if (target is Ped ped)
                return "health " + ped.Health + ", armour " + ped.Armor + ", dead " + ped.IsDead + ", on fire " + ped.IsOnFire;
            if (target is Vehicle vehicle)
                return "body " + vehicle.BodyHealth + ", engine " + vehicle.EngineHealth + ", health " + vehicle.Health + ", intact windows " + vehicle.IntactWindows;
            return "nothing hit";
        }
    }
}
