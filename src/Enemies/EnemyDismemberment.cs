/*
 * Detaches an enemy's arm and head as flying sprite parts, and replaces a beheaded enemy with an
 * animated corpse. Awake caches the health component, the optional slice death effect and the body
 * renderer, and OnEnable subscribes to the health events. When health falls to 1, one arm launches
 * and the crippling stain, drip and slow are applied. On death, the arm launches if it is still
 * attached, then the head, and then a headless corpse replaces the slice death effect. The
 * armDetached flag is shared by both paths, so at most one arm is ever launched.
 */
using TopDown.Combat;
using UnityEngine;

namespace TopDown.Enemies
{
    // When an enemy drops to its last point of health, its arm visually detaches, gets shoved
    // in the direction of the last hit (with gravity and a blood trail), lies on the ground and
    // fades. A lethal hit sends the head (and the arm, if still attached) flying and leaves a
    // headless corpse that falls, rests on the ground and then fades.
    [RequireComponent(typeof(EnemyHealth))]
    public class EnemyDismemberment : MonoBehaviour
    {
        [Header("Part Sprites")]
        [SerializeField] private Sprite armSprite;
        [SerializeField] private Sprite headSprite;

        /// <summary>
        /// The X value is negated at launch when the body renderer is flipped, so set it for a
        /// right-facing sprite.
        /// </summary>
        [Header("Spawn Offsets (local, X mirrors with facing)")]
        [Tooltip("Where the arm detaches from, relative to the enemy pivot.")]
        [SerializeField] private Vector2 armOffset = new Vector2(0.16f, 0.5f);
        [Tooltip("Where the head detaches from, relative to the enemy pivot.")]
        [SerializeField] private Vector2 headOffset = new Vector2(0f, 0.72f);

        [Header("Launch Arc")]
        [SerializeField] private float launchSpeedMin = 2.2f;
        [SerializeField] private float launchSpeedMax = 3.6f;
        [SerializeField] private float upwardSpeedMin = 3.2f;
        [SerializeField] private float upwardSpeedMax = 4.6f;
        /// <summary>
        /// Passed to each part along with the rolled launch speeds; the effective speeds are scaled
        /// per part by the energy multiplier given to LaunchPart.
        /// </summary>
        [SerializeField] private float gravityStrength = 13f;
        [Tooltip("Random cone (degrees) applied around the hit direction.")]
        [SerializeField] private float directionJitterDegrees = 32f;
        [SerializeField] private float spinSpeedMin = 320f;
        [SerializeField] private float spinSpeedMax = 720f;

        [Header("Blood Trail")]
        [SerializeField] private Color bloodTrailColor = new Color(0.62f, 0.05f, 0.06f, 0.95f);
        [Tooltip("Seconds between trail droplets while the part is airborne.")]
        [SerializeField] private float bloodTrailInterval = 0.03f;

        [Header("Parts On The Ground")]
        [SerializeField] private float partRestSeconds = 8f;
        [SerializeField] private float partFadeSeconds = 2f;

        [Header("Crippled (arm lost)")]
        [Tooltip("Dark blood stain drawn over the shoulder to sell the missing arm, plus a periodic blood drip.")]
        [SerializeField] private bool bleedFromStump = true;
        [Header("Stump Stain Placement")]
        [Tooltip("Local position of the blood stain over the missing arm (positive X = right side; mirrors when the sprite faces left). Drag the cyan handle in the Scene view to tune per prefab.")]
        [SerializeField] private Vector2 stumpStainOffset = new Vector2(0.16f, 0.5f);
        [SerializeField] private Color stumpStainColor = new Color(0.22f, 0.02f, 0.03f, 1f);
        [Tooltip("Scale of the stain blob (1 = about a quarter tile).")]
        [SerializeField] private float stumpStainScale = 1f;
        [SerializeField] private Color stumpDripColor = new Color(0.62f, 0.05f, 0.06f, 0.95f);
        [Tooltip("Seconds between blood drip droplets while the crippled enemy is alive.")]
        [SerializeField] private float stumpDripInterval = 0.35f;
        [Tooltip("Rotation of the stain blob in degrees.")]
        [SerializeField] private float stumpStainRotation;
        [Tooltip("Movement speed multiplier applied while the enemy is missing an arm (1 = no slow).")]
        [SerializeField, Range(0.1f, 1f)] private float crippledSpeedMultiplier = 0.65f;

        [Header("Headless Body")]
        [Tooltip("Falling animation frames of the headless body; the last frame stays as the corpse.")]
        [SerializeField] private Sprite[] headlessBodyFrames;
        [Tooltip("Renderer used to copy facing/material/sorting onto parts and corpse. Auto-found when empty.")]
        [SerializeField] private SpriteRenderer bodyRenderer;
        [SerializeField] private float headlessFramesPerSecond = 10f;
        [SerializeField] private float corpseRestSeconds = 8f;
        [SerializeField] private float corpseFadeSeconds = 2f;

        private EnemyHealth enemyHealth;
        private SamuraiSliceDeathEffect sliceDeathEffect;
        /// <summary>
        /// Set by whichever comes first, the 1-HP hit or the death, so that the second path does
        /// not launch a second arm.
        /// </summary>
        private bool armDetached;
        private bool suppressed;

        private void Awake()
        {
            // RequireComponent keeps an EnemyHealth on the object. The slice effect and renderer
            // are optional and may stay null.
            TryGetComponent(out enemyHealth);
            TryGetComponent(out sliceDeathEffect);
            if (bodyRenderer == null)
            {
                TryGetComponent(out bodyRenderer);
            }
        }

        private void OnEnable()
        {
            if (enemyHealth != null)
            {
                // Awake runs before OnEnable, so enemyHealth is already resolved here. Each
                // subscription is paired with the removal in OnDisable, which keeps re-enabling
                // from adding duplicate handlers.
                enemyHealth.HealthChanged += OnHealthChanged;
                enemyHealth.Died += OnDied;
            }
        }

        private void OnDisable()
        {
            if (enemyHealth != null)
            {
                enemyHealth.HealthChanged -= OnHealthChanged;
                enemyHealth.Died -= OnDied;
            }
        }

        // Keeps the enemy's death from launching parts or spawning the headless corpse.
        public void SuppressNextDeath()
        {
            suppressed = true;
        }

        private void OnHealthChanged(EnemyHealth health, int currentHealth, int maxHealth)
        {
            // The arm comes off only on the change that leaves exactly 1 HP below the maximum. For
            // example, with max 3, a hit from 2 to 1 detaches it. With max 1, the health of 1 is
            // full health, so the arm waits for OnDied.
            if (armDetached || currentHealth != 1 || currentHealth >= maxHealth)
            {
                return;
            }

            armDetached = true;
            LaunchPart(armSprite, armOffset, 1f);
            ApplyCrippleEffects();
        }

        // Crippled look-and-handling: dark blood stain over the stump plus a periodic blood drip
        // while the enemy lives, and a slowed movement speed on the duelists.
        private void ApplyCrippleEffects()
        {
            // The component check keeps a second stain and drip from being added if the effect
            // runs again.
            if (bleedFromStump && !TryGetComponent<ArmStumpBleed>(out _))
            {
                ArmStumpBleed stumpBleed = gameObject.AddComponent<ArmStumpBleed>();
                stumpBleed.Configure(bodyRenderer, stumpStainOffset, stumpStainRotation, stumpStainColor, stumpStainScale, stumpDripColor, stumpDripInterval);
            }

            // A multiplier of 1 means no slow, so neither duelist is touched in that case.
            if (crippledSpeedMultiplier < 1f)
            {
                if (TryGetComponent(out EnemyShadowDuelist shadow))
                {
                    shadow.ApplyCrippleSpeedMultiplier(crippledSpeedMultiplier);
                }
                if (TryGetComponent(out EnemySwordsmanDuelist swordsman))
                {
                    swordsman.ApplyCrippleSpeedMultiplier(crippledSpeedMultiplier);
                }
            }
        }

        private void OnDied(EnemyHealth health)
        {
            // Once SuppressNextDeath has set this, the death produces no arm, no head and no
            // corpse. The slice death effect is also left unsuppressed.
            if (suppressed)
            {
                return;
            }

            if (!armDetached)
            {
                armDetached = true;
                // The arm launched at death uses 0.85 energy and the head uses 1.15. With the
                // default ranges, the head flies at 2.53 to 4.14 horizontally and the arm at 1.87
                // to 3.06.
                LaunchPart(armSprite, armOffset, 0.85f);
            }

            LaunchPart(headSprite, headOffset, 1.15f);
            SpawnHeadlessCorpse();
        }

        private void LaunchPart(Sprite partSprite, Vector2 localOffset, float energyMultiplier)
        {
            // A missing sprite skips that part entirely, including the launch-direction roll.
            if (partSprite == null)
            {
                return;
            }

            bool facingLeft = bodyRenderer != null && bodyRenderer.flipX;
            // The offset is mirrored by the body flip. With the default arm offset (0.16, 0.5), a
            // left-facing enemy spawns the arm at (-0.16, 0.5) from its pivot.
            Vector3 localPosition = new Vector3(facingLeft ? -localOffset.x : localOffset.x, localOffset.y, 0f);

            GameObject partObject = new GameObject(name + "_" + partSprite.name);
            partObject.transform.position = transform.position + localPosition;
            partObject.transform.rotation = Quaternion.identity; // world-space part ignores body flip

            SpriteRenderer partRenderer = partObject.AddComponent<SpriteRenderer>();
            partRenderer.sprite = partSprite;
            if (bodyRenderer != null)
            {
                partRenderer.sortingLayerID = bodyRenderer.sortingLayerID;
                // The +2 draws the part above the body and the corpse, which share the body's
                // sorting order.
                partRenderer.sortingOrder = bodyRenderer.sortingOrder + 2;
                partRenderer.flipX = facingLeft;
            }

            Vector2 launchDirection = ResolveLaunchDirection();
            DismemberedPart part = partObject.AddComponent<DismemberedPart>();
            part.Initialize(
                launchDirection,
                Random.Range(launchSpeedMin, launchSpeedMax) * energyMultiplier,
                Random.Range(upwardSpeedMin, upwardSpeedMax) * energyMultiplier,
                Mathf.Max(0.05f, localOffset.y),
                gravityStrength,
                Random.Range(spinSpeedMin, spinSpeedMax),
                bloodTrailColor,
                bloodTrailInterval,
                partRestSeconds,
                partFadeSeconds);
        }

        private Vector2 ResolveLaunchDirection()
        {
            // LastHitDirection supplies the direction. Anything shorter than 0.01 units counts as
            // no direction, and a random direction is used instead.
            Vector2 direction = enemyHealth != null ? enemyHealth.LastHitDirection : Vector2.zero;
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = Random.insideUnitCircle.normalized;
            }

            float jitter = Random.Range(-directionJitterDegrees, directionJitterDegrees);
            // The jitter is a rotation around Z. With a hit straight right and a roll of +20, the
            // part leaves at 20 degrees above the horizontal.
            return (Vector2)(Quaternion.Euler(0f, 0f, jitter) * (Vector3)direction.normalized);
        }

        private void SpawnHeadlessCorpse()
        {
            // Without frames there is no corpse, and the slice effect is not suppressed, so it
            // still plays.
            if (headlessBodyFrames == null || headlessBodyFrames.Length == 0)
            {
                return;
            }

            if (sliceDeathEffect != null)
            {
                sliceDeathEffect.Suppress();
            }

            GameObject corpseObject = new GameObject(name + "_Headless");
            corpseObject.transform.position = transform.position;

            SpriteRenderer corpseRenderer = corpseObject.AddComponent<SpriteRenderer>();
            corpseRenderer.sprite = headlessBodyFrames[0];
            if (bodyRenderer != null)
            {
                corpseRenderer.flipX = bodyRenderer.flipX;
                Color color = bodyRenderer.color;
                // Any fade already in the body's tint is dropped so the corpse starts fully
                // opaque. The corpse fades itself later.
                color.a = 1f;
                corpseRenderer.color = color;
                corpseRenderer.sortingLayerID = bodyRenderer.sortingLayerID;
                corpseRenderer.sharedMaterial = bodyRenderer.sharedMaterial;
                corpseRenderer.sortingOrder = bodyRenderer.sortingOrder;
            }
            else
            {
                // This sorts by height, so lower objects draw on top. A corpse at y = 2.5 gets
                // order -250.
                corpseRenderer.sortingOrder = -Mathf.RoundToInt(transform.position.y * 100f);
            }

            HeadlessCorpsePlayback playback = corpseObject.AddComponent<HeadlessCorpsePlayback>();
            // The SpriteRenderer was added above, which matters because Configure finds it with
            // TryGetComponent.
            playback.Configure(headlessBodyFrames, headlessFramesPerSecond, corpseRestSeconds, corpseFadeSeconds);
        }
    }

    // One-shot tumble for the headless body: plays the falling frames at a readable pace,
    // holds the last frame as the corpse, then fades and self-destructs.
    public class HeadlessCorpsePlayback : MonoBehaviour
    {
        private SpriteRenderer corpseRenderer;
        private Sprite[] frames;
        private float framesPerSecond = 10f;
        private float restSeconds = 8f;
        private float fadeSeconds = 2f;
        /// <summary>
        /// Captured in Configure. The fade scales this color's alpha rather than the current alpha,
        /// so the fade is linear.
        /// </summary>
        private Color initialColor = Color.white;
        private float elapsed;

        public void Configure(Sprite[] animationFrames, float fps, float restLifetimeSeconds, float fadeDurationSeconds)
        {
            frames = animationFrames;
            framesPerSecond = Mathf.Max(1f, fps);
            restSeconds = Mathf.Max(0.5f, restLifetimeSeconds);
            // The floors keep the frame and fade divisions positive. The fade floor of 0.05 keeps
            // fadeProgress from dividing by zero.
            fadeSeconds = Mathf.Max(0.05f, fadeDurationSeconds);
            TryGetComponent(out corpseRenderer);
            if (corpseRenderer != null)
            {
                initialColor = corpseRenderer.color;
            }
        }

        private void Update()
        {
            // Until Configure has run and found a renderer and frames, the component does nothing
            // and never destroys itself.
            if (corpseRenderer == null || frames == null || frames.Length == 0)
            {
                return;
            }

            elapsed += Time.deltaTime;

            // Hold on the last frame so the corpse stays on the ground.
            int frameIndex = Mathf.Min(Mathf.FloorToInt(elapsed * framesPerSecond), frames.Length - 1);
            corpseRenderer.sprite = frames[frameIndex];

            // Timeline: 5 frames at 10 fps finish at 0.5 s, rest until 8.5 s, fade, and are
            // destroyed at 10.5 s with the default rest and fade times.
            float restStart = frames.Length / framesPerSecond;
            float fadeStart = restStart + restSeconds;
            if (elapsed <= fadeStart)
            {
                return;
            }

            float fadeProgress = (elapsed - fadeStart) / fadeSeconds;
            if (fadeProgress >= 1f)
            {
                // At full progress the object is destroyed, so a fully transparent corpse never
                // lingers.
                Destroy(gameObject);
                return;
            }

            Color color = initialColor;
            color.a = initialColor.a * (1f - fadeProgress);
            corpseRenderer.color = color;
        }
    }
}
