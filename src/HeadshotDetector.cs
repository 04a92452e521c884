using GTA;
using GTA.Math;

namespace WorkingMk2AmmoForNPC
{
    internal static class HeadshotDetector
    {
        public static bool TryIsHeadshot(Ped victim, HeadshotRuntimeConfig config, out int damageBoneId)
        {
            damageBoneId = 0;
            // A head bone ID of 0 turns detection off.
            if (victim == null || !victim.Exists() || config == null || config.HeadBoneId == 0)
                return false;

            // Primary check:
            // exact last damaged bone ID equals configured head bone.
            if (!N.TryLastDamageBoneId(victim, out damageBoneId))
                return false;

            if (damageBoneId == config.HeadBoneId)
                return true;

            if (!config.EnableHeadAnchorFallback)
                return false;

            // Optional fallback:
            // some damage results may report a neighboring/facial/deformation bone.
            // If that reported bone is geometrically near actual SKEL_Head, treat as headshot.
            Vector3 damageBonePos;
            // When the reported bone is not the head, it still counts as a headshot if it lies
            // within HeadAnchorRadiusSq of the configured head bone.
            if (!N.TryBoneWorldPos(victim, damageBoneId, out damageBonePos))
                return false;

            Vector3 headPos;
            if (!N.TryBoneWorldPos(victim, config.HeadBoneId, out headPos))
                return false;

            return N.DistanceSq(damageBonePos, headPos) <= config.HeadAnchorRadiusSq;
        }
    }
}
