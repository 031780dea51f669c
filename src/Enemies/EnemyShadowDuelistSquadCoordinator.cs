/*
 * Chooses one shadow duelist at a time to fight the player and gives every other registered
 * duelist a slot in a ring formation around the player. Duelists join through Register or
 * RefreshFormationIfNeeded and leave through Unregister or NotifyDied. Each of these paths ends in
 * AssignRolesAndFormationSlots, which prunes the shared list, settles the active fighter, and
 * hands each waiting duelist a slot direction and ring index. TryGetFormationPoint turns a waiting
 * duelist's slot into a world position from the player position, an optional oscillating orbit and
 * an optional clamp to the orthographic camera view. All state is static, so every duelist in the
 * scene shares it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TopDown.Enemies
{
    public static class EnemyShadowDuelistSquadCoordinator
    {
        /// <summary>
        /// Number of slots in each ring, so waiting duelist number 8 starts the second ring.
        /// </summary>
        private const int FirstRingCapacity = 8;
        /// <summary>
        /// World units kept between formation points and each edge of the camera view; it is also
        /// the slack allowed around the view when deciding whether the player is on screen.
        /// </summary>
        private const float ViewClampMargin = 1.1f;

        /// <summary>
        /// Every duelist shares this list; entries that are null, dead or have group mode off are
        /// pruned before roles are assigned.
        /// </summary>
        private static readonly List<EnemyShadowDuelist> registeredDuelists = new List<EnemyShadowDuelist>();
        /// <summary>
        /// The one duelist allowed to fight; every other registered duelist gets a formation slot
        /// instead.
        /// </summary>
        private static EnemyShadowDuelist activeFighter;
        /// <summary>
        /// Looked up from Camera.main on the first clamp and reused afterwards.
        /// </summary>
        private static Camera viewCamera;

        /// <summary>
        /// When false, formation points may lie off screen.
        /// </summary>
        public static bool ClampFormationToView = true;

        /// <summary>
        /// Exposes the live list itself, so callers see later registrations and removals.
        /// </summary>
        public static IReadOnlyList<EnemyShadowDuelist> RegisteredDuelists => registeredDuelists;

        public static bool IsActiveFighter(EnemyShadowDuelist duelist)
        {
            return duelist != null && activeFighter == duelist;
        }

        public static void Register(EnemyShadowDuelist duelist)
        {
            // Duplicates and null are ignored, so a duelist holds at most one entry.
            if (duelist == null || registeredDuelists.Contains(duelist))
            {
                return;
            }

            registeredDuelists.Add(duelist);
            // Pruning right after the add also drops the new duelist at once if it is not alive or
            // has group mode off.
            RemoveInvalidDuelists();

            // A missing, dead or non-group fighter is replaced by the closest living duelist;
            // otherwise the newcomer can take over only while the current fighter has not claimed
            // engagement.
            if (activeFighter == null || !activeFighter.IsAlive || !activeFighter.GroupModeEnabled)
            {
                activeFighter = GetClosestLivingDuelistToPlayer();
            }
            else
            {
                TryPromoteClosestBeforeEngagement();
            }
            AssignRolesAndFormationSlots();
        }

        public static void Unregister(EnemyShadowDuelist duelist)
        {
            if (duelist == null)
            {
                return;
            }

            registeredDuelists.Remove(duelist);

            // Losing the fighter hands the role to whoever is now closest to the player.
            if (activeFighter == duelist)
            {
                activeFighter = null;
                activeFighter = GetClosestLivingDuelistToPlayer();
            }

            AssignRolesAndFormationSlots();
        }

        /// <summary>
        /// Dying is handled exactly like leaving the squad.
        /// </summary>
        public static void NotifyDied(EnemyShadowDuelist duelist)
        {
            Unregister(duelist);
        }

        /// <summary>
        /// Re-derives every role from scratch, so it can run after any change. Slot numbers count
        /// only waiting duelists, in list order: if the fighter sits at list position 1 of 4, the
        /// others get slots 0, 1 and 2.
        /// </summary>
        private static void AssignRolesAndFormationSlots()
        {
            RemoveInvalidDuelists();

            if (activeFighter == null || !activeFighter.IsAlive || !activeFighter.GroupModeEnabled)
            {
                activeFighter = GetClosestLivingDuelistToPlayer();
            }
            else
            {
                TryPromoteClosestBeforeEngagement();
            }

            var waitingSlotIndex = 0;

            for (var i = 0; i < registeredDuelists.Count; i++)
            {
                var duelist = registeredDuelists[i];
                if (duelist == null)
                {
                    continue;
                }

                var isFighter = duelist == activeFighter;
                duelist.SetSquadRole(isFighter);

                // Clearing the fighter's slot makes TryGetFormationPoint return false for it.
                if (isFighter)
                {
                    duelist.ClearSquadFormationSlot();
                    continue;
                }

                AssignFormationSlot(duelist, waitingSlotIndex);
                waitingSlotIndex++;
            }
        }

        /// <summary>
        /// Spreads slots evenly around a ring and starts a new ring every 8. For slot 10,
        /// indexInRing is 2 and ringIndex is 1; the angle is 2 × 45° = 90°, giving direction (0, 1)
        /// on the second ring.
        /// </summary>
        private static void AssignFormationSlot(EnemyShadowDuelist duelist, int waitingSlotIndex)
        {
            if (duelist == null)
            {
                return;
            }

            var capacityPerRing = Mathf.Max(1, FirstRingCapacity);
            var indexInRing = waitingSlotIndex % capacityPerRing;
            var ringIndex = waitingSlotIndex / capacityPerRing;

            var angleRadians = indexInRing * (Mathf.PI * 2f / capacityPerRing);
            var direction = new Vector2(Mathf.Cos(angleRadians), Mathf.Sin(angleRadians));
            duelist.SetSquadFormationSlot(direction, ringIndex);
        }

        /// <summary>
        /// Returns false, with formationPoint zero, for the active fighter, for a duelist without a
        /// slot, for a zero slot direction, or when no player position is known. Both distances are
        /// floored at 0.1 and the ring index at 0. Distance grows by one step per ring: a first
        /// ring of 2 and a step of 1.5 put ring 1 at 3.5 units from the player.
        /// </summary>
        public static bool TryGetFormationPoint(EnemyShadowDuelist duelist, float firstRingDistance, float secondLineDistanceStep, bool orbitEnabled, float orbitAngleDegrees, float orbitCycleDuration, out Vector2 formationPoint)
        {
            formationPoint = Vector2.zero;

            if (duelist == null || duelist.IsSquadActiveFighter || !duelist.TryGetSquadFormationSlot(out var squadCenterDirection, out var ringIndex))
            {
                return false;
            }

            if (!TryGetPlayerPosition(out var playerPosition))
            {
                return false;
            }

            if (Mathf.Approximately(squadCenterDirection.sqrMagnitude, 0f))
            {
                return false;
            }

            var ringDistance = Mathf.Max(0.1f, firstRingDistance) + Mathf.Max(0.1f, secondLineDistanceStep) * Mathf.Max(0, ringIndex);
            // The orbit swings the slot direction back and forth around its base angle rather than
            // spinning it all the way round.
            var direction = orbitEnabled
                ? Rotate(squadCenterDirection.normalized, GetOrbitAngleDegrees(orbitAngleDegrees, orbitCycleDuration))
                : squadCenterDirection.normalized;
            formationPoint = playerPosition + direction * ringDistance;

            if (ClampFormationToView)
            {
                formationPoint = ClampToView(formationPoint, playerPosition);
            }

            return true;
        }

        /// <summary>
        /// Keeps the point inside the orthographic view, shrunk by ViewClampMargin on each side.
        /// With orthographicSize 5, aspect 1.6 and the camera at the origin, x is held to ±6.9 and
        /// y to ±3.9. A missing or perspective camera leaves the point unchanged.
        /// </summary>
        private static Vector2 ClampToView(Vector2 point, Vector2 playerPosition)
        {
            if (viewCamera == null)
            {
                viewCamera = Camera.main;
            }

            if (viewCamera == null || !viewCamera.orthographic)
            {
                return point;
            }

            var halfHeight = viewCamera.orthographicSize;
            var halfWidth = halfHeight * viewCamera.aspect;
            var center = (Vector2)viewCamera.transform.position;
            var minX = center.x - halfWidth + ViewClampMargin;
            var maxX = center.x + halfWidth - ViewClampMargin;
            var minY = center.y - halfHeight + ViewClampMargin;
            var maxY = center.y + halfHeight - ViewClampMargin;

            // A view narrower than twice the margin collapses that axis to its center line.
            if (minX > maxX)
            {
                minX = maxX = (minX + maxX) * 0.5f;
            }

            if (minY > maxY)
            {
                minY = maxY = (minY + maxY) * 0.5f;
            }

            // When the player is off screen by more than the margin, the point is returned
            // unclamped.
            if (playerPosition.x < minX - ViewClampMargin || playerPosition.x > maxX + ViewClampMargin ||
                playerPosition.y < minY - ViewClampMargin || playerPosition.y > maxY + ViewClampMargin)
            {
                return point;
            }

            return new Vector2(
                Mathf.Clamp(point.x, minX, maxX),
                Mathf.Clamp(point.y, minY, maxY));
        }

        /// <summary>
        /// Oscillates between -orbitAngleDegrees and +orbitAngleDegrees with period
        /// orbitCycleDuration, driven by Time.time, so all duelists using the same settings swing
        /// in step. With angle 20 and duration 4, the result is 20° at 1 s, 0° at 2 s and -20° at 3
        /// s.
        /// </summary>
        private static float GetOrbitAngleDegrees(float orbitAngleDegrees, float orbitCycleDuration)
        {
            if (Mathf.Approximately(orbitAngleDegrees, 0f) || orbitCycleDuration <= 0f)
            {
                return 0f;
            }

            var phase = Time.time * Mathf.PI * 2f / Mathf.Max(0.1f, orbitCycleDuration);
            return Mathf.Sin(phase) * orbitAngleDegrees;
        }

        /// <summary>
        /// A positive angle rotates counterclockwise using the standard 2D rotation matrix, which
        /// keeps the vector's length.
        /// </summary>
        private static Vector2 Rotate(Vector2 direction, float angleDegrees)
        {
            if (Mathf.Approximately(angleDegrees, 0f))
            {
                return direction;
            }

            var angle = angleDegrees * Mathf.Deg2Rad;
            var sin = Mathf.Sin(angle);
            var cos = Mathf.Cos(angle);

            return new Vector2(
                direction.x * cos - direction.y * sin,
                direction.x * sin + direction.y * cos);
        }

        /// <summary>
        /// Public entry point for a full reassignment of roles and slots.
        /// </summary>
        public static void RequestFormationRefresh()
        {
            AssignRolesAndFormationSlots();
        }

        /// <summary>
        /// Registers an unknown group-mode duelist. Otherwise it reassigns only when the fighter
        /// must be replaced, when promotion changed the fighter, or when this waiting duelist has
        /// no slot, and leaves the assignment untouched in every other case.
        /// </summary>
        public static void RefreshFormationIfNeeded(EnemyShadowDuelist duelist)
        {
            if (duelist == null || !duelist.GroupModeEnabled)
            {
                return;
            }

            if (!registeredDuelists.Contains(duelist))
            {
                Register(duelist);
                return;
            }

            if (activeFighter == null || !activeFighter.IsAlive || !activeFighter.GroupModeEnabled)
            {
                activeFighter = GetClosestLivingDuelistToPlayer();
                AssignRolesAndFormationSlots();
                return;
            }

            var previousFighter = activeFighter;
            TryPromoteClosestBeforeEngagement();

            if (previousFighter != activeFighter)
            {
                AssignRolesAndFormationSlots();
            }
            else if (!duelist.IsSquadActiveFighter && !duelist.HasSquadFormationSlot)
            {
                AssignRolesAndFormationSlots();
            }
        }

        /// <summary>
        /// A closer duelist can take the fighter role only until the current fighter claims
        /// engagement; after that the role is kept.
        /// </summary>
        private static void TryPromoteClosestBeforeEngagement()
        {
            if (activeFighter != null && activeFighter.HasClaimedSquadEngagement)
            {
                return;
            }

            var closest = GetClosestLivingDuelistToPlayer();
            if (closest != null && closest != activeFighter)
            {
                activeFighter = closest;
            }
        }

        /// <summary>
        /// Without a player position, returns the first living duelist in list order. Otherwise it
        /// compares squared distances, and the strict comparison keeps the earlier duelist on ties.
        /// Returns null when no duelist is alive.
        /// </summary>
        private static EnemyShadowDuelist GetClosestLivingDuelistToPlayer()
        {
            if (!TryGetPlayerPosition(out var playerPosition))
            {
                for (var fallback = 0; fallback < registeredDuelists.Count; fallback++)
                {
                    var candidate = registeredDuelists[fallback];
                    if (candidate != null && candidate.IsAlive)
                    {
                        return candidate;
                    }
                }

                return null;
            }

            EnemyShadowDuelist closest = null;
            var closestDistanceSqr = float.MaxValue;

            for (var index = 0; index < registeredDuelists.Count; index++)
            {
                var candidate = registeredDuelists[index];
                if (candidate == null || !candidate.IsAlive)
                {
                    continue;
                }

                var distanceSqr = ((Vector2)candidate.transform.position - playerPosition).sqrMagnitude;
                if (distanceSqr < closestDistanceSqr)
                {
                    closestDistanceSqr = distanceSqr;
                    closest = candidate;
                }
            }

            return closest;
        }

        /// <summary>
        /// The player position comes from the first registered duelist that reports a target
        /// position.
        /// </summary>
        private static bool TryGetPlayerPosition(out Vector2 playerPosition)
        {
            for (var index = 0; index < registeredDuelists.Count; index++)
            {
                var duelist = registeredDuelists[index];
                if (duelist != null && duelist.TryGetTargetPosition(out playerPosition))
                {
                    return true;
                }
            }

            playerPosition = Vector2.zero;
            return false;
        }

        private static void RemoveInvalidDuelists()
        {
            // A duelist with group mode off leaves the squad here even while it is still alive.
            registeredDuelists.RemoveAll(duelist => duelist == null || !duelist.IsAlive || !duelist.GroupModeEnabled);
        }
    }
}
