/*
 * Combat shapes are drawn fresh every frame through a single pass in LateUpdate. The pass first
 * applies the toggle and resets the line cursor. It then fetches the player components, draws the
 * ghost circle, the hurtbox, the trail snapshots and the live hitboxes, and finally disables
 * whatever pooled lines the frame did not claim. Every draw helper goes through GetLine, which
 * hands out pool slots in call order, so the per-frame reset must come before any drawing and the
 * hide step must come after it. Trail ages use unscaled time, so snapshots keep fading even when
 * Time.timeScale is zero.
 */
using System.Collections.Generic;
using TopDown.Combat;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDown.DebugTools
{
    // WHAT: F1 (rebindable) toggles an in-game overlay drawing PlayerDodgeCounter's ghost detector,
    //       PlayerDodgeRoll's hurtbox, and each active SlashHitbox's clash collider, color-coded by team.
    // HOW  - one LineRenderer per visible shape, drawn in world space during LateUpdate; the line pool
    //       grows on demand and any line left over from a previous frame's shape count is disabled.
    //       A fading copy of each hitbox's shape lingers briefly (hitboxLingerDuration) so hitboxes
    //       that move quickly leave a visible swept path.
    public class CombatDebugOverlay : MonoBehaviour
    {
        [Header("Toggle")]
        [SerializeField] private Key toggleKey = Key.F1;
        /// <summary>
        /// Copied into the runtime flag once in Awake; toggling in play mode changes only that
        /// flag, not this setting.
        /// </summary>
        [SerializeField] private bool visibleOnStart;

        [Header("Style")]
        [SerializeField] private float lineWidth = 0.04f;
        /// <summary>
        /// Clamped to at least 8 wherever it is used, so 0 or 3 still draws an octagon.
        /// </summary>
        [SerializeField] private int circleSegments = 40;
        /// <summary>
        /// The ghost circle uses the idle color, and switches to the active color only while
        /// PlayerDodgeRoll reports its perfect-dodge window open.
        /// </summary>
        [SerializeField] private Color ghostIdleColor = new(0.2f, 0.7f, 1f, 0.35f);
        [SerializeField] private Color ghostActiveColor = new(0.3f, 1f, 1f, 0.95f);
        [SerializeField] private Color hurtboxColor = new(1f, 0.85f, 0.2f, 0.85f);
        [SerializeField] private Color enemyHitboxColor = new(1f, 0.25f, 0.2f, 0.95f);
        [SerializeField] private Color playerHitboxColor = new(0.4f, 1f, 0.4f, 0.95f);
        [SerializeField] private Color neutralHitboxColor = new(1f, 0.95f, 0.3f, 0.95f);

        /// <summary>
        /// A value of zero or below stops both recording and drawing of the trail, and any existing
        /// snapshots are pruned on the next visible frame because their age exceeds it.
        /// </summary>
        [Header("Hitbox Trail")]
        [Tooltip("Seconds a fading copy of each hitbox lingers so fast-moving hitboxes (e.g. the Iaido" +
                 " dash) leave a visible swept path.")]
        [SerializeField] private float hitboxLingerDuration = 0.4f;

        /// <summary>
        /// Each live hitbox adds one snapshot per visible frame, and each snapshot takes a pooled
        /// line; at 60 fps with the 0.4 s default, one hitbox keeps about 24 outlines alive.
        /// </summary>
        private readonly List<HitboxSnapshot> hitboxTrail = new List<HitboxSnapshot>();
        private readonly List<LineRenderer> linePool = new List<LineRenderer>();
        private Material lineMaterial;
        private PlayerDodgeCounter dodgeCounter;
        private PlayerDodgeRoll dodgeRoll;
        /// <summary>
        /// The index of the next pool slot that GetLine will hand out; it equals the number of
        /// lines drawn so far this frame.
        /// </summary>
        private int activeLineCount;
        private bool visible;

        /// <summary>
        /// Points are world-space positions captured at Time, so a snapshot stays where the hitbox
        /// was even after the hitbox moves.
        /// </summary>
        private struct HitboxSnapshot
        {
            public Vector3[] Points;
            public Color Color;
            public float Time;
        }

        private void Awake()
        {
            visible = visibleOnStart;
            // One material is shared by every pooled line; because it is created at runtime,
            // OnDestroy destroys it explicitly.
            lineMaterial = new Material(Shader.Find("Sprites/Default"));
        }

        private void OnDestroy()
        {
            if (lineMaterial != null)
            {
                Destroy(lineMaterial);
            }
        }

        private void LateUpdate()
        {
            Keyboard keyboard = Keyboard.current;
            // Keyboard.current is null when no keyboard is present, and in that case the toggle is
            // simply skipped. The toggle is read before drawing, so the change shows in the same
            // frame.
            if (keyboard != null && keyboard[toggleKey].wasPressedThisFrame)
            {
                visible = !visible;
            }

            // Resetting to zero makes this frame reuse the pool from its first slot.
            activeLineCount = 0;

            if (visible)
            {
                EnsurePlayerRefs();
                DrawPlayerShapes();
                DrawActiveHitboxes();
            }

            // This runs even while hidden, and then activeLineCount is 0, so toggling off disables
            // every pooled line.
            HideUnusedLines();
        }

        /// <summary>
        /// The scene is searched only while a reference is null; once a component is destroyed,
        /// Unity's null check makes the next call search again.
        /// </summary>
        private void EnsurePlayerRefs()
        {
            if (dodgeCounter == null)
            {
                dodgeCounter = FindFirstObjectByType<PlayerDodgeCounter>();
            }

            if (dodgeRoll == null)
            {
                dodgeRoll = FindFirstObjectByType<PlayerDodgeRoll>();
            }
        }

        private void DrawPlayerShapes()
        {
            if (dodgeCounter != null && dodgeCounter.GhostDetectionEnabled)
            {
                // Without a PlayerDodgeRoll, the window counts as closed, so the circle stays in
                // the idle color.
                bool ghostCaptureOpen = dodgeRoll != null && dodgeRoll.IsPerfectDodgeWindowActive;
                DrawCircle(dodgeCounter.GhostCenter, dodgeCounter.GhostRadius,
                           ghostCaptureOpen ? ghostActiveColor : ghostIdleColor);
            }

            if (dodgeRoll != null && dodgeRoll.HurtboxCollider != null)
            {
                DrawCollider(dodgeRoll.HurtboxCollider, hurtboxColor);
            }
        }

        private void DrawActiveHitboxes()
        {
            float now = Time.unscaledTime;

            // Iterating backwards keeps RemoveAt from shifting an entry that has not been checked
            // yet into the current index.
            for (int i = hitboxTrail.Count - 1; i >= 0; i--)
            {
                if (now - hitboxTrail[i].Time > hitboxLingerDuration)
                {
                    hitboxTrail.RemoveAt(i);
                }
            }

            if (hitboxLingerDuration > 0f)
            {
                for (int i = 0; i < hitboxTrail.Count; i++)
                {
                    HitboxSnapshot snapshot = hitboxTrail[i];
                    // For example, with a linger of 0.4 s, a snapshot 0.1 s old gets age 0.25, so
                    // its alpha is multiplied by 0.75 × 0.55 ≈ 0.41, and an enemy alpha of 0.95
                    // becomes about 0.39. The 0.01 floor keeps a tiny linger from dividing by
                    // nearly zero.
                    float age = Mathf.Clamp01((now - snapshot.Time) / Mathf.Max(0.01f, hitboxLingerDuration));
                    Color fadedColor = snapshot.Color;
                    fadedColor.a *= (1f - age) * 0.55f;
                    DrawPolygon(fadedColor, snapshot.Points);
                }
            }

            IReadOnlyList<SlashHitbox> hitboxes = SlashHitbox.ActiveHitboxes;
            for (int i = 0; i < hitboxes.Count; i++)
            {
                SlashHitbox hitbox = hitboxes[i];
                // Hitboxes that are destroyed, outside their active window, lack a clash collider
                // or have it disabled are neither drawn nor recorded.
                if (hitbox == null || !hitbox.IsActiveWindow
                    || hitbox.ClashCollider == null || !hitbox.ClashCollider.enabled)
                {
                    continue;
                }

                // Any team value other than Enemy or Player is drawn in the neutral color.
                Color color = hitbox.ClashTeam switch
                {
                    WeaponClashTeam.Enemy => enemyHitboxColor,
                    WeaponClashTeam.Player => playerHitboxColor,
                    _ => neutralHitboxColor
                };

                // GetColliderPoints returns a new array on each call, so the snapshot can keep
                // this exact array without later frames overwriting it.
                Vector3[] points = GetColliderPoints(hitbox.ClashCollider);
                DrawPolygon(color, points);

                if (hitboxLingerDuration > 0f)
                {
                    // The snapshot is added after the trail loop, so it first shows as a faded
                    // copy on the next frame rather than doubling this frame's live outline.
                    hitboxTrail.Add(new HitboxSnapshot { Points = points, Color = color, Time = now });
                }
            }
        }

        private void DrawCollider(Collider2D collider, Color color)
        {
            DrawPolygon(color, GetColliderPoints(collider));
        }

        /// <summary>
        /// The outline is returned as an open point list; the loop flag on the line closes the last
        /// edge.
        /// </summary>
        private Vector3[] GetColliderPoints(Collider2D collider)
        {
            switch (collider)
            {
                case CircleCollider2D circle:
                {
                    Vector3 scale = collider.transform.lossyScale;
                    // The larger absolute axis scale is used, so a radius of 0.5 with lossyScale
                    // (2, -3) draws at 1.5, and non-uniform scale still draws as a circle.
                    float worldRadius = circle.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
                    Vector3 center = collider.transform.TransformPoint((Vector3)circle.offset);
                    int count = Mathf.Max(8, circleSegments);
                    Vector3[] points = new Vector3[count];
                    for (int i = 0; i < count; i++)
                    {
                        // With 40 segments, the step is 9°; no closing point is repeated because
                        // the line loops.
                        float angle = (i / (float)count) * Mathf.PI * 2f;
                        points[i] = new Vector3(center.x + Mathf.Cos(angle) * worldRadius,
                                                center.y + Mathf.Sin(angle) * worldRadius, center.z);
                    }
                    return points;
                }
                case BoxCollider2D box:
                {
                    // The corners are built in local space and passed through TransformPoint, so
                    // the outline follows the transform's rotation, scale and position.
                    float halfWidth = box.size.x * 0.5f;
                    float halfHeight = box.size.y * 0.5f;
                    Transform t = collider.transform;
                    return new[]
                    {
                        t.TransformPoint(box.offset + new Vector2(-halfWidth, -halfHeight)),
                        t.TransformPoint(box.offset + new Vector2(halfWidth, -halfHeight)),
                        t.TransformPoint(box.offset + new Vector2(halfWidth, halfHeight)),
                        t.TransformPoint(box.offset + new Vector2(-halfWidth, halfHeight))
                    };
                }
                default:
                {
                    // Any other collider type is drawn as its world axis-aligned bounds at z = 0,
                    // so rotated shapes show as their enclosing box.
                    Bounds bounds = collider.bounds;
                    return new[]
                    {
                        new Vector3(bounds.min.x, bounds.min.y),
                        new Vector3(bounds.max.x, bounds.min.y),
                        new Vector3(bounds.max.x, bounds.max.y),
                        new Vector3(bounds.min.x, bounds.max.y)
                    };
                }
            }
        }

        /// <summary>
        /// The radius is used as given, with no transform scaling, unlike the circle-collider path.
        /// </summary>
        private void DrawCircle(Vector3 center, float radius, Color color)
        {
            int count = Mathf.Max(8, circleSegments);
            LineRenderer line = GetLine(count, color);
            for (int i = 0; i < count; i++)
            {
                float angle = (i / (float)count) * Mathf.PI * 2f;
                line.SetPosition(i, new Vector3(center.x + Mathf.Cos(angle) * radius,
                                                center.y + Mathf.Sin(angle) * radius, center.z));
            }
        }

        private void DrawPolygon(Color color, params Vector3[] corners)
        {
            LineRenderer line = GetLine(corners.Length, color);
            for (int i = 0; i < corners.Length; i++)
            {
                line.SetPosition(i, corners[i]);
            }
        }

        /// <summary>
        /// The setup branch runs once per new slot; the object is parented to the overlay so it is
        /// destroyed together with it.
        /// </summary>
        private LineRenderer GetLine(int pointCount, Color color)
        {
            LineRenderer line;
            if (activeLineCount < linePool.Count)
            {
                line = linePool[activeLineCount];
            }
            else
            {
                GameObject lineObject = new GameObject($"DebugLine_{linePool.Count}");
                lineObject.transform.SetParent(transform, false);
                line = lineObject.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.loop = true;
                line.material = lineMaterial;
                line.numCornerVertices = 0;
                line.numCapVertices = 0;
                line.textureMode = LineTextureMode.Stretch;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                // A very high sorting order puts the lines in front of sprites with lower sorting
                // orders.
                line.sortingOrder = 9999;
                linePool.Add(line);
            }

            activeLineCount++;
            line.enabled = true;
            line.loop = true;
            line.widthMultiplier = lineWidth;
            // The position count is set on every call because one slot can hold a 40-point circle
            // in one frame and a 4-point box in the next.
            line.positionCount = pointCount;
            line.startColor = color;
            line.endColor = color;
            return line;
        }

        private void HideUnusedLines()
        {
            for (int i = activeLineCount; i < linePool.Count; i++)
            {
                // Pool entries are children that can be destroyed from outside, so destroyed ones
                // are skipped rather than disabled.
                if (linePool[i] != null)
                {
                    linePool[i].enabled = false;
                }
            }
        }
    }
}
