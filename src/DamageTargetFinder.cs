/*
 * Finds the ped or vehicle that a shooter has hit with a rule's weapon, for the effect handlers in
 * Mk2Effects. Each search first checks one favoured target, then scans the world within
 * rule.Radius and returns the first candidate for which N.WasDamagedByWeapon returns true. When
 * nothing matches, the out value is set to null and the method returns false.
 */
using GTA;

namespace WorkingMk2AmmoForNPC
{
    internal static class DamageTargetFinder
    {
        public static bool TryDamagedPed(Ped shooter, Ped player, RuntimeRule rule, out Ped victim)
        {
            // The player is checked before the scan, so a hit on the player wins even when another
            // damaged ped is in range. The handle comparison stops a shooter from being reported
            // as its own victim.
            if (player != null && player.Exists() && player.Handle != shooter.Handle && N.WasDamagedByWeapon(player.Handle, shooter.Handle, rule.WeaponHash))
            {
                victim = player;
                return true;
            }

            Ped[] peds = World.GetNearbyPeds(shooter, rule.Radius);
            for (int i = 0; i < peds.Length; i++)
            {
                Ped ped = peds[i];
                if (ped == null || !ped.Exists() || ped.Handle == shooter.Handle)
                    continue;
                if (!N.WasDamagedByWeapon(ped.Handle, shooter.Handle, rule.WeaponHash))
                    continue;

                victim = ped;
                return true;
            }

            victim = null;
            return false;
        }

        public static bool TryDamagedVehicle(Ped shooter, Vehicle preferred, RuntimeRule rule, out Vehicle vehicle)
        {
            // A null preferred vehicle, which TryExplosive passes, goes straight to the scan
            // around the shooter's position.
            if (preferred != null && preferred.Exists() && N.WasDamagedByWeapon(preferred.Handle, shooter.Handle, rule.WeaponHash))
            {
                vehicle = preferred;
                return true;
            }

            Vehicle[] vehicles = World.GetNearbyVehicles(shooter.Position, rule.Radius);
            for (int i = 0; i < vehicles.Length; i++)
            {
                Vehicle candidate = vehicles[i];
                if (candidate == null || !candidate.Exists())
                    continue;
                if (!N.WasDamagedByWeapon(candidate.Handle, shooter.Handle, rule.WeaponHash))
                    continue;

                vehicle = candidate;
                return true;
            }

            vehicle = null;
            return false;
        }
    }
}
