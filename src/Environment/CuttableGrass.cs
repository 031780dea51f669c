/*
 * Turns a grass blade into a trigger that bends away from colliders on chosen layers, sways in the
 * wind while idle, and breaks apart when hit. Awake finds the references it needs and may move the
 * sprite onto a runtime child, so the visual transform can rotate and shift without moving the
 * root and its collider. It then records the base pose and sorting that every later animation
 * returns to. Trigger callbacks fill a set of active benders, and that set drives one bend
 * coroutine. Wind is only wanted while the set is empty and no coroutine runs. A cut stops bending
 * and resets the pose, then either splits the sprite into an anchored lower part and a flying
 * upper piece, or spawns one whole piece and hides the renderer.
 */
using System.Collections.Generic;
using TopDown.Combat;
using TopDown.Core;
using UnityEngine;

namespace TopDown.Environment
{
    /// <summary>
    /// Awake turns the required collider into a trigger, so overlapping bodies are not blocked and
    /// the OnTrigger callbacks below fire.
    /// </summary>
    [RequireComponent(typeof(Collider2D))]
    public class CuttableGrass : MonoBehaviour, IDamageable, ISlashHittable
    {
        [Header("References")]
        [SerializeField] private SpriteRenderer grassRenderer;
        [SerializeField] private Collider2D grassCollider;
        [SerializeField] private Transform visualTransform;
        [SerializeField] private YSortRenderer2D ySortRenderer;

        [Header("Touch Bend")]
        [SerializeField] private LayerMask bendTriggerLayers;
        /// <summary>
        /// Only moves the sprite when bendLiftSprite is set, but it also sets the speed of the
        /// position step in BendRoutine.
        /// </summary>
        [SerializeField] private float bendDistance = 0.07f;
        [SerializeField] private float bendDuration = 0.08f;
        [SerializeField] private float returnDuration = 0.16f;
        [SerializeField] private float bendRotationDegrees = 6f;
        [Tooltip("If enabled, the blade also shifts sideways (lifts) while bent. When disabled it only rotates around its pivot.")]
        [SerializeField] private bool bendLiftSprite;
        /// <summary>
        /// If the bender's closest point is nearer to the blade pivot than this, the previous bend
        /// direction is kept. This stops the direction from jumping about when a bender stands
        /// right on the root.
        /// </summary>
        [SerializeField] private float bendDirectionDeadZone = 0.025f;

        [Header("Wind Sway")]
        [Tooltip("Continuous idle sway that gives the grass a sense of volume and life. Disabled while the blade is being stepped on or cut.")]
        [SerializeField] private bool enableWindSway = true;
        [Tooltip("Peak sway rotation in degrees (pivots at the planted base).")]
        [SerializeField] private float windRotationDegrees = 3.5f;
        [Tooltip("Sideways tip drift in local units at peak sway.")]
        [SerializeField] private float windSwayDistance = 0.015f;
        [Tooltip("Base oscillation speed of the sway.")]
        [SerializeField] private float windSpeed = 1.6f;
        [Tooltip("Adds a slow global gust swell on top of the base sine so the field breathes together.")]
        [SerializeField] private float windGustInfluence = 0.4f;
        /// <summary>
        /// Added to the highest bender's sorting order while raiseSortingWhileSteppedOn is set, so
        /// with 1 the blade draws one order above that bender.
        /// </summary>
        [SerializeField] private int sortingOrderAboveBender = 1;

        [Header("Depth Experiment")]
        [SerializeField] private bool raiseSortingWhileSteppedOn;

        [Header("Cut Piece")]
        [SerializeField] private bool spawnCutPiece = true;
        [SerializeField] private bool leaveLowerHalfAnchored = true;
        [Range(0.1f, 0.9f)]
        [SerializeField] private float anchoredLowerHeightRatio = 0.5f;
        [SerializeField] private float launchDistance = 0.18f;
        [SerializeField] private float liftHeight = 0.16f;
        [SerializeField] private float fallDistance = 0.36f;
        [SerializeField] private float cutHangDuration = 0.12f;
        [SerializeField] private float cutFallDuration = 0.45f;
        [SerializeField] private float cutSpinDegrees = 75f;
        [SerializeField] private bool fadeCutPieceOut = true;
        [SerializeField] private int cutPieceSortingOrderOffset = 1;

        /// <summary>
        /// Colliders now overlapping on a bend layer. It is a set, so the Stay callbacks that
        /// repeat every step add nothing twice. It is cleared on disable and on cut.
        /// </summary>
        private readonly HashSet<Collider2D> activeBenders = new HashSet<Collider2D>();

        /// <summary>
        /// Set while BendRoutine runs. WantsWind and TryRegisterBender check it, so wind never
        /// writes the transform during a bend and no second coroutine starts.
        /// </summary>
        private Coroutine bendRoutine;
        private Vector3 baseVisualLocalPosition;
        private Quaternion baseVisualLocalRotation;
        private int baseSortingLayerId;
        private int baseSortingOrder;
        private Vector2 currentBendDirection = Vector2.up;
        private bool isCut;
        private float windPhase;

        public bool ShouldEmitSlashFeedback => false;

        private void Awake()
        {
            // An empty field tries the SpriteRenderer on this object first, then one on a child.
            if (grassRenderer == null && !TryGetComponent(out grassRenderer))
            {
                grassRenderer = GetComponentInChildren<SpriteRenderer>();
            }

            if (grassCollider == null)
            {
                TryGetComponent(out grassCollider);
            }

            if (ySortRenderer == null)
            {
                TryGetComponent(out ySortRenderer);
            }

            // Must come before RefreshBasePose, so the captured pose belongs to the final visual
            // transform and not to a renderer that is about to be replaced.
            EnsureStableVisualTransform();

            if (grassCollider != null)
            {
                grassCollider.isTrigger = true;
            }

            // The phase comes from the position, so nearby blades sway out of step in a fixed
            // pattern. For example, position (1, 2) gives 1.7 + 1.8 = 3.5, which is below 2π and
            // stays 3.5. Negative positions give a negative remainder, and Sin still accepts that.
            windPhase = (transform.position.x * 1.7f + transform.position.y * 0.9f) % (Mathf.PI * 2f);
            RefreshBasePose();
        }

        private void Start()
        {
            // Captures the base pose and sorting a second time. It skips this once a bend has
            // begun or the blade is cut, because the current transform is then no longer the rest
            // pose.
            if (!isCut && activeBenders.Count == 0)
            {
                RefreshBasePose();
            }
        }

        public Vector3 WorldPosition => transform.position;

        public bool WantsWind => enableWindSway && !isCut && visualTransform != null && bendRoutine == null && activeBenders.Count == 0;

        /// <summary>
        /// The sway is a sine around this blade's phase plus a gust term scaled by
        /// windGustInfluence, so it ranges over about ±(1 + windGustInfluence). With the defaults
        /// and a strength of 1, a sway of 1.4 gives a z rotation of -4.9 degrees and a drift of
        /// 0.021. Negative speed or strength multipliers are clamped to zero, which holds the blade
        /// at its base pose.
        /// </summary>
        public void TickWind(float time, float gustPhase)
        {
            if (visualTransform == null)
            {
                return;
            }

            float speed = Mathf.Max(0f, windSpeed) * Mathf.Max(0f, GrassWind.SpeedMultiplier);
            float gust = Mathf.Sin(gustPhase + windPhase) * windGustInfluence;
            float sway = Mathf.Sin(time * speed + windPhase) + gust;

            float strength = Mathf.Max(0f, GrassWind.StrengthMultiplier);
            float angle = sway * windRotationDegrees * strength;
            float drift = sway * windSwayDistance * strength;

            // Every tick writes an absolute pose built from the base, so no offset builds up from
            // frame to frame.
            visualTransform.localRotation = baseVisualLocalRotation * Quaternion.Euler(0f, 0f, -angle);
            visualTransform.localPosition = baseVisualLocalPosition + new Vector3(drift, 0f, 0f);
        }

        private void OnEnable()
        {
            GrassWindManager.Register(this);
        }

        private void OnDisable()
        {
            GrassWindManager.Unregister(this);

            // Re-enabling starts with an empty bender set and no coroutine. New overlaps are
            // picked up again through OnTriggerStay2D.
            activeBenders.Clear();
            RestoreBaseSorting();

            if (bendRoutine != null)
            {
                StopCoroutine(bendRoutine);
                bendRoutine = null;
            }
        }

        /// <summary>
        /// Public, so a caller that moves the visual can make the new pose the rest pose. With no
        /// visual transform, it falls back to the renderer's transform, or else the root.
        /// </summary>
        public void RefreshBasePose()
        {
            if (visualTransform == null)
            {
                visualTransform = grassRenderer != null ? grassRenderer.transform : transform;
            }

            baseVisualLocalPosition = visualTransform.localPosition;
            baseVisualLocalRotation = visualTransform.localRotation;
            CaptureBaseSorting();
        }

        /// <summary>
        /// A hit with no direction is treated as a slash pointing up.
        /// </summary>
        public void TakeHit()
        {
            Cut(Vector2.up);
        }

        public void OnSlashHit(Vector2 slashDirection, Vector2 hitPoint)
        {
            Cut(slashDirection);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            TryRegisterBender(other);
        }

        /// <summary>
        /// Stay registers too, so the bend direction follows a bender as it moves. A bend also
        /// starts again after the return finishes if the body is still overlapping.
        /// </summary>
        private void OnTriggerStay2D(Collider2D other)
        {
            TryRegisterBender(other);
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (!IsBender(other))
            {
                return;
            }

            // Sorting is only updated when the collider was really in the set.
            if (activeBenders.Remove(other))
            {
                UpdateSteppedSorting();
            }
        }

        private void TryRegisterBender(Collider2D other)
        {
            // Once the blade is cut, no new benders are taken, because its collider and pose
            // belong to the cut state.
            if (isCut || !IsBender(other))
            {
                return;
            }

            activeBenders.Add(other);
            UpdateBendDirectionFrom(other);
            UpdateSteppedSorting();

            // A running coroutine already reads the set each frame, so only the first bender
            // starts one.
            if (bendRoutine == null)
            {
                bendRoutine = StartCoroutine(BendRoutine());
            }
        }

        private bool IsBender(Collider2D other)
        {
            // Tests the collider's layer bit against the mask. For example, layer 8 tests bit
            // value 256.
            return other != null && (((1 << other.gameObject.layer) & bendTriggerLayers.value) != 0);
        }

        private void UpdateBendDirectionFrom(Collider2D other)
        {
            // Points from the bender's nearest surface point to the blade pivot. When the pivot
            // lies inside the bender, the closest point is the pivot itself, so the vector is zero
            // and the dead zone keeps the old direction.
            Vector2 awayFromBender = (Vector2)transform.position - other.ClosestPoint(transform.position);
            if (awayFromBender.sqrMagnitude < bendDirectionDeadZone * bendDirectionDeadZone)
            {
                return;
            }

            currentBendDirection = awayFromBender.normalized;
        }

        private System.Collections.IEnumerator BendRoutine()
        {
            // First phase: move toward the bend pose each frame while any bender remains.
            while (!isCut && activeBenders.Count > 0)
            {
                // Drops benders that were destroyed, disabled or deactivated, so a missing exit
                // callback cannot hold the blade bent forever.
                PruneInactiveBenders();
                if (activeBenders.Count == 0)
                {
                    break;
                }

                Vector3 targetPosition = bendLiftSprite
                    ? baseVisualLocalPosition + (Vector3)(currentBendDirection * bendDistance)
                    : baseVisualLocalPosition;
                // Only the x part of the direction tilts the blade. A direction of (1, 0) gives -6
                // degrees with the default, and (0, 1) gives no tilt, so a bender straight above
                // or below only lifts the blade, and only when lift is on.
                Quaternion targetRotation = baseVisualLocalRotation * Quaternion.Euler(0f, 0f, -currentBendDirection.x * bendRotationDegrees);
                // Step sizes make a full bend take about bendDuration. A zero or negative duration
                // gives an unlimited step, so the blade snaps to the target.
                float positionStep = bendDuration <= 0f ? float.MaxValue : (bendDistance / bendDuration) * Time.deltaTime;
                float rotationStep = bendDuration <= 0f ? float.MaxValue : (bendRotationDegrees / bendDuration) * Time.deltaTime;

                visualTransform.localPosition = Vector3.MoveTowards(visualTransform.localPosition, targetPosition, positionStep);
                visualTransform.localRotation = Quaternion.RotateTowards(visualTransform.localRotation, targetRotation, rotationStep);

                yield return null;
            }

            // Second phase: ease from wherever the blade stopped back to the base over
            // returnDuration, using SmoothStep. A zero duration skips the loop and just snaps.
            Vector3 returnStartPosition = visualTransform.localPosition;
            Quaternion returnStartRotation = visualTransform.localRotation;
            float elapsed = 0f;

            while (elapsed < returnDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / returnDuration);
                visualTransform.localPosition = Vector3.Lerp(returnStartPosition, baseVisualLocalPosition, Mathf.SmoothStep(0f, 1f, t));
                visualTransform.localRotation = Quaternion.Slerp(returnStartRotation, baseVisualLocalRotation, Mathf.SmoothStep(0f, 1f, t));
                yield return null;
            }

            visualTransform.localPosition = baseVisualLocalPosition;
            visualTransform.localRotation = baseVisualLocalRotation;
            RestoreBaseSorting();
            // Clearing this makes WantsWind true again and lets the next trigger start a new
            // routine.
            bendRoutine = null;
        }

        /// <summary>
        /// A renderer on a child is animated directly. A renderer on the root gets a proxy child,
        /// so bending does not move the root or its collider. With no renderer at all, the root is
        /// used.
        /// </summary>
        private void EnsureStableVisualTransform()
        {
            if (grassRenderer == null)
            {
                visualTransform = transform;
                return;
            }

            if (visualTransform == null)
            {
                visualTransform = grassRenderer.transform;
            }

            if (visualTransform != transform)
            {
                return;
            }

            CreateRuntimeVisualProxy();
        }

        /// <summary>
        /// The visible sprite moves to a new child. The source renderer is disabled but kept, the
        /// fields point at the copy, and the y-sort component is retargeted to it.
        /// </summary>
        private void CreateRuntimeVisualProxy()
        {
            SpriteRenderer sourceRenderer = grassRenderer;
            GameObject visualObject = new GameObject("Grass Visual");
            visualObject.transform.SetParent(transform, false);

            SpriteRenderer visualRenderer = visualObject.AddComponent<SpriteRenderer>();
            CopyRendererState(sourceRenderer, visualRenderer);

            sourceRenderer.enabled = false;
            grassRenderer = visualRenderer;
            visualTransform = visualObject.transform;

            if (ySortRenderer != null)
            {
                ySortRenderer.SetTargetRenderer(grassRenderer, true);
            }
        }

        /// <summary>
        /// Only these properties are carried over to the proxy.
        /// </summary>
        private static void CopyRendererState(SpriteRenderer source, SpriteRenderer target)
        {
            target.sprite = source.sprite;
            target.color = source.color;
            target.flipX = source.flipX;
            target.flipY = source.flipY;
            target.drawMode = source.drawMode;
            target.size = source.size;
            target.tileMode = source.tileMode;
            target.adaptiveModeThreshold = source.adaptiveModeThreshold;
            target.sortingLayerID = source.sortingLayerID;
            target.sortingOrder = source.sortingOrder;
            target.maskInteraction = source.maskInteraction;
            target.spriteSortPoint = source.spriteSortPoint;
            target.sharedMaterial = source.sharedMaterial;
        }

        private void PruneInactiveBenders()
        {
            // RemoveWhere returns the count, so sorting is only recomputed when something was
            // dropped.
            int removed = activeBenders.RemoveWhere(bender => bender == null || !bender.enabled || !bender.gameObject.activeInHierarchy);
            if (removed > 0)
            {
                UpdateSteppedSorting();
            }
        }

        private void CaptureBaseSorting()
        {
            if (grassRenderer == null)
            {
                return;
            }

            baseSortingLayerId = grassRenderer.sortingLayerID;
            baseSortingOrder = grassRenderer.sortingOrder;
        }

        /// <summary>
        /// With the raise option off, sorting is left to the y-sort component. With it on, the
        /// grass takes the sorting layer of the bender renderer with the highest order, found on
        /// the collider or its parents, plus sortingOrderAboveBender. Benders with no renderer are
        /// ignored.
        /// </summary>
        private void UpdateSteppedSorting()
        {
            if (!raiseSortingWhileSteppedOn)
            {
                ySortRenderer?.ApplySorting(true);
                return;
            }

            if (grassRenderer == null || activeBenders.Count == 0)
            {
                RestoreBaseSorting();
                return;
            }

            SpriteRenderer highestBenderRenderer = null;
            foreach (Collider2D bender in activeBenders)
            {
                SpriteRenderer benderRenderer = bender != null ? bender.GetComponentInParent<SpriteRenderer>() : null;
                if (benderRenderer == null)
                {
                    continue;
                }

                if (highestBenderRenderer == null || benderRenderer.sortingOrder > highestBenderRenderer.sortingOrder)
                {
                    highestBenderRenderer = benderRenderer;
                }
            }

            if (highestBenderRenderer == null)
            {
                RestoreBaseSorting();
                return;
            }

            grassRenderer.sortingLayerID = highestBenderRenderer.sortingLayerID;
            grassRenderer.sortingOrder = highestBenderRenderer.sortingOrder + sortingOrderAboveBender;
        }

        /// <summary>
        /// When a y-sort component is present it decides the sorting, and the captured base values
        /// are not used.
        /// </summary>
        private void RestoreBaseSorting()
        {
            if (grassRenderer == null)
            {
                return;
            }

            if (ySortRenderer != null)
            {
                ySortRenderer.ApplySorting(true);
                return;
            }

            grassRenderer.sortingLayerID = baseSortingLayerId;
            grassRenderer.sortingOrder = baseSortingOrder;
        }

        private void Cut(Vector2 slashDirection)
        {
            if (isCut)
            {
                return;
            }

            // Set first, so a second hit returns early and trigger callbacks stop registering
            // benders from here on.
            isCut = true;

            if (bendRoutine != null)
            {
                StopCoroutine(bendRoutine);
                bendRoutine = null;
            }

            activeBenders.Clear();
            // The pose is reset before spawning, so the pieces start from the rest pose and not
            // from a bent or swaying one.
            ResetVisualToBasePose();
            RestoreBaseSorting();

            // When the sprite can be split, the upper half flies off and the lower half stays as a
            // stub. Otherwise one piece with the whole sprite flies off and the blade's renderer
            // is hidden.
            bool hasAnchoredHalves = TryCreateAnchoredCutSprites(out SplitSpritePiece anchoredLowerSprite, out SplitSpritePiece flyingUpperSprite);
            if (hasAnchoredHalves)
            {
                SpawnCutPiece(slashDirection, flyingUpperSprite);
                ApplyAnchoredLowerSprite(anchoredLowerSprite);
            }
            else
            {
                SpawnCutPiece(slashDirection);
                if (grassRenderer != null)
                {
                    grassRenderer.enabled = false;
                }
            }

            // Turning off the collider ends the trigger callbacks for this blade.
            if (grassCollider != null)
            {
                grassCollider.enabled = false;
            }

        }

        private void ResetVisualToBasePose()
        {
            if (visualTransform == null)
            {
                return;
            }

            visualTransform.localPosition = baseVisualLocalPosition;
            visualTransform.localRotation = baseVisualLocalRotation;
        }

        private void SpawnCutPiece(Vector2 slashDirection)
        {
            if (grassRenderer == null)
            {
                return;
            }

            // The whole sprite keeps its own pivot, so the offset is zero.
            SpawnCutPiece(
                slashDirection,
                new SplitSpritePiece(grassRenderer.sprite, Vector3.zero));
        }

        /// <summary>
        /// The piece is a separate object with no parent. It is placed at the renderer's pivot plus
        /// the piece's offset, with the renderer's world rotation and lossy scale, and the motion
        /// component animates it using the serialized cut settings.
        /// </summary>
        private void SpawnCutPiece(Vector2 slashDirection, SplitSpritePiece spritePiece)
        {
            if (!spawnCutPiece || grassRenderer == null || spritePiece.Sprite == null)
            {
                return;
            }

            GameObject piece = new GameObject(gameObject.name + "_CutPiece");
            piece.transform.SetPositionAndRotation(
                grassRenderer.transform.position + GetWorldPivotOffset(spritePiece.LocalPivotOffset),
                grassRenderer.transform.rotation);
            piece.transform.localScale = grassRenderer.transform.lossyScale;

            SpriteRenderer pieceRenderer = piece.AddComponent<SpriteRenderer>();
            pieceRenderer.sprite = spritePiece.Sprite;
            pieceRenderer.color = grassRenderer.color;
            pieceRenderer.flipX = grassRenderer.flipX;
            pieceRenderer.flipY = grassRenderer.flipY;
            pieceRenderer.sortingLayerID = grassRenderer.sortingLayerID;
            // The offset draws the flying piece above the stub left behind.
            pieceRenderer.sortingOrder = grassRenderer.sortingOrder + cutPieceSortingOrderOffset;
            pieceRenderer.sharedMaterial = grassRenderer.sharedMaterial;

            CutGrassPieceMotion pieceMotion = piece.AddComponent<CutGrassPieceMotion>();
            pieceMotion.Initialize(
                slashDirection,
                launchDistance,
                liftHeight,
                fallDistance,
                cutSpinDegrees,
                cutHangDuration,
                cutFallDuration,
                fadeCutPieceOut);
        }

        /// <summary>
        /// Everything here works in texture pixels. Example: a 16×32 sprite with pivot (8, 0),
        /// ratio 0.5 and 16 pixels per unit. Lower is 16 pixels high with pivot (8, 0) and offset
        /// 0. Upper starts 16 pixels higher with pivot clamped to (8, 0), giving an offset of (8,
        /// 16) minus (8, 0), divided by 16, which is (0, 1). So the upper piece spawns one unit up,
        /// where its bottom edge was drawn.
        /// </summary>
        private bool TryCreateAnchoredCutSprites(out SplitSpritePiece anchoredLowerSprite, out SplitSpritePiece flyingUpperSprite)
        {
            anchoredLowerSprite = default;
            flyingUpperSprite = default;

            if (!leaveLowerHalfAnchored || grassRenderer == null || grassRenderer.sprite == null)
            {
                return false;
            }

            Sprite sourceSprite = grassRenderer.sprite;
            Rect sourceRect = sourceSprite.rect;
            // Each half needs at least one pixel of height, and the width is held to the same
            // minimum.
            if (sourceRect.width < 2f || sourceRect.height < 2f)
            {
                return false;
            }

            float lowerHeight = Mathf.Floor(sourceRect.height * Mathf.Clamp01(anchoredLowerHeightRatio));
            // Keeps both parts at least one pixel high. For example, height 3 with ratio 0.1
            // floors to 0 and is raised to 1, leaving 2 for the upper part.
            lowerHeight = Mathf.Clamp(lowerHeight, 1f, sourceRect.height - 1f);
            float upperHeight = sourceRect.height - lowerHeight;

            Rect lowerRect = new Rect(sourceRect.x, sourceRect.y, sourceRect.width, lowerHeight);
            Rect upperRect = new Rect(sourceRect.x, sourceRect.y + lowerHeight, sourceRect.width, upperHeight);

            Vector2 sourcePivot = sourceSprite.pivot;
            // The source pivot is clamped into each piece's own rect. A pivot above a piece lands
            // on its top edge, and one below lands on its bottom edge.
            Vector2 lowerPivot = new Vector2(
                Mathf.Clamp(sourcePivot.x, 0f, sourceRect.width),
                Mathf.Clamp(sourcePivot.y, 0f, lowerHeight));
            Vector2 upperPivot = new Vector2(
                Mathf.Clamp(sourcePivot.x, 0f, sourceRect.width),
                Mathf.Clamp(sourcePivot.y - lowerHeight, 0f, upperHeight));

            Sprite lowerSprite = CreateSpritePiece(sourceSprite, lowerRect, lowerPivot);
            Sprite upperSprite = CreateSpritePiece(sourceSprite, upperRect, upperPivot);

            if (lowerSprite == null || upperSprite == null)
            {
                return false;
            }

            anchoredLowerSprite = new SplitSpritePiece(
                lowerSprite,
                GetLocalPivotOffset(sourcePivot, lowerPivot, 0f, sourceSprite.pixelsPerUnit));
            flyingUpperSprite = new SplitSpritePiece(
                upperSprite,
                GetLocalPivotOffset(sourcePivot, upperPivot, lowerHeight, sourceSprite.pixelsPerUnit));
            return true;
        }

        /// <summary>
        /// Shifting the renderer by the stub's pivot offset makes up for its new pivot, so the stub
        /// draws where the lower half of the whole sprite was.
        /// </summary>
        private void ApplyAnchoredLowerSprite(SplitSpritePiece anchoredLowerSprite)
        {
            if (grassRenderer == null || anchoredLowerSprite.Sprite == null)
            {
                return;
            }

            grassRenderer.transform.position += GetWorldPivotOffset(anchoredLowerSprite.LocalPivotOffset);
            grassRenderer.sprite = anchoredLowerSprite.Sprite;
            grassRenderer.enabled = true;
        }

        /// <summary>
        /// Flips mirror the offset the same way they mirror the drawn sprite. TransformVector then
        /// applies rotation and scale but no translation.
        /// </summary>
        private Vector3 GetWorldPivotOffset(Vector3 localPivotOffset)
        {
            if (grassRenderer == null)
            {
                return Vector3.zero;
            }

            Vector3 adjustedOffset = localPivotOffset;
            if (grassRenderer.flipX)
            {
                adjustedOffset.x *= -1f;
            }

            if (grassRenderer.flipY)
            {
                adjustedOffset.y *= -1f;
            }

            return grassRenderer.transform.TransformVector(adjustedOffset);
        }

        /// <summary>
        /// The piece pivot is moved back into source-sprite pixels by adding the piece's bottom
        /// row, then the difference to the source pivot is turned into units. A pixels-per-unit of
        /// zero returns zero, which avoids dividing by it.
        /// </summary>
        private static Vector3 GetLocalPivotOffset(Vector2 sourcePivot, Vector2 piecePivotPixels, float pieceBottomPixels, float pixelsPerUnit)
        {
            if (Mathf.Approximately(pixelsPerUnit, 0f))
            {
                return Vector3.zero;
            }

            Vector2 pieceSourcePivot = new Vector2(piecePivotPixels.x, pieceBottomPixels + piecePivotPixels.y);
            return (Vector3)((pieceSourcePivot - sourcePivot) / pixelsPerUnit);
        }

        /// <summary>
        /// The new sprite uses the same texture, cut to the given pixel rect, with the pivot made
        /// relative to the rect's size. The pixels per unit and border come from the source, with
        /// zero extrusion and a full-rect mesh.
        /// </summary>
        private static Sprite CreateSpritePiece(Sprite sourceSprite, Rect rect, Vector2 pivotPixels)
        {
            Vector2 normalizedPivot = new Vector2(
                Mathf.Clamp01(pivotPixels.x / rect.width),
                Mathf.Clamp01(pivotPixels.y / rect.height));

            return Sprite.Create(
                sourceSprite.texture,
                rect,
                normalizedPivot,
                sourceSprite.pixelsPerUnit,
                0,
                SpriteMeshType.FullRect,
                sourceSprite.border);
        }

        /// <summary>
        /// Pairs a sprite with its pivot shift in local units. The default value has a null sprite,
        /// and the callers check for that before using it.
        /// </summary>
        private struct SplitSpritePiece
        {
            public SplitSpritePiece(Sprite sprite, Vector3 localPivotOffset)
            {
                Sprite = sprite;
                LocalPivotOffset = localPivotOffset;
            }

            public Sprite Sprite { get; }
            public Vector3 LocalPivotOffset { get; }
        }
    }
}
