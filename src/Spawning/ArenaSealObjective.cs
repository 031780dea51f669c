/*
 * Defines a rectangular objective zone on the seal's local X/Y plane that tracks a 0–1 charge
 * value and mirrors it onto a rune pillar, line-renderer outlines and particle effects. Outside
 * code tests positions with Contains, feeds charge through AddProgress and reports charging state
 * through SetChargingVisual. Progress flows through SetProgress to the pillar view, while the
 * outlines and the looping charging effect are refreshed only from SetChargingVisual. Awake
 * resolves or spawns the pillar and builds the outlines before pushing the initial progress. The
 * first crossing to full progress swaps the charging loop for a one-shot completion effect.
 */
using UnityEngine;

namespace TopDown.Spawning
{
    public class ArenaSealObjective : MonoBehaviour
    {
        [SerializeField] private string sealId = "Sello";
        [SerializeField] private Vector2 zoneSize = new Vector2(2.2f, 2.2f);
        /// <summary>
        /// Resolved in Awake if unset: first by searching children, inactive ones included, then by
        /// spawning runePillarPrefab when spawnRuntimePillarIfMissing allows it.
        /// </summary>
        [SerializeField] private RunePillarProgressView runePillarProgressView;
        [SerializeField] private bool spawnRuntimePillarIfMissing = true;
        [Header("Optional Runtime Fallback")]
        [SerializeField] private GameObject runePillarPrefab;
        [SerializeField] private Transform runePillarAnchor;
        [SerializeField] private Vector3 runtimePillarOffset = new Vector3(0f, 1.35f, 0f);
        [Header("Runtime Visuals")]
        [SerializeField] private bool createRuntimeZoneVisual = true;
        [SerializeField] private Color idleColor = new Color(0.35f, 0.9f, 1f, 0.65f);
        [SerializeField] private Color chargingColor = new Color(1f, 0.85f, 0.25f, 0.85f);
        [SerializeField] private Color completeColor = new Color(0.4f, 1f, 0.45f, 0.9f);
        [Header("Seal VFX")]
        [SerializeField] private Transform vfxAnchor;
        [SerializeField] private GameObject chargingLoopVfxPrefab;
        [SerializeField] private GameObject completionVfxPrefab;
        [SerializeField] private bool parentChargingVfxToSeal = true;
        [SerializeField] private bool forceLoopingParticles = true;
        [SerializeField] private float completionVfxLifetime = 2.5f;
        /// <summary>
        /// Closed four-corner border of the zone; null when createRuntimeZoneVisual is off, in
        /// which case colour updates skip it.
        /// </summary>
        private LineRenderer outline;
        /// <summary>
        /// Open polyline traced along the border to show progress; its point count and positions
        /// are rebuilt by UpdateProgressOutline.
        /// </summary>
        private LineRenderer progressOutline;
        /// <summary>
        /// Kept within 0..1 by SetProgress.
        /// </summary>
        private float progress;
        private bool complete;
        /// <summary>
        /// The single live charging-loop instance, or null; EnsureChargingLoopVfx checks it to
        /// avoid spawning duplicates.
        /// </summary>
        private GameObject activeChargingLoopVfx;

        /// <summary>
        /// Falls back to the GameObject name when the field is blank or whitespace; used to name
        /// every runtime child and effect.
        /// </summary>
        public string SealId => string.IsNullOrWhiteSpace(sealId) ? name : sealId;
        public Vector2 ZoneSize => zoneSize;
        public float Progress => progress;
        public bool Complete => complete;

        private void Awake()
        {
            // The pillar is resolved first so ApplyProgressToPillar below has a target; without
            // one that call does nothing.
            EnsurePillarReference();

            if (createRuntimeZoneVisual)
            {
                CreateRuntimeZoneVisuals();
            }

            ApplyProgressToPillar();
        }

        private void OnValidate()
        {
            // Keeps both zone extents and the completion lifetime at 0.1 or more, so Contains and
            // the outlines never work with a zero or negative size.
            zoneSize.x = Mathf.Max(0.1f, zoneSize.x);
            zoneSize.y = Mathf.Max(0.1f, zoneSize.y);
            completionVfxLifetime = Mathf.Max(0.1f, completionVfxLifetime);
        }

        private void OnDisable()
        {
            // Immediate destruction here, rather than the 0.25 s delayed one, so a disabled seal
            // leaves no charging effect behind.
            StopChargingLoopVfx(immediate: true);
        }

        private void OnDestroy()
        {
            StopChargingLoopVfx(immediate: true);

            // The outline materials are created with new Material in CreateSquareLine and belong
            // to this component, so they are destroyed with it.
            if (outline != null)
            {
                Destroy(outline.sharedMaterial);
            }

            if (progressOutline != null)
            {
                Destroy(progressOutline.sharedMaterial);
            }
        }

        public bool Contains(Vector3 worldPosition)
        {
            // Testing in local space makes the zone follow the seal's position, rotation and
            // scale, and the Z offset is ignored. Example: with the default 2.2 x 2.2 size the
            // half extents are 1.1, so local (1.0, -1.1) is inside and (1.2, 0) is not.
            Vector3 local = transform.InverseTransformPoint(worldPosition);
            Vector2 halfSize = zoneSize * 0.5f;
            return Mathf.Abs(local.x) <= halfSize.x && Mathf.Abs(local.y) <= halfSize.y;
        }

        public void AddProgress(float delta)
        {
            // Negative deltas reduce progress; the clamp in SetProgress stops it at 0 and 1, so
            // overshooting 1 still counts as complete.
            SetProgress(progress + delta);
        }

        public void SetChargingVisual(bool isCharging)
        {
            // Complete overrides the charging flag, so a finished seal keeps its completion colour
            // whatever the caller reports.
            Color color = complete ? completeColor : (isCharging ? chargingColor : idleColor);

            if (outline != null)
            {
                outline.startColor = color;
                outline.endColor = color;
            }

            // This is the only place the progress outline is redrawn, so progress added through
            // AddProgress shows on the outline after the next call here.
            UpdateProgressOutline(complete ? completeColor : chargingColor);
            // The charging loop runs only while charging and not yet complete.
            SetChargingLoopVfxActive(isCharging && !complete);
        }

        private void SetProgress(float value)
        {
            bool wasComplete = complete;
            progress = Mathf.Clamp01(value);
            // Approximately tolerates float rounding, so progress reached through many small
            // additions still counts as 1.
            complete = Mathf.Approximately(progress, 1f);
            ApplyProgressToPillar();

            // Completion effects fire only on the transition from not complete to complete; if
            // progress later drops below 1 and refills, they fire again.
            if (!wasComplete && complete)
            {
                StopChargingLoopVfx(immediate: false);
                PlayCompletionVfx();
            }
        }

        private void EnsurePillarReference()
        {
            if (runePillarProgressView != null)
            {
                return;
            }

            runePillarProgressView = GetComponentInChildren<RunePillarProgressView>(true);

            // Stops when a child view was found, when runtime spawning is off or when no prefab is
            // set; the view then stays null and pillar updates are skipped.
            if (runePillarProgressView != null || !spawnRuntimePillarIfMissing || runePillarPrefab == null)
            {
                return;
            }

            if (runePillarAnchor == null)
            {
                // An anchor is looked up by direct child name only when none was assigned.
                runePillarAnchor = transform.Find("Rune Pillar Anchor");
            }

            Transform parent = runePillarAnchor != null ? runePillarAnchor : transform;
            // Without an anchor the pillar sits at runtimePillarOffset from the seal in world axes
            // with identity rotation, still parented to the seal.
            Vector3 position = runePillarAnchor != null ? runePillarAnchor.position : transform.position + runtimePillarOffset;
            Quaternion rotation = runePillarAnchor != null ? runePillarAnchor.rotation : Quaternion.identity;
            GameObject pillarInstance = Instantiate(runePillarPrefab, position, rotation, parent);
            pillarInstance.name = $"{SealId} Rune Pillar";

            // A prefab without the view component gets one added, so progress updates have a
            // receiver.
            if (!pillarInstance.TryGetComponent(out runePillarProgressView))
            {
                runePillarProgressView = pillarInstance.AddComponent<RunePillarProgressView>();
            }
        }

        private void ApplyProgressToPillar()
        {
            if (runePillarProgressView != null)
            {
                runePillarProgressView.SetProgress(progress);
            }
        }

        private void SetChargingLoopVfxActive(bool isActive)
        {
            if (isActive)
            {
                EnsureChargingLoopVfx();
                return;
            }

            StopChargingLoopVfx(immediate: false);
        }

        private void EnsureChargingLoopVfx()
        {
            // Returns when a loop is already running or no prefab is assigned, so repeated calls
            // while charging spawn at most one instance.
            if (activeChargingLoopVfx != null || chargingLoopVfxPrefab == null)
            {
                return;
            }

            Transform anchor = GetVfxAnchor();
            // With parentChargingVfxToSeal off the loop is left unparented and stays where it
            // spawned if the seal moves.
            activeChargingLoopVfx = Instantiate(
                chargingLoopVfxPrefab,
                anchor.position,
                anchor.rotation,
                parentChargingVfxToSeal ? anchor : null);
            activeChargingLoopVfx.name = $"{SealId} Charging VFX";
            // Forcing loop on every child system keeps a non-looping prefab emitting for as long
            // as charging lasts.
            ConfigureParticleLooping(activeChargingLoopVfx, forceLoopingParticles);
            PlayParticles(activeChargingLoopVfx);
        }

        private void StopChargingLoopVfx(bool immediate)
        {
            if (activeChargingLoopVfx == null)
            {
                return;
            }

            // Emission stops first so existing particles can play out during the delayed destroy.
            StopParticles(activeChargingLoopVfx);

            if (immediate)
            {
                Destroy(activeChargingLoopVfx);
            }
            else
            {
                Destroy(activeChargingLoopVfx, 0.25f);
            }

            // Clearing the field right away lets EnsureChargingLoopVfx spawn a fresh instance even
            // while the old one is still fading.
            activeChargingLoopVfx = null;
        }

        private void PlayCompletionVfx()
        {
            if (completionVfxPrefab == null)
            {
                return;
            }

            Transform anchor = GetVfxAnchor();
            // The completion effect is not parented, so it keeps playing if the seal is disabled
            // or destroyed meanwhile.
            GameObject vfxInstance = Instantiate(completionVfxPrefab, anchor.position, anchor.rotation);
            vfxInstance.name = $"{SealId} Complete VFX";
            PlayParticles(vfxInstance);

            // The destroy delay comes from GetParticleLifetime so the burst can finish before the
            // object is removed.
            Destroy(vfxInstance, GetParticleLifetime(vfxInstance));
        }

        private Transform GetVfxAnchor()
        {
            if (vfxAnchor == null)
            {
                // Looked up by child name; a found anchor is cached in the field so later calls
                // skip the search.
                vfxAnchor = transform.Find("VFX Anchor");
            }

            return vfxAnchor != null ? vfxAnchor : transform;
        }

        private static void ConfigureParticleLooping(GameObject vfxObject, bool shouldLoop)
        {
            if (!shouldLoop)
            {
                return;
            }

            ParticleSystem[] particleSystems = vfxObject.GetComponentsInChildren<ParticleSystem>(true);

            for (int i = 0; i < particleSystems.Length; i++)
            {
                ParticleSystem.MainModule main = particleSystems[i].main;
                main.loop = true;
            }
        }

        private static void PlayParticles(GameObject vfxObject)
        {
            ParticleSystem[] particleSystems = vfxObject.GetComponentsInChildren<ParticleSystem>(true);

            for (int i = 0; i < particleSystems.Length; i++)
            {
                particleSystems[i].Play(true);
            }
        }

        private static void StopParticles(GameObject vfxObject)
        {
            ParticleSystem[] particleSystems = vfxObject.GetComponentsInChildren<ParticleSystem>(true);

            for (int i = 0; i < particleSystems.Length; i++)
            {
                particleSystems[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        private float GetParticleLifetime(GameObject vfxObject)
        {
            // Returns the largest of completionVfxLifetime and each system's duration plus its
            // maximum start lifetime. Example: with the default 2.5 and one system of duration 1
            // and start lifetime up to 2, the result is 3.
            float lifetime = completionVfxLifetime;
            ParticleSystem[] particleSystems = vfxObject.GetComponentsInChildren<ParticleSystem>(true);

            for (int i = 0; i < particleSystems.Length; i++)
            {
                ParticleSystem.MainModule main = particleSystems[i].main;
                lifetime = Mathf.Max(lifetime, main.duration + main.startLifetime.constantMax);
            }

            return lifetime;
        }

        private void CreateRuntimeZoneVisuals()
        {
            // The zone outline is drawn thinner than the progress line.
            outline = CreateSquareLine($"{SealId} Zone", idleColor, 0.035f, loop: true);
            progressOutline = CreateSquareLine($"{SealId} Progress", chargingColor, 0.06f, loop: false);
        }

        private LineRenderer CreateSquareLine(string lineName, Color color, float width, bool loop)
        {
            GameObject go = new GameObject(lineName);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.zero;

            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = loop;
            // The closed outline needs four corners; the progress line starts with two positions
            // and is resized by UpdateProgressOutline.
            line.positionCount = loop ? 4 : 2;
            line.startWidth = width;
            line.endWidth = width;
            line.startColor = color;
            line.endColor = color;
            line.sortingOrder = 9990;
            // Each line gets its own material instance, released in OnDestroy.
            line.material = new Material(Shader.Find("Sprites/Default"));

            if (loop)
            {
                // Corners run counter-clockwise from bottom-left, the same order
                // GetSquarePerimeterPoint walks.
                Vector2 half = zoneSize * 0.5f;
                line.SetPosition(0, new Vector3(-half.x, -half.y, 0f));
                line.SetPosition(1, new Vector3(half.x, -half.y, 0f));
                line.SetPosition(2, new Vector3(half.x, half.y, 0f));
                line.SetPosition(3, new Vector3(-half.x, half.y, 0f));
            }

            return line;
        }

        private void UpdateProgressOutline(Color color)
        {
            if (progressOutline == null)
            {
                return;
            }

            const int segments = 32;
            // At least two points so the line stays drawable; at zero progress both sit on the
            // bottom-left corner. Example: progress 0.5 gives ceil(16) = 16 points spread from
            // perimeter fraction 0 to 0.5, covering the bottom and right edges.
            int visibleSegments = Mathf.Max(2, Mathf.CeilToInt(segments * progress));
            progressOutline.positionCount = visibleSegments;
            // At full progress the last point wraps back to the start because Repeat(1, 1) is 0,
            // and loop closes the shape.
            progressOutline.loop = complete;
            progressOutline.startColor = color;
            progressOutline.endColor = color;

            for (int i = 0; i < visibleSegments; i++)
            {
                float t = visibleSegments <= 1 ? 0f : (float)i / (visibleSegments - 1);
                progressOutline.SetPosition(i, GetSquarePerimeterPoint(t * progress));
            }
        }

        private Vector3 GetSquarePerimeterPoint(float progress01)
        {
            Vector2 half = zoneSize * 0.5f;
            // The fraction 0..1 is split into four edges of one quarter each. Example: 0.375 gives
            // side 1.5, halfway up the right edge at local (half.x, 0).
            float side = Mathf.Repeat(progress01, 1f) * 4f;

            if (side < 1f)
            {
                return new Vector3(Mathf.Lerp(-half.x, half.x, side), -half.y, 0f);
            }

            if (side < 2f)
            {
                return new Vector3(half.x, Mathf.Lerp(-half.y, half.y, side - 1f), 0f);
            }

            if (side < 3f)
            {
                return new Vector3(Mathf.Lerp(half.x, -half.x, side - 2f), half.y, 0f);
            }

            return new Vector3(-half.x, Mathf.Lerp(half.y, -half.y, side - 3f), 0f);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = completeColor;
            // Drawing with the seal's local matrix makes the gizmo match the region Contains
            // tests; the reset afterwards returns later gizmo drawing to world space.
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.DrawWireCube(Vector3.zero, zoneSize);
            Gizmos.matrix = Matrix4x4.identity;
        }
    }
}
