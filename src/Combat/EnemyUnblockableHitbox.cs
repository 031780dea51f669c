using System.Collections.Generic;
using UnityEngine;
using TopDown.Core;

namespace TopDown.Combat
{
    // Self-contained unblockable attack hitbox. It owns its own overlap
    // detection (OnTriggerEnter2D), so the owner only has to drive the
    // active window:
    //     BeginWindow(layers, direction) -> enables the trigger, resets hit set
    //     EndWindow()                    -> disables the trigger, resets hit set
    // Contact calls OneHitHealth.TakeUnblockableHit instead of TakeHit.
    [RequireComponent(typeof(Collider2D), typeof(Rigidbody2D))]
    public class EnemyUnblockableHitbox : MonoBehaviour
    {
        [SerializeField]
        private GameObject impactVfxPrefab;

        [SerializeField]
        private float impactVfxLifetime = 0.4f;

        [Header("Impact Feedback")]
        [SerializeField]
        private bool emitFeedbackOnHit = true;

        [SerializeField]
        private float hitStopDuration = 0.05f;

        [SerializeField]
        private float hitStopTimeScale = 0.1f;

        [SerializeField]
        private float shakeDuration = 0.16f;

        [SerializeField]
        private float shakeMagnitude = 0.16f;

        [SerializeField]
        private Color screenFlashColor = new Color(1f, 0.25f, 0.18f, 1f);

        [SerializeField]
        private float screenFlashDuration = 0.12f;

        [SerializeField]
        private float screenFlashAlpha = 0.4f;

        [Header("Audio")]
        [SerializeField]
        private TopDown.Audio.AudioCue impactCue;

        private readonly HashSet<int> alreadyHitTargetIds = new HashSet<int>();
        private Collider2D triggerCollider;
        private Rigidbody2D triggerRigidbody;
        private LayerMask targetLayers;
        private Vector2 hitDirection = Vector2.down;
        private bool isActiveWindow;

        /// <summary>
        /// The trigger starts disabled, so nothing is hit until BeginWindow.
        /// </summary>
        private void Awake()
        {
            if (TryGetComponent(out triggerCollider) == false)
            {
                Debug.LogError("EnemyUnblockableHitbox requires a Collider2D.", this);
                // Without a collider, setup stops here and the hitbox never detects anything.
                return;
            }

            triggerCollider.isTrigger = true;
            triggerCollider.enabled = false;

            if (TryGetComponent(out triggerRigidbody) == false)
            {
                triggerRigidbody = gameObject.AddComponent<Rigidbody2D>();
            }

            // Kinematic + non-gravity rigidbody is required for the trigger to
            // generate OnTriggerEnter2D against non-kinematic objects without
            // physically pushing them.
            triggerRigidbody.bodyType = RigidbodyType2D.Kinematic;
            triggerRigidbody.gravityScale = 0f;
            triggerRigidbody.simulated = true;
        }

        // Opens the active damage window. `playerLayers` is the layer mask
        // gating which colliders this hitbox can damage; `direction` is the
        // direction passed to the hit. No raycast — the trigger handles
        // detection automatically.
        public void BeginWindow(LayerMask playerLayers, Vector2 direction)
        {
            targetLayers = playerLayers;
            // A zero direction falls back to down instead of normalizing to zero.
            hitDirection = Mathf.Approximately(direction.sqrMagnitude, 0f) ? Vector2.down : direction.normalized;
            // Cleared here as well as in EndWindow, so a window opened without closing the
            // previous one still starts fresh.
            alreadyHitTargetIds.Clear();
            isActiveWindow = true;

            if (triggerCollider != null)
            {
                // The flag, mask and direction are set before enabling, so any enter callback sees
                // the new window.
                triggerCollider.enabled = true;
            }
        }

        // Closes the window. Resets hit-tracking so the next swing can hit the
        // same target again.
        // Not Destroy()'d: the caller owns the hitbox's lifetime.
        public void EndWindow()
        {
            isActiveWindow = false;
            alreadyHitTargetIds.Clear();

            if (triggerCollider != null)
            {
                triggerCollider.enabled = false;
            }
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (isActiveWindow == false)
            {
                return;
            }

            // LayerMask isn't an int, it wraps one in `.value`.
            if (((1 << other.gameObject.layer) & targetLayers.value) == 0)
            {
                return;
            }

            if (TryGetPlayerHealth(other, out OneHitHealth playerHealth) == false)
            {
                return;
            }

            // Each target is hit at most once per window.
            if (alreadyHitTargetIds.Add(playerHealth.GetInstanceID()) == false)
            {
                return;
            }

            // Point on the target nearest the hitbox center; used for both VFX and audio
            // placement.
            Vector2 spawnPosition = other.ClosestPoint(transform.position);
            // Damage is applied before any effect, so VFX, feedback and sound only follow a hit
            // that was delivered.
            playerHealth.TakeUnblockableHit(hitDirection);
            SpawnImpactVfx(spawnPosition);
            EmitFeedback();
            TopDown.Audio.GameAudio.PlaySfx(impactCue, spawnPosition);
        }

        /// <summary>
        /// Lookup order: the collider's own object, then its rigidbody's object, then any parent.
        /// </summary>
        private static bool TryGetPlayerHealth(Collider2D other, out OneHitHealth playerHealth)
        {
            // Direct component on the trigger's own GameObject.
            if (other.TryGetComponent(out playerHealth))
            {
                return true;
            }

            // Collider may live on a child under the same Rigidbody2D.
            Rigidbody2D attachedRigidbody = other.attachedRigidbody;
            if (attachedRigidbody != null && attachedRigidbody.TryGetComponent(out playerHealth))
            {
                return true;
            }

            // Fallback: any parent object.
            playerHealth = other.GetComponentInParent<OneHitHealth>();
            return playerHealth != null;
        }

        private void SpawnImpactVfx(Vector2 spawnPosition)
        {
            if (impactVfxPrefab == null)
            {
                return;
            }

            GameObject impactVfx = Instantiate(impactVfxPrefab, spawnPosition, Quaternion.identity);
            // The VFX is destroyed after its lifetime regardless of what the prefab does.
            Destroy(impactVfx, impactVfxLifetime);
        }

        private void EmitFeedback()
        {
            if (emitFeedbackOnHit == false)
            {
                return;
            }

            // Goes through the resolver under EnemyUnblockableHit, so this feedback can be
            // suppressed or altered there.
            CombatImpactFeedback.Raise(ShakeAction.EnemyUnblockableHit, new CombatImpactFeedback.Request(
                hitStopDuration,
                hitStopTimeScale,
                shakeDuration,
                shakeMagnitude,
                screenFlashDuration,
                screenFlashAlpha,
                screenFlashColor));
        }
    }
}
