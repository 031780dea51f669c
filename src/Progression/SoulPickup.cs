/*
 * A collectible orb that gets a decaying push in a random direction when enabled, then steers
 * toward the object found by the player tag once it is inside the magnet radius. Update runs this
 * each frame: expiry, a throttled player lookup, the push, a distance check, the magnet pull, then
 * visual bob and fade. Collection adds experience to the player's PlayerExperience if one was
 * found and banks currency through MetaProgress. It also plays a sound, spawns an optional effect
 * and destroys the orb. The magnet radius is scaled by a static multiplier that all orbs read.
 */
using TopDown.Audio;
using UnityEngine;

namespace TopDown.Progression
{
    // LIFECYCLE: an orb auto-destructs after a short lifetime so a long run
    // can't accumulate one orb per kill (which would quickly tank framerate).
    // It floats in, magnetizes toward the player when close enough, and fades
    // out and despawns if never collected.
    public class SoulPickup : MonoBehaviour
    {
        [Header("Value")]
        [SerializeField, Min(1)] private int experienceValue = 1;

        [Tooltip("Souls banked into persistent meta-currency (for the shop) when collected.")]
        [SerializeField, Min(0)] private int currencyValue = 1;

        [Header("Magnet")]
        [SerializeField] private float magnetRange = 2.4f;
        [SerializeField] private float magnetSpeed = 11f;
        [SerializeField] private float magnetAcceleration = 26f;
        [SerializeField] private float collectDistance = 0.3f;

        // The global magnet multiplier is static state shared by every orb;
        // it stays until ResetGlobalMagnetRange is called.
        public static float GlobalMagnetRangeMultiplier { get; private set; } = 1f;

        /// <summary>
        /// Negative fractions are clamped to zero, so the multiplier can only grow. For example,
        /// two bonuses of 0.25 give 1.5, which widens a 2.4 range to 3.6.
        /// </summary>
        public static void AddGlobalMagnetRangeBonus(float fraction)
        {
            GlobalMagnetRangeMultiplier += Mathf.Max(0f, fraction);
        }

        public static void ResetGlobalMagnetRange()
        {
            GlobalMagnetRangeMultiplier = 1f;
        }

        [Header("Spawn Pop")]
        [SerializeField] private float popSpeed = 3.5f;
        [SerializeField] private float popDamping = 9f;

        [Header("Lifetime")]
        [SerializeField] private float lifetime = 25f;
        [SerializeField] private float fadeDuration = 1.5f;

        [Header("Idle Motion")]
        [SerializeField] private float bobAmplitude = 0.08f;
        [SerializeField] private float bobFrequency = 2.5f;

        [Header("Collect Feedback")]
        [SerializeField] private GameObject collectVfxPrefab;
        [SerializeField] private float collectVfxLifetime = 0.6f;
        [SerializeField] private AudioCue collectCue;

        [Header("Targeting")]
        [SerializeField] private string playerTag = "Player";

        private Transform player;
        private PlayerExperience playerExperience;
        private Vector2 popVelocity;
        private float currentMagnetSpeed;
        private float age;
        private float playerSearchTimer;
        private bool collected;
        private SpriteRenderer[] renderers;
        private Transform bobTarget;
        private Vector3 bobBaseLocalPosition;

        // Set by the spawner at instantiation to give this orb its values.
        public void Configure(int xpValue)
        {
            // A zero or negative value still awards one point. This overload leaves currencyValue
            // at its serialized value.
            experienceValue = Mathf.Max(1, xpValue);
        }

        public void Configure(int xpValue, int soulCurrency)
        {
            experienceValue = Mathf.Max(1, xpValue);
            currencyValue = Mathf.Max(0, soulCurrency);
        }

        private void Awake()
        {
            // Inactive children are included, so renderers under disabled child objects are faded
            // too.
            renderers = GetComponentsInChildren<SpriteRenderer>(true);

            if (transform.childCount > 0)
            {
                // Only the first child bobs, through its local position. The root's world
                // position, moved by the push and the magnet, never takes on the bob offset.
                bobTarget = transform.GetChild(0);
                bobBaseLocalPosition = bobTarget.localPosition;
            }
        }

        private void OnEnable()
        {
            // Each orb gets its own scatter direction, so orbs spawned together spread out.
            float angle = Random.Range(0f, Mathf.PI * 2f);
            popVelocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * popSpeed;
            currentMagnetSpeed = 0f;
            age = 0f;
            collected = false;
            // playerSearchTimer is not reset here. If this lookup fails on a fresh orb, the timer
            // is already at zero, so Update retries on its first frame.
            CachePlayer();
        }

        private void Update()
        {
            if (collected)
            {
                return;
            }

            float deltaTime = Time.deltaTime;
            age += deltaTime;

            // Expiry is checked before any movement, so an orb that has reached its lifetime is
            // removed even when the player is in range.
            if (age >= lifetime)
            {
                Destroy(gameObject);
                return;
            }

            if (player == null)
            {
                // While no player is known, the scene-wide tag search repeats at most every 0.5
                // seconds.
                playerSearchTimer -= deltaTime;
                if (playerSearchTimer <= 0f)
                {
                    CachePlayer();
                    playerSearchTimer = 0.5f;
                }
            }

            // Lerp only approaches zero, so the push stops once speed falls below 0.01 (squared,
            // 0.0001).
            if (popVelocity.sqrMagnitude > 0.0001f)
            {
                transform.position += (Vector3)(popVelocity * deltaTime);
                // At 60 fps with damping 9, the factor is 0.15, so the velocity keeps 85% each
                // frame. The clamp keeps long frames from overshooting past zero.
                popVelocity = Vector2.Lerp(
                    popVelocity,
                    Vector2.zero,
                    Mathf.Clamp01(popDamping * deltaTime));
            }

            if (player != null)
            {
                Vector2 toPlayer = (Vector2)player.position - (Vector2)transform.position;
                float distance = toPlayer.magnitude;

                // This check uses the position after this frame's push but before the magnet pull.
                if (distance <= collectDistance)
                {
                    Collect();
                    return;
                }

                if (distance <= magnetRange * GlobalMagnetRangeMultiplier)
                {
                    // Speed ramps up from zero. With acceleration 26 and a cap of 11, full speed
                    // comes after about 0.42 seconds inside the range.
                    currentMagnetSpeed = Mathf.MoveTowards(
                        currentMagnetSpeed,
                        magnetSpeed,
                        magnetAcceleration * deltaTime);
                    float step = currentMagnetSpeed * deltaTime;
                    transform.position += (Vector3)(toPlayer.normalized * step);
                }
                else
                {
                    // Leaving the range resets the speed, so the ramp starts over on re-entry.
                    currentMagnetSpeed = 0f;
                }
            }

            ApplyIdleBob();
            ApplyFadeOut();
        }

        private void ApplyIdleBob()
        {
            if (bobAmplitude <= 0f || bobTarget == null)
            {
                return;
            }

            // The instance ID shifts the phase so neighbouring orbs don't bob in unison.
            // bobFrequency is in cycles per second.
            float offset = Mathf.Sin((age + GetInstanceID() * 0.001f) * bobFrequency * Mathf.PI * 2f) * bobAmplitude;
            bobTarget.localPosition = bobBaseLocalPosition + new Vector3(0f, offset, 0f);
        }

        private void ApplyFadeOut()
        {
            // Alpha falls linearly to zero over the last fadeDuration seconds. With lifetime 25
            // and fade 1.5, alpha is 0.5 at age 24.25. Any alpha the sprites had before is
            // overwritten.
            float remaining = lifetime - age;
            if (remaining > fadeDuration || fadeDuration <= 0f || renderers == null)
            {
                return;
            }

            float t = Mathf.Clamp01(remaining / fadeDuration);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null)
                {
                    continue;
                }

                Color color = renderers[i].color;
                color.a = t;
                renderers[i].color = color;
            }
        }

        private void Collect()
        {
            if (collected)
            {
                return;
            }

            // Destroy takes effect only at the end of the frame, so this flag also makes Update
            // return early until then.
            collected = true;

            // Without a PlayerExperience no experience is given, but currency, sound and effect
            // still happen.
            if (playerExperience != null)
            {
                playerExperience.AddExperience(experienceValue);
            }

            MetaProgress.AddSouls(currencyValue);
            GameAudio.PlaySfx(collectCue, transform.position);

            if (collectVfxPrefab != null)
            {
                GameObject vfx = Instantiate(collectVfxPrefab, transform.position, Quaternion.identity);
                // The effect is not parented to the orb, so it outlives the orb and is destroyed
                // on its own timer.
                Destroy(vfx, collectVfxLifetime);
            }

            Destroy(gameObject);
        }

        private void CachePlayer()
        {
            if (string.IsNullOrEmpty(playerTag))
            {
                return;
            }

            GameObject playerObject = GameObject.FindGameObjectWithTag(playerTag);
            if (playerObject == null)
            {
                return;
            }

            // player is set even when no PlayerExperience is found, so the orb still magnetizes
            // and can be collected.
            player = playerObject.transform;
            // The tagged object itself is checked first, then its children.
            playerObject.TryGetComponent(out playerExperience);
            if (playerExperience == null)
            {
                playerExperience = playerObject.GetComponentInChildren<PlayerExperience>();
            }
        }
    }
}
