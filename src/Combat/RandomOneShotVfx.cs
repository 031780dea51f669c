/*
 * Spawns one randomly chosen prefab from a list of variants at a position, with a rotation taken
 * from a direction, a random spin or neither, plus optional jitter, random uniform scale and
 * horizontal mirroring. Play gets a prefab from PickVariant and works out the rotation and mirror
 * flag. It spawns through VfxPool.Spawn only for pooled SpriteSheetVfx prefabs and uses
 * Instantiate for everything else. It then writes the scale and, for instances that are not sprite
 * sheets, arms a VfxLifetime timer. Through firedDirection it also reports the facing it actually
 * used.
 */
using System;
using UnityEngine;

namespace TopDown.Combat
{
    // Reusable random one-shot VFX picker. Pick variants, optionally align to a
    // direction, optionally auto-cleanup.
    [Serializable]
    public class RandomOneShotVfx
    {
        [Tooltip("One is picked at random each time. Add several blood/dust variants here.")]
        [SerializeField] private GameObject[] variants;
        [Tooltip("Random uniform scale range applied on spawn (x = min, y = max). Use (1,1) for none.")]
        [SerializeField] private Vector2 uniformScaleRange = Vector2.one;
        [Tooltip("Rotate the VFX to face the hit / attack direction.")]
        [SerializeField] private bool alignToDirection;
        [Tooltip("Give the VFX a fully random Z rotation (good for splats). Ignored if 'Align To Direction' is on.")]
        [SerializeField] private bool randomizeRotation = true;

        [Tooltip("For side-on effects: when the direction points left, mirror the VFX horizontally instead of " +
                 "rotating it 180° (a 180° spin also flips it vertically, making it look upside-down). Keeps the " +
                 "effect upright. Overrides 'Align To Direction' for the horizontal axis.")]
        [SerializeField] private bool mirrorHorizontallyForLeft;

        [Tooltip("Always mirror the VFX horizontally. Use to flip which way a directional effect " +
                 "(e.g. counter smoke) trails. Combines with 'Mirror Horizontally For Left' (both on = " +
                 "cancels out when facing left).")]
        [SerializeField] private bool flipHorizontal;

        [Tooltip("Extra +/- degrees of random rotation on top of the base orientation.")]
        [SerializeField] private float rotationJitterDegrees;

        [Tooltip("Reuse instances from a shared pool (only used for SpriteSheetVfx prefabs). Uncheck for particle/animator prefabs.")]
        [SerializeField] private bool usePool = true;

        [Tooltip("If > 0, the spawned instance is force-cleaned after this many seconds. Set this for particle/animator prefabs that don't stop themselves.")]
        [SerializeField] private float fallbackLifetime;

        /// <summary>
        /// True when at least one slot is non-null; a null array, an empty one or one holding only
        /// nulls reports false, which matches the cases where PickVariant yields no prefab.
        /// </summary>
        public bool HasVariants
        {
            get
            {
                if (variants == null)
                {
                    return false;
                }

                for (int i = 0; i < variants.Length; i++)
                {
                    if (variants[i] != null)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        // Picks a random variant at the position, oriented/scaled, and arms its cleanup.
        // Returns the spawned instance (and the firedDirection as the actual facing).
        public GameObject Play(Vector3 position, Vector2 direction = default)
        {
            return Play(position, direction, out _);
        }

        /// <summary>
        /// firedDirection is assigned first so it has a value even on the early null returns, where
        /// it simply echoes the input direction.
        /// </summary>
        public GameObject Play(Vector3 position, Vector2 direction, out Vector2 firedDirection)
        {
            firedDirection = direction;

            GameObject prefab = PickVariant();
            if (prefab == null)
            {
                return null;
            }

            // Directions shorter than 0.01 (squared length 0.0001), including the default zero
            // vector, count as no direction, so alignment is skipped for them.
            bool hasDirection = direction.sqrMagnitude > 0.0001f;

            // Horizontal "flip" path: mirror instead of rotating 180°. A 180° spin also flips
            // the art vertically (upside-down); scale -1 on X is a clean side-on mirror.
            bool mirrorLeft = mirrorHorizontallyForLeft && direction.x < -0.0001f;
            // flipHorizontal mirrors the VFX in addition to any directional mirror (paired -> cancel).
            bool mirror = mirrorLeft ^ flipHorizontal;

            Quaternion rotation = Quaternion.identity;
            // Alignment is skipped whenever mirrorHorizontallyForLeft is on, and the random branch
            // also needs alignToDirection off, so in that case (or when aligning without a
            // direction) the base rotation stays identity. Example: direction (0, 1) with
            // alignment on gives atan2(1, 0) = 90°.
            if (alignToDirection && !mirrorHorizontallyForLeft && hasDirection)
            {
                float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
                rotation = Quaternion.Euler(0f, 0f, angle);
            }
            else if (randomizeRotation && !alignToDirection)
            {
                rotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            }

            if (rotationJitterDegrees > 0f)
            {
                // Jitter multiplies onto whichever base rotation was chosen, so identity and
                // aligned orientations get it too.
                rotation *= Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-rotationJitterDegrees, rotationJitterDegrees));
            }

            // The X axis points along travel (left, in the mirrored case).
            firedDirection = rotation * (mirror ? Vector3.left : Vector3.right);

            // The pool is used only when usePool is set and the prefab carries a SpriteSheetVfx;
            // every other prefab is instantiated whatever usePool says.
            bool isSpriteSheet = prefab.GetComponent<SpriteSheetVfx>() != null;
            GameObject spawned = usePool && isSpriteSheet
                ? VfxPool.Spawn(prefab, position, rotation)
                : UnityEngine.Object.Instantiate(prefab, position, rotation);

            if (spawned == null)
            {
                return null;
            }

            // Min/Max lets the range be entered in either order: (1.2, 0.8) samples between 0.8
            // and 1.2. A range of (1, 1) leaves the spawned instance's existing localScale
            // untouched unless mirroring is needed.
            float minScale = Mathf.Min(uniformScaleRange.x, uniformScaleRange.y);
            float maxScale = Mathf.Max(uniformScaleRange.x, uniformScaleRange.y);
            bool wantsRandomScale = !Mathf.Approximately(minScale, 1f) || !Mathf.Approximately(maxScale, 1f);

            // Scale and horizontal mirror both write to localScale; doing them in one assignment
            // keeps one from overwriting the other.
            if (wantsRandomScale || mirror)
            {
                float scale = wantsRandomScale ? UnityEngine.Random.Range(minScale, maxScale) : 1f;
                // Example: a sampled scale of 0.9 with mirror on gives (-0.9, 0.9, 0.9); mirror
                // alone keeps scale 1 and only negates X.
                spawned.transform.localScale = new Vector3(mirror ? -scale : scale, scale, scale);
            }

            if (fallbackLifetime > 0f && !isSpriteSheet)
            {
                // An existing VfxLifetime on the instance is reused rather than adding a second
                // one.
                VfxLifetime lifetime = spawned.TryGetComponent(out VfxLifetime existing)
                    ? existing
                    : spawned.AddComponent<VfxLifetime>();
                lifetime.Begin(fallbackLifetime);
            }

            // SpriteSheetVfx prefabs configure their own duration/pooling, so we don't add a fallback there.
            return spawned;
        }

        private GameObject PickVariant()
        {
            if (variants == null || variants.Length == 0)
            {
                return null;
            }

            // A single slot is returned as it is, even when it is null.
            if (variants.Length == 1)
            {
                return variants[0];
            }

            // Scans from a random start and wraps around, so a null slot hands its pick to the
            // next non-null entry. Example: three slots, start 2 and slot 2 empty, so index (2 +
            // 1) % 3 = 0 is tried next.
            int start = UnityEngine.Random.Range(0, variants.Length);
            for (int attempt = 0; attempt < variants.Length; attempt++)
            {
                GameObject candidate = variants[(start + attempt) % variants.Length];
                if (candidate != null)
                {
                    return candidate;
                }
            }

            return null;
        }
    }
}
