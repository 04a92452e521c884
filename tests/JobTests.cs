/*
 * Drives WorkingMk2AmmoNPC through the Scene base class one behaviour at a time. Each test fits a
 * weapon, starts the script, fires at chosen game times and checks health, armour, windows, fire
 * or explosions. The Theory cases repeat one check over game families or bones.
 */
using System;
using System.IO;
using Alloc8orStandardNatives;
using GTA;
using GTA.Math;
using Xunit;

namespace WorkingMk2AmmoForNPC.Tests
{
    /// <summary>One test a job of JOBS.md, each through WorkingMk2AmmoNPC as the example drives it.</summary>
    public sealed class JobTests : Scene
    {
        private const string PistolMk2 = "WEAPON_PISTOL_MK2";
        private const string HollowPoint = "COMPONENT_PISTOL_MK2_CLIP_HOLLOWPOINT";

        [Theory]
        [InlineData(GameFamily.Legacy)]
        [InlineData(GameFamily.Enhanced)]
        public void Start_SupportedFamilyTicksWithDefaultRules(GameFamily family)
        {
            GameHost.Build = new GameBuild(family, "1.0.1");
            Start(PistolMk2, HollowPoint);
            HitNpc(250);
            // The game's own 30-point hit takes 200 to 170, and hollow point deals that loss once
            // more, giving 140.
            Assert.Equal(140, Npc.Health);
        }

        [Fact]
        public void Start_OtherFamilyThrowsNamingTheBuild()
        {
            GameHost.Build = new GameBuild(GameFamily.Unknown, "9.9.9");
            var error = Assert.Throws<NotSupportedException>(() => Start(PistolMk2, HollowPoint));
            Assert.Contains("Unknown 9.9.9", error.Message);
        }

        [Fact]
        public void Config_EnabledFalseTurnsEffectsOff()
        {
            File.WriteAllText(PrimaryFile, "{ \"Enabled\": false }");
            Start(PistolMk2, HollowPoint);
            HitNpc(250);
            // 170 is the game's hit alone, so the script added nothing.
            Assert.Equal(170, Npc.Health);
        }

        [Fact]
        public void Config_AddonPackTwoFoldersDeepAddsARuleThatActs()
        {
            // The pack sits two levels under the addon folder, so it is found only when the policy
            // searches folders recursively.
            Directory.CreateDirectory(Path.Combine(AddonFolder, "a", "b"));
            File.WriteAllText(Path.Combine(AddonFolder, "a", "b", "pack.json"),
                "{ \"PackId\": \"p\", \"Rules\": [ { \"Weapon\": \"WEAPON_PISTOL\", \"Component\": \"COMPONENT_PISTOL_CLIP_01\", \"Ammo\": \"AMMO_PISTOL\", \"Effect\": \"HollowPoint\" } ] }");
            Start("WEAPON_PISTOL", "COMPONENT_PISTOL_CLIP_01");
            HitNpc(250);
            Assert.Equal(140, Npc.Health);
        }

        [Fact]
        public void Tracking_ShooterIsFoundOnlyAtTheNextScan()
        {
            new WorkingMk2AmmoNPC();
            RunTo(250);
            GameHost.GiveWeapon(Shooter, PistolMk2, HollowPoint);
            HitNpc(350);
            // The weapon is fitted after the scan at 250 ms, so the hit at 350 gets only the
            // game's 30. By 550 a later scan has found the shooter, and 30 is taken twice: 170 to
            // 110.
            Assert.Equal(170, Npc.Health);
            HitNpc(550);
            Assert.Equal(110, Npc.Health);
        }

        [Fact]
        public void Explosive_OwnedByShooterAtHitBoneElseAtVehicleNearPlayer()
        {
            Start("WEAPON_PUMPSHOTGUN_MK2", "COMPONENT_PUMPSHOTGUN_MK2_CLIP_EXPLOSIVE");
            HitNpc(250);
            Shoot(550, () => GameHost.FireAtVehicle(Shooter, Car, 30));
            Assert.Equal(2, GameHost.Explosions.Count);
            Assert.All(GameHost.Explosions, e => Assert.Same(Shooter, e.Owner));
            // The NPC's position plus the spine bone's 0.25 m offset. The car hit has no bone, so
            // its explosion sits at the car's position.
            Assert.Equal(new Vector3(0f, 2f, 0.25f), GameHost.Explosions[0].Position);
            Assert.Equal(Car.Position, GameHost.Explosions[1].Position);
        }

        [Fact]
        public void HollowPoint_OnlyTheHealthLossIsDealtOnceMore()
        {
            Start(PistolMk2, HollowPoint);
            Shoot(250, () => GameHost.FireAtBone(Shooter, Player, GameHost.SpineBone, 80));
            Assert.Equal(0, Player.Armor);
            // With 50 armour, the 80-point hit empties the armour and takes 30 from health. Only
            // those 30 are dealt again, leaving 140.
            Assert.Equal(140, Player.Health);
        }

        [Fact]
        public void ArmorPiercing_ArmourAbsorbsOnlyAFifth()
        {
            Start("WEAPON_CARBINERIFLE_MK2", "COMPONENT_CARBINERIFLE_MK2_CLIP_ARMORPIERCING");
            Shoot(250, () => GameHost.FireAtBone(Shooter, Player, GameHost.SpineBone, 30));
            // 44 is 50 less 6, a fifth of the 30, while health loses the full 30.
            Assert.Equal(44, Player.Armor);
            Assert.Equal(170, Player.Health);
        }

        [Fact]
        public void Incendiary_KeepsNinetyPercentIgnitesAndGoesOutAfterTenSeconds()
        {
            Start("WEAPON_CARBINERIFLE_MK2", "COMPONENT_CARBINERIFLE_MK2_CLIP_INCENDIARY");
            HitNpc(250);
            // The hit takes health to 170, and a tenth of the loss, 3, is given back.
            Assert.Equal(173, Npc.Health);
            int time = 250;
            // Each hit has a 35 % chance: 30 more hits of 5 leave a miss at 0.65^31.
            for (int hits = 0; hits < 30 && !Npc.IsOnFire; hits++)
            {
                time += 300;
                // Damage of 5 keeps the ped alive: 30 hits take at most 150 from 173.
                HitNpc(time, damage: 5);
            }
            Assert.True(Npc.IsOnFire);
            Assert.False(Npc.IsDead);
            // The fire still burns 50 ms before ten seconds have passed since the igniting hit and
            // is out 50 ms after.
            RunTo(time + 9950);
            Assert.True(Npc.IsOnFire);
            RunTo(time + 10050);
            Assert.False(Npc.IsOnFire);
            // A hit that kills is not given back its 10 %.
            HitNpc(time + 10100, damage: 300);
            Assert.True(Npc.IsDead);
        }

        [Fact]
        public void FullMetalJacket_VehicleLosesTwiceAndItsWindowsPedGetsNothingMore()
        {
            Start("WEAPON_CARBINERIFLE_MK2", "COMPONENT_CARBINERIFLE_MK2_CLIP_FMJ");
            Shoot(250, () => GameHost.FireAtVehicle(Shooter, Car, 30));
            Assert.Equal(940f, Car.BodyHealth);
            Assert.Equal(940f, Car.EngineHealth);
            // The game and the rounds each take 30 from body and engine health, 1000 to 940, and
            // all eight windows are smashed.
            Assert.Equal(0, Car.IntactWindows);
            HitNpc(550);
            Assert.Equal(170, Npc.Health);
        }

        [Theory]
        [InlineData(GameHost.HeadBone, true)]
        [InlineData(GameHost.NearHeadBone, true)]
        [InlineData(GameHost.SpineBone, false)]
        public void Headshot_NormalAmmoHitOnTheHeadKills(int bone, bool dies)
        {
            // A plain pistol: hits on the head or the bone 0.2 m from it kill, while a hit on the
            // spine bone 0.4 m away does not.
            Start("WEAPON_PISTOL");
            HitNpc(250, bone);
            Assert.Equal(dies, Npc.IsDead);
        }
    }
}
