/*
 * Spawns blood decals on the ground when something is hit, using a random roll against a chance.
 * One request makes a main decal at the hit point and may add smaller droplets sprayed around it.
 * Each droplet lands later the farther it is from the hit. Every decal, main or droplet, goes into
 * one static FIFO queue, and the oldest decals are destroyed once the count passes the request's
 * cap. Min/max pairs in a request may be given in either order because each pair is normalised
 * before use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TopDown.Combat
{
    public static class BloodGroundDecalSpawner
    {
        /// <summary>
        /// Static, so the cap counts decals from all requests together. Entries whose objects were
        /// already destroyed stay in the queue until they are dequeued.
        /// </summary>
        private static readonly Queue<BloodGroundDecal> activeDecals = new Queue<BloodGroundDecal>();

        /// <summary>
        /// Settings for one spawn. Fields left at their default make no droplets, because both
        /// droplet counts are then 0.
        /// </summary>
        public struct Request
        {
            public GameObject DecalPrefab;
            public GameObject[] DecalVariants;
            public Vector3 Position;
            public Vector2 Direction;
            public float Chance;
            public float MinScale;
            public float MaxScale;
            public float MinLifetime;
            public float MaxLifetime;
            public float FadeDuration;
            public int MaxActiveDecals;
            public int SortingOrder;
            public Color Color;
            public Color DriedColor;
            public float DryFraction;
            public int MinDroplets;
            public int MaxDroplets;
            public float SprayDistanceMin;
            public float SprayDistanceMax;
            public float SpraySpreadDegrees;
            public float DropletScaleMultiplier;
            public float DropletMaxStaggerSeconds;
        }

        public static void Spawn(
            GameObject decalPrefab,
            Vector3 position,
            float chance,
            float minScale,
            float maxScale,
            float minLifetime,
            float maxLifetime,
            float fadeDuration,
            int maxActiveDecals,
            int sortingOrder,
            Color color)
        {
            // This overload sets no droplet counts, variants or direction, so it only ever makes
            // the main decal, with no drying.
            Spawn(new Request
            {
                DecalPrefab = decalPrefab,
                Position = position,
                Direction = Vector2.zero,
                Chance = chance,
                MinScale = minScale,
                MaxScale = maxScale,
                MinLifetime = minLifetime,
                MaxLifetime = maxLifetime,
                FadeDuration = fadeDuration,
                MaxActiveDecals = maxActiveDecals,
                SortingOrder = sortingOrder,
                Color = color,
                DriedColor = color,
                DryFraction = 0f
            });
        }

        public static void Spawn(Request request)
        {
            // The spawn fails when Random.value is above the clamped chance, so a chance of 1 or
            // more always spawns and 0 or less never does.
            if (request.Chance <= 0f || UnityEngine.Random.value > Mathf.Clamp01(request.Chance))
            {
                return;
            }

            // Handles swapped min and max values and keeps the scale at 0.01 or more. For example,
            // Min 2 and Max 1 give the range 1 to 2.
            float minScale = Mathf.Max(0.01f, Mathf.Min(request.MinScale, request.MaxScale));
            float maxScale = Mathf.Max(minScale, Mathf.Max(request.MinScale, request.MaxScale));
            float mainScale = UnityEngine.Random.Range(minScale, maxScale);

            // The main decal lands immediately.
            SpawnSingle(request, request.Position, mainScale, 0f);

            // Droplets are sized from the main decal's scale, so they stay in proportion to it.
            SpawnDroplets(request, mainScale);
        }

        // Secondary droplets sprayed along the hit direction with staggered
        // landing times.
        private static void SpawnDroplets(Request request, float mainScale)
        {
            // Counts below zero become zero. With Min 2 and Max 5, Range(2, 6) returns 2 to 5
            // droplets, because the integer upper bound is exclusive.
            int minDroplets = Mathf.Max(0, Mathf.Min(request.MinDroplets, request.MaxDroplets));
            int maxDroplets = Mathf.Max(0, Mathf.Max(request.MinDroplets, request.MaxDroplets));
            int dropletCount = UnityEngine.Random.Range(minDroplets, maxDroplets + 1);

            if (dropletCount <= 0)
            {
                return;
            }

            // Directions shorter than about 0.01 count as no direction. The droplets then spread a
            // full 360° around a random angle and are never outliers.
            bool hasDirection = request.Direction.sqrMagnitude > 0.0001f;
            float baseAngle = hasDirection
                ? Mathf.Atan2(request.Direction.y, request.Direction.x) * Mathf.Rad2Deg
                : UnityEngine.Random.Range(0f, 360f);
            float spread = hasDirection ? Mathf.Max(0f, request.SpraySpreadDegrees) : 360f;

            float minDistance = Mathf.Max(0f, Mathf.Min(request.SprayDistanceMin, request.SprayDistanceMax));
            float maxDistance = Mathf.Max(minDistance, Mathf.Max(request.SprayDistanceMin, request.SprayDistanceMax));
            // The tiny floor keeps the divisions for depth from dividing by zero when both
            // distances are equal.
            float distanceSpan = Mathf.Max(0.0001f, maxDistance - minDistance);

            for (int i = 0; i < dropletCount; i++)
            {
                // Mostly along the hit direction, but a few random outliers.
                bool outlier = hasDirection && UnityEngine.Random.value < 0.15f;

                // Spread centred on the hit direction.
                float t = (UnityEngine.Random.value + UnityEngine.Random.value) * 0.5f;
                // Averaging two uniform rolls gives a triangular spread around the centre. For
                // example, a 60° spread puts most droplets near the hit direction, and none more
                // than 30° off it.
                float angle = outlier
                    ? UnityEngine.Random.Range(0f, 360f)
                    : baseAngle + (t - 0.5f) * spread;

                // Power-curved roll clusters droplets near the source with a
                // long tail, like a splash pattern.
                float distanceRoll = Mathf.Pow(UnityEngine.Random.value, 1.4f);
                // Raising the roll to the power 1.4 skews it toward 0. For example, a roll of 0.5
                // becomes about 0.38.
                float distance = minDistance + distanceSpan * distanceRoll;

                if (outlier)
                {
                    // Outliers can land at any angle but no farther than 45% of the distance
                    // range, so stray drops stay close to the source.
                    distance = Mathf.Min(distance, minDistance + distanceSpan * 0.45f);
                }

                float angleRad = angle * Mathf.Deg2Rad;
                Vector3 dropletOffset = new Vector3(Mathf.Cos(angleRad) * distance, Mathf.Sin(angleRad) * distance, 0f);

                // Slight side scatter so the line of drops is not perfectly straight.
                float sideScatter = UnityEngine.Random.Range(-1f, 1f) * distance * 0.25f;
                // The scatter is along the perpendicular to the spray angle and is at most a
                // quarter of the distance, so drops farther out can stray farther sideways.
                dropletOffset += new Vector3(-Mathf.Sin(angleRad), Mathf.Cos(angleRad), 0f) * sideScatter;

                // Runs from 0 at the minimum distance to 1 at the maximum, and drives both the
                // shrink and the delay below.
                float depth = (distance - minDistance) / distanceSpan;

                // Droplets are smaller than the main decal and shrink toward
                // the far end of the splatter.
                float dropletScale = mainScale
                    * Mathf.Max(0.05f, request.DropletScaleMultiplier)
                    * UnityEngine.Random.Range(0.5f, 1f)
                    * Mathf.Lerp(1f, 0.7f, depth);

                // Schedule farther drops to land later, in sequence.
                float appearDelay = request.DropletMaxStaggerSeconds > 0f
                    ? depth * request.DropletMaxStaggerSeconds * UnityEngine.Random.Range(0.6f, 1f)
                    : 0f;

                SpawnSingle(request, request.Position + dropletOffset, dropletScale, appearDelay);
            }
        }

        private static void SpawnSingle(Request request, Vector3 position, float scale, float appearDelay)
        {
            // A null result from CreateDecal is skipped, so nothing below runs for it.
            BloodGroundDecal decal = CreateDecal(PickPrefab(request), position);

            if (decal == null)
            {
                return;
            }

            // A random spin around Z hides the fact that every decal uses the same sprite.
            decal.transform.rotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            decal.transform.localScale = Vector3.one * scale;

            // Lifetimes are normalised the same way as scale, with a floor of 0.1 s to match the
            // floor inside BloodGroundDecal.Initialize.
            float minLifetime = Mathf.Max(0.1f, Mathf.Min(request.MinLifetime, request.MaxLifetime));
            float maxLifetime = Mathf.Max(minLifetime, Mathf.Max(request.MinLifetime, request.MaxLifetime));

            decal.Initialize(
                UnityEngine.Random.Range(minLifetime, maxLifetime),
                request.FadeDuration,
                request.Color,
                request.DriedColor,
                request.DryFraction,
                request.SortingOrder,
                appearDelay);
            // Registered after Initialize, so trimming the queue can destroy even a decal that was
            // just set up when the cap is very small.
            RegisterDecal(decal, request.MaxActiveDecals);
        }

        private static GameObject PickPrefab(Request request)
        {
            if (request.DecalVariants == null || request.DecalVariants.Length == 0)
            {
                return request.DecalPrefab;
            }

            // Start at a random variant, then walk forward in case an entry was
            // left empty in the inspector.
            int startIndex = UnityEngine.Random.Range(0, request.DecalVariants.Length);

            for (int offset = 0; offset < request.DecalVariants.Length; offset++)
            {
                GameObject candidate = request.DecalVariants[(startIndex + offset) % request.DecalVariants.Length];

                if (candidate != null)
                {
                    return candidate;
                }
            }

            // Used when every variant entry is empty.
            return request.DecalPrefab;
        }

        private static BloodGroundDecal CreateDecal(GameObject decalPrefab, Vector3 position)
        {
            // Without a prefab, a bare GameObject is made, so the decal uses the fallback sprite.
            GameObject instance = decalPrefab != null
                ? UnityEngine.Object.Instantiate(decalPrefab, position, Quaternion.identity)
                : new GameObject("Blood Ground Decal");

            // Set again after Instantiate so the bare GameObject branch also ends up at the hit
            // position.
            instance.transform.position = position;

            // The SpriteRenderer is added before the decal component, so the decal's Awake, which
            // runs during AddComponent, finds a renderer to cache.
            if (!instance.TryGetComponent<SpriteRenderer>(out _))
            {
                instance.AddComponent<SpriteRenderer>();
            }

            if (!instance.TryGetComponent<BloodGroundDecal>(out BloodGroundDecal decal))
            {
                decal = instance.AddComponent<BloodGroundDecal>();
            }

            return decal;
        }

        private static void RegisterDecal(BloodGroundDecal decal, int maxActiveDecals)
        {
            if (decal == null)
            {
                return;
            }

            activeDecals.Enqueue(decal);
            // The cap is at least 1. Decals are trimmed oldest first until the queue fits, and
            // only the newest request's cap applies.
            int maxDecals = Mathf.Max(1, maxActiveDecals);

            while (activeDecals.Count > maxDecals)
            {
                BloodGroundDecal oldestDecal = activeDecals.Dequeue();
                // Decals whose lifetime already destroyed them compare equal to null here and are
                // only dropped from the queue.
                if (oldestDecal != null)
                {
                    UnityEngine.Object.Destroy(oldestDecal.gameObject);
                }
            }
        }
    }
}
