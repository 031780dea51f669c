/*
 * Holds two pieces of shared static state: a registry of weapons that may clash, and a table of
 * actor roots under timed protection. Weapons add and remove themselves with Register and
 * Unregister. TryFindOpponent searches the registry for a valid opposing weapon near the source.
 * Protect and IsProtected mark and query a root's protection until a Time.time expiry.
 */
using System.Collections.Generic;
using UnityEngine;
namespace TopDown.Combat
{
    /// <summary>
    /// Lightweight global guard for weapon-vs-weapon collisions. Actor hurtboxes are context sensitive,
    /// so normal attacks can ignore enemy weapon colliders while heavy attacks consume one clash result.
    /// </summary>
    public static class WeaponClashGuard
    {
        /// <summary>
        /// Maps the instance ID of a transform's root to the Time.time at which its protection
        /// ends.
        /// </summary>
        private static readonly Dictionary<int, float> ProtectedRoots = new Dictionary<int, float>();
        private static readonly List<IWeaponClashable> ActiveClashables = new List<IWeaponClashable>();

        public static void Register(IWeaponClashable clashable)
        {
            if (clashable == null || ActiveClashables.Contains(clashable))
                return;
            ActiveClashables.Add(clashable);
        }

        public static void Unregister(IWeaponClashable clashable)
        {
            if (clashable == null)
                return;
            ActiveClashables.Remove(clashable);
        }

        /// <summary>
        /// Both roots get the same window, and each is clamped to at least 0.01 s.
        /// </summary>
        public static void Protect(Transform firstRoot, Transform secondRoot, float duration = 0.08f)
        {
            Protect(firstRoot, duration);
            Protect(secondRoot, duration);
        }

        /// <summary>
        /// Finds an active weapon on an opposing team that is close enough to count as a real
        /// blade-on-blade contact. Team ownership prevents friendly fire through weapon clashes.
        /// </summary>
        public static bool TryFindOpponent(
            IWeaponClashable source,
            Transform opponentRoot,
            float maxColliderDistance,
            out IWeaponClashable opponent)
        {
            opponent = null;
            if (source == null || !source.CanWeaponClash || source.ClashCollider == null)
                return false;

            Transform sourceRoot = NormalizeRoot(source.ClashRoot);
            Transform opponentFilterRoot = NormalizeRoot(opponentRoot);

            // Walks backwards so that RemoveAt on destroyed entries does not skip the next item;
            // among several matches, the most recently registered one wins.
            for (int i = ActiveClashables.Count - 1; i >= 0; i--)
            {
                IWeaponClashable candidate = ActiveClashables[i];
                // The Object check catches destroyed Unity components, which are not C# null but
                // compare equal to null.
                if (candidate == null || (candidate is Object unityObject && unityObject == null))
                {
                    ActiveClashables.RemoveAt(i);
                    continue;
                }

                if (candidate == source || !candidate.CanWeaponClash || candidate.ClashCollider == null)
                    continue;

                Transform candidateRoot = NormalizeRoot(candidate.ClashRoot);
                // Weapons sharing a root belong to the same actor and are skipped; when
                // opponentRoot is given, only weapons under that root qualify.
                if (sourceRoot != null && candidateRoot != null && sourceRoot == candidateRoot)
                    continue;
                if (opponentFilterRoot != null && candidateRoot != opponentFilterRoot)
                    continue;
                if (!CanTeamsClash(source.ClashTeam, candidate.ClashTeam))
                    continue;
                if (!AreCollidersClose(source.ClashCollider, candidate.ClashCollider, maxColliderDistance))
                    continue;

                opponent = candidate;
                return true;
            }

            return false;
        }

        public static bool IsProtected(Transform transformToCheck)
        {
            if (transformToCheck == null)
                return false;

            Transform root = transformToCheck.root != null ? transformToCheck.root : transformToCheck;
            int id = root.GetInstanceID();
            if (!ProtectedRoots.TryGetValue(id, out float expiresAt))
                return false;

            // Expired entries are removed lazily when queried, and IsProtected then reports false.
            if (Time.time <= expiresAt)
                return true;

            ProtectedRoots.Remove(id);
            return false;
        }

        private static void Protect(Transform root, float duration)
        {
            if (root == null)
                return;

            Transform actorRoot = root.root != null ? root.root : root;
            int id = actorRoot.GetInstanceID();
            float expiresAt = Time.time + Mathf.Max(0.01f, duration);
            // A shorter request never cuts an existing window: if a root is protected until 10.08,
            // a 0.02 s call at time 10.03 would end at 10.05, so it is ignored.
            if (!ProtectedRoots.TryGetValue(id, out float existing) || expiresAt > existing)
                ProtectedRoots[id] = expiresAt;
        }

        private static bool CanTeamsClash(WeaponClashTeam first, WeaponClashTeam second)
        {
            // Neutral clashes with every team, and any two different teams clash; only two equal
            // non-Neutral teams are excluded.
            return first == WeaponClashTeam.Neutral ||
                   second == WeaponClashTeam.Neutral ||
                   first != second;
        }

        private static bool AreCollidersClose(Collider2D first, Collider2D second, float maxDistance)
        {
            if (first == null || second == null)
                return false;

            ColliderDistance2D distance = first.Distance(second);
            // Overlapping colliders always count; otherwise the gap between them must not exceed
            // maxDistance, with negative values treated as zero.
            return distance.isOverlapped || distance.distance <= Mathf.Max(0f, maxDistance);
        }

        private static Transform NormalizeRoot(Transform transformToNormalize)
        {
            return transformToNormalize != null ? transformToNormalize.root : null;
        }
    }
}
