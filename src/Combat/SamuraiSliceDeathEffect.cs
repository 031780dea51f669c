/*
 * Cuts the sprite currently shown by a SpriteRenderer into two halves and replaces it with two
 * separate objects that drift apart, rotate, and fade or dissolve. TryPlay picks a cut axis from
 * the attack direction or the configured one, adjusts diagonals and offsets for the renderer's
 * flips, and builds the two piece sprites. It then spawns each piece with a
 * SamuraiSlicePieceMotion and finally disables the original renderer. Vertical and horizontal cuts
 * are sub-rectangles of the source texture, while diagonal cuts copy pixels, read directly or
 * through a RenderTexture, into two new masked textures. Every sprite, texture and material
 * generated here goes to the piece's motion component, which destroys it.
 */
using UnityEngine;

namespace TopDown.Combat
{
    public class SamuraiSliceDeathEffect : MonoBehaviour
    {
        /// <summary>
        /// Names the line the sprite is cut along: Vertical gives left and right halves, Horizontal
        /// gives bottom and top, and the two diagonals run corner to corner across the sprite rect.
        /// </summary>
        private enum SplitAxis
        {
            Vertical,
            Horizontal,
            DiagonalUpRight,
            DiagonalDownRight
        }

        /// <summary>
        /// When unassigned, a SpriteRenderer on this object is looked up in Awake and again in
        /// TryPlay.
        /// </summary>
        [SerializeField] private SpriteRenderer targetRenderer;
        [SerializeField] private SplitAxis splitAxis = SplitAxis.Vertical;
        [SerializeField] private bool chooseSplitAxisFromAttackDirection = true;
        [SerializeField] private float effectDuration = 0.85f;

        [Header("Piece Movement")]
        [SerializeField] private Vector2 firstPieceOffset = new Vector2(-0.35f, 0.08f);
        [SerializeField] private Vector2 secondPieceOffset = new Vector2(0.35f, -0.08f);
        [SerializeField] private Vector2 horizontalFirstPieceOffset = new Vector2(-0.08f, -0.28f);
        [SerializeField] private Vector2 horizontalSecondPieceOffset = new Vector2(0.08f, 0.28f);
        [SerializeField] private Vector2 diagonalUpRightFirstPieceOffset = new Vector2(-0.26f, 0.26f);
        [SerializeField] private Vector2 diagonalUpRightSecondPieceOffset = new Vector2(0.26f, -0.26f);
        [SerializeField] private Vector2 diagonalDownRightFirstPieceOffset = new Vector2(0.26f, 0.26f);
        [SerializeField] private Vector2 diagonalDownRightSecondPieceOffset = new Vector2(-0.26f, -0.26f);
        [SerializeField] private float firstPieceRotationDegrees = -8f;
        [SerializeField] private float secondPieceRotationDegrees = 8f;
        [SerializeField] private bool fadePiecesOut = true;
        /// <summary>
        /// Added to the original's sortingOrder so the pieces draw above it in the same sorting
        /// layer.
        /// </summary>
        [SerializeField] private int sortingOrderOffset = 2;

        [Header("Fire Burn (counter kills)")]
        [Tooltip("Dissolve material used when the kill requests a burn-away (e.g. the fire counter). Leave empty to fall back to a normal fade.")]
        [SerializeField] private Material burnMaterialTemplate;
        [Tooltip("Extra seconds the burn pieces linger so the dissolve is readable.")]
        [SerializeField] private float burnDurationBonus = 0.35f;

        /// <summary>
        /// Set once a slice has actually been spawned, or by Suppress, after which every TryPlay
        /// returns false.
        /// </summary>
        private bool hasPlayed;

        public float EffectDuration => effectDuration;

        /// <summary>
        /// Marks the effect as played without spawning anything, so later TryPlay calls do nothing.
        /// </summary>
        public void Suppress()
        {
            hasPlayed = true;
        }

        private void Awake()
        {
            if (targetRenderer == null)
            {
                TryGetComponent(out targetRenderer);
            }
        }

        public bool TryPlay()
        {
            // A zero direction makes GetSplitAxis fall back to the configured splitAxis.
            return TryPlay(Vector2.zero);
        }

        public bool TryPlay(Vector2 attackDirection)
        {
            return TryPlay(attackDirection, false);
        }

        public bool TryPlay(Vector2 attackDirection, bool burnAway)
        {
            // Returns false without side effects when already played, when there is no renderer or
            // sprite, or when no split could be built; hasPlayed is set only after the split
            // succeeds, so a failed attempt can be retried. burnAway only takes effect when a burn
            // template is assigned, otherwise the pieces fade as usual.
            if (hasPlayed)
            {
                return false;
            }

            if (targetRenderer == null)
            {
                TryGetComponent(out targetRenderer);
            }

            if (targetRenderer == null || targetRenderer.sprite == null)
            {
                return false;
            }

            Sprite sourceSprite = targetRenderer.sprite;

            SplitAxis selectedSplitAxis = GetSplitAxis(attackDirection);
            selectedSplitAxis = AdjustSplitAxisForRendererFlip(selectedSplitAxis);

            if (!TryCreateSplitSprites(sourceSprite, selectedSplitAxis, out Sprite firstSprite, out Sprite secondSprite,
                    out Texture2D firstTexture, out Texture2D secondTexture))
            {
                return false;
            }

            hasPlayed = true;
            bool useBurn = burnAway && burnMaterialTemplate != null;

            GetPieceOffsets(selectedSplitAxis, out Vector2 selectedFirstOffset, out Vector2 selectedSecondOffset);
            // The pieces are drawn flipped like the body, so their offsets flip with it.
            Vector2 flipSigns = new Vector2(targetRenderer.flipX ? -1f : 1f, targetRenderer.flipY ? -1f : 1f);
            // Example: with flipX on, the first vertical offset (-0.35, 0.08) becomes (0.35,
            // 0.08).
            selectedFirstOffset = Vector2.Scale(selectedFirstOffset, flipSigns);
            selectedSecondOffset = Vector2.Scale(selectedSecondOffset, flipSigns);

            SpawnPiece("Slice_First", firstSprite, firstTexture, selectedFirstOffset, firstPieceRotationDegrees, useBurn);
            SpawnPiece("Slice_Second", secondSprite, secondTexture, selectedSecondOffset, secondPieceRotationDegrees, useBurn);
            // The original is hidden only after both pieces exist, so the early-return paths leave
            // it visible.
            targetRenderer.enabled = false;
            return true;
        }

        /// <summary>
        /// Picks the axis whose reference vector (up, right, or one of the two 45° diagonals) lies
        /// closest to the attack direction. Absolute dot products make opposite directions
        /// equivalent, and the strict comparisons let the earlier axis win ties. Example: (1, 0.2)
        /// normalizes to about (0.981, 0.196), scoring 0.196 vertical, 0.981 horizontal, 0.832 and
        /// 0.555 for the diagonals, so Horizontal wins.
        /// </summary>
        private SplitAxis GetSplitAxis(Vector2 attackDirection)
        {
            if (!chooseSplitAxisFromAttackDirection || Mathf.Approximately(attackDirection.sqrMagnitude, 0f))
            {
                return splitAxis;
            }

            Vector2 normalizedDirection = attackDirection.normalized;

            float verticalDot = Mathf.Abs(Vector2.Dot(normalizedDirection, Vector2.up));
            float horizontalDot = Mathf.Abs(Vector2.Dot(normalizedDirection, Vector2.right));
            float diagonalUpRightDot = Mathf.Abs(Vector2.Dot(normalizedDirection, new Vector2(1f, 1f).normalized));
            float diagonalDownRightDot = Mathf.Abs(Vector2.Dot(normalizedDirection, new Vector2(1f, -1f).normalized));

            SplitAxis selectedAxis = SplitAxis.Vertical;
            float bestDot = verticalDot;

            if (horizontalDot > bestDot)
            {
                selectedAxis = SplitAxis.Horizontal;
                bestDot = horizontalDot;
            }

            if (diagonalUpRightDot > bestDot)
            {
                selectedAxis = SplitAxis.DiagonalUpRight;
                bestDot = diagonalUpRightDot;
            }

            if (diagonalDownRightDot > bestDot)
            {
                selectedAxis = SplitAxis.DiagonalDownRight;
            }

            return selectedAxis;
        }

        /// <summary>
        /// Pieces are drawn with the renderer's flipX and flipY, so a diagonal cut made in sprite
        /// space appears mirrored on screen when exactly one flip is set; swapping the diagonal
        /// keeps the on-screen cut matching the attack. Both flips together amount to a 180° turn,
        /// which leaves a diagonal unchanged, and straight cuts look the same under any flip.
        /// </summary>
        private SplitAxis AdjustSplitAxisForRendererFlip(SplitAxis selectedSplitAxis)
        {
            if (selectedSplitAxis != SplitAxis.DiagonalUpRight && selectedSplitAxis != SplitAxis.DiagonalDownRight)
            {
                return selectedSplitAxis;
            }

            bool flipsDiagonalDirection = targetRenderer.flipX ^ targetRenderer.flipY;

            if (!flipsDiagonalDirection)
            {
                return selectedSplitAxis;
            }

            return selectedSplitAxis == SplitAxis.DiagonalUpRight
                ? SplitAxis.DiagonalDownRight
                : SplitAxis.DiagonalUpRight;
        }

        private void GetPieceOffsets(
            SplitAxis selectedSplitAxis,
            out Vector2 selectedFirstOffset,
            out Vector2 selectedSecondOffset)
        {
            // Any axis without its own case, Vertical included, gets firstPieceOffset and
            // secondPieceOffset.
            switch (selectedSplitAxis)
            {
                case SplitAxis.Horizontal:
                    selectedFirstOffset = horizontalFirstPieceOffset;
                    selectedSecondOffset = horizontalSecondPieceOffset;
                    break;
                case SplitAxis.DiagonalUpRight:
                    selectedFirstOffset = diagonalUpRightFirstPieceOffset;
                    selectedSecondOffset = diagonalUpRightSecondPieceOffset;
                    break;
                case SplitAxis.DiagonalDownRight:
                    selectedFirstOffset = diagonalDownRightFirstPieceOffset;
                    selectedSecondOffset = diagonalDownRightSecondPieceOffset;
                    break;
                default:
                    selectedFirstOffset = firstPieceOffset;
                    selectedSecondOffset = secondPieceOffset;
                    break;
            }
        }

        /// <summary>
        /// When Vertical or Horizontal is selected the texture outputs stay null, because those
        /// pieces reuse the source texture; only the diagonal builder allocates textures.
        /// </summary>
        private bool TryCreateSplitSprites(
            Sprite sourceSprite,
            SplitAxis selectedSplitAxis,
            out Sprite firstSprite,
            out Sprite secondSprite,
            out Texture2D firstTexture,
            out Texture2D secondTexture)
        {
            firstSprite = null;
            secondSprite = null;
            firstTexture = null;
            secondTexture = null;

            Rect sourceRect = sourceSprite.rect;

            // A rect under 2 pixels wide or tall cannot give each piece at least one pixel.
            if (sourceRect.width < 2f || sourceRect.height < 2f)
            {
                return false;
            }

            if (selectedSplitAxis == SplitAxis.Horizontal)
            {
                return TryCreateHorizontalSplit(sourceSprite, sourceRect, out firstSprite, out secondSprite);
            }

            if (selectedSplitAxis == SplitAxis.DiagonalUpRight || selectedSplitAxis == SplitAxis.DiagonalDownRight)
            {
                if (TryCreateDiagonalSplit(sourceSprite, sourceRect, selectedSplitAxis, out firstSprite,
                        out secondSprite, out firstTexture, out secondTexture))
                {
                    return true;
                }

                // Texture not readable - fall back to a vertical cut below.
                return TryCreateVerticalSplit(sourceSprite, sourceRect, out firstSprite, out secondSprite);
            }

            return TryCreateVerticalSplit(sourceSprite, sourceRect, out firstSprite, out secondSprite);
        }

        /// <summary>
        /// The left half gets the floor of half the width and the right half the rest, so a
        /// 33-pixel sprite splits into 16 and 17. Pivot X is measured against each piece's own
        /// width and left unclamped, so it may fall outside a piece. With width 32 and pivot x 16,
        /// the left pivot is 16/16 = 1 and the right is (16 - 16)/16 = 0, so both pieces placed at
        /// the original position line up as the whole sprite did. Pivot Y keeps its ratio, clamped
        /// to 0..1.
        /// </summary>
        private static bool TryCreateVerticalSplit(
            Sprite sourceSprite,
            Rect sourceRect,
            out Sprite leftSprite,
            out Sprite rightSprite)
        {
            float leftWidth = Mathf.Floor(sourceRect.width * 0.5f);
            leftSprite = null;
            rightSprite = null;

            if (leftWidth < 1f)
            {
                return false;
            }

            float rightWidth = sourceRect.width - leftWidth;

            Rect leftRect = new Rect(sourceRect.x, sourceRect.y, leftWidth, sourceRect.height);
            Rect rightRect = new Rect(sourceRect.x + leftWidth, sourceRect.y, rightWidth, sourceRect.height);

            Vector2 leftPivot = new Vector2(
                sourceSprite.pivot.x / leftWidth,
                Mathf.Clamp01(sourceSprite.pivot.y / sourceRect.height));
            Vector2 rightPivot = new Vector2(
                (sourceSprite.pivot.x - leftWidth) / rightWidth,
                Mathf.Clamp01(sourceSprite.pivot.y / sourceRect.height));

            leftSprite = CreatePieceSprite(sourceSprite, leftRect, leftPivot);
            rightSprite = CreatePieceSprite(sourceSprite, rightRect, rightPivot);
            return leftSprite != null && rightSprite != null;
        }

        /// <summary>
        /// Same scheme on the Y axis: the bottom piece takes the floor of half the height, and
        /// pivot Y is re-expressed per piece without clamping so the halves stay aligned around the
        /// original pivot.
        /// </summary>
        private static bool TryCreateHorizontalSplit(
            Sprite sourceSprite,
            Rect sourceRect,
            out Sprite bottomSprite,
            out Sprite topSprite)
        {
            float bottomHeight = Mathf.Floor(sourceRect.height * 0.5f);
            bottomSprite = null;
            topSprite = null;

            if (bottomHeight < 1f)
            {
                return false;
            }

            float topHeight = sourceRect.height - bottomHeight;

            Rect bottomRect = new Rect(sourceRect.x, sourceRect.y, sourceRect.width, bottomHeight);
            Rect topRect = new Rect(sourceRect.x, sourceRect.y + bottomHeight, sourceRect.width, topHeight);

            Vector2 bottomPivot = new Vector2(
                Mathf.Clamp01(sourceSprite.pivot.x / sourceRect.width),
                sourceSprite.pivot.y / bottomHeight);
            Vector2 topPivot = new Vector2(
                Mathf.Clamp01(sourceSprite.pivot.x / sourceRect.width),
                (sourceSprite.pivot.y - bottomHeight) / topHeight);

            bottomSprite = CreatePieceSprite(sourceSprite, bottomRect, bottomPivot);
            topSprite = CreatePieceSprite(sourceSprite, topRect, topPivot);
            return bottomSprite != null && topSprite != null;
        }

        /// <summary>
        /// Each piece is a full-size copy of the sprite rect with the other side's pixels left at
        /// the default transparent black, so both pieces share the original's size and pivot and
        /// overlap back into the whole sprite.
        /// </summary>
        private static bool TryCreateDiagonalSplit(
            Sprite sourceSprite,
            Rect sourceRect,
            SplitAxis selectedSplitAxis,
            out Sprite firstSprite,
            out Sprite secondSprite,
            out Texture2D firstTexture,
            out Texture2D secondTexture)
        {
            firstSprite = null;
            secondSprite = null;
            firstTexture = null;
            secondTexture = null;

            int width = Mathf.RoundToInt(sourceRect.width);
            int height = Mathf.RoundToInt(sourceRect.height);

            if (width < 2 || height < 2)
            {
                return false;
            }

            if (!TryReadSourcePixels(sourceSprite, sourceRect, width, height, out Color[] sourcePixels))
            {
                return false;
            }

            firstTexture = CreateRuntimeTexture(sourceSprite.texture, width, height);
            secondTexture = CreateRuntimeTexture(sourceSprite.texture, width, height);

            Color[] firstPixels = new Color[sourcePixels.Length];
            Color[] secondPixels = new Color[sourcePixels.Length];

            for (int y = 0; y < height; y++)
            {
                // Pixel centres are mapped to -0.5..0.5 on each axis, so the cut runs corner to
                // corner whatever the aspect ratio.
                float normalizedY = ((y + 0.5f) / height) - 0.5f;

                for (int x = 0; x < width; x++)
                {
                    float normalizedX = ((x + 0.5f) / width) - 0.5f;
                    // DiagonalUpRight puts pixels on or above the bottom-left to top-right line
                    // (the upper-left part) into the first piece; DiagonalDownRight puts those on
                    // or above the top-left to bottom-right line (the upper-right part) there.
                    // Example on a 4×4 rect: pixel (0, 3) has x -0.375 and y 0.375, giving slope
                    // 0.75 for UpRight, so it goes to the first piece.
                    float sideSlope = selectedSplitAxis == SplitAxis.DiagonalUpRight
                        ? normalizedY - normalizedX
                        : normalizedY + normalizedX;
                    int index = y * width + x;

                    if (sideSlope >= 0f)
                    {
                        firstPixels[index] = sourcePixels[index];
                    }
                    else
                    {
                        secondPixels[index] = sourcePixels[index];
                    }
                }
            }

            firstTexture.SetPixels(firstPixels);
            firstTexture.Apply(false, false);
            secondTexture.SetPixels(secondPixels);
            secondTexture.Apply(false, false);

            // Unlike the straight cuts, both axes are clamped, because each piece keeps the full
            // rect size and the original relative pivot applies unchanged.
            Vector2 pivot = new Vector2(
                Mathf.Clamp01(sourceSprite.pivot.x / sourceRect.width),
                Mathf.Clamp01(sourceSprite.pivot.y / sourceRect.height));

            firstSprite = CreatePieceSprite(firstTexture, sourceSprite, width, height, pivot);
            secondSprite = CreatePieceSprite(secondTexture, sourceSprite, width, height, pivot);
            return firstSprite != null && secondSprite != null;
        }

        /// <summary>
        /// Reads the sprite's rectangle of its texture in one block, row by row from the bottom,
        /// which is the y * width + x layout the diagonal loop indexes. If the direct read throws
        /// UnityException or ArgumentException, it retries through a GPU copy.
        /// </summary>
        private static bool TryReadSourcePixels(
            Sprite sourceSprite,
            Rect sourceRect,
            int width,
            int height,
            out Color[] sourcePixels)
        {
            sourcePixels = null;

            try
            {
                sourcePixels = sourceSprite.texture.GetPixels(
                    Mathf.RoundToInt(sourceRect.x),
                    Mathf.RoundToInt(sourceRect.y),
                    width,
                    height);
                return true;
            }
            catch (UnityException)
            {
                return TryReadSourcePixelsFromRenderTexture(sourceSprite, sourceRect, width, height, out sourcePixels);
            }
            catch (System.ArgumentException)
            {
                return TryReadSourcePixelsFromRenderTexture(sourceSprite, sourceRect, width, height, out sourcePixels);
            }
        }

        /// <summary>
        /// Blits the whole source texture into a temporary ARGB32 RenderTexture, makes it active
        /// and copies the sprite's rectangle into a CPU-side texture with ReadPixels before taking
        /// its pixels. The finally block restores the previously active RenderTexture and releases
        /// both temporaries on every path, and the pixel array returned by GetPixels outlives the
        /// destroyed texture.
        /// </summary>
        private static bool TryReadSourcePixelsFromRenderTexture(
            Sprite sourceSprite,
            Rect sourceRect,
            int width,
            int height,
            out Color[] sourcePixels)
        {
            sourcePixels = null;

            Texture2D sourceTexture = sourceSprite.texture;
            RenderTexture previousRenderTexture = RenderTexture.active;
            RenderTexture readableRenderTexture = RenderTexture.GetTemporary(
                sourceTexture.width,
                sourceTexture.height,
                0,
                RenderTextureFormat.ARGB32);
            Texture2D readableTexture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = sourceTexture.filterMode,
                wrapMode = TextureWrapMode.Clamp
            };

            try
            {
                Graphics.Blit(sourceTexture, readableRenderTexture);
                RenderTexture.active = readableRenderTexture;
                readableTexture.ReadPixels(
                    new Rect(
                        Mathf.RoundToInt(sourceRect.x),
                        Mathf.RoundToInt(sourceRect.y),
                        width,
                        height),
                    0,
                    0);
                readableTexture.Apply(false, false);
                sourcePixels = readableTexture.GetPixels();
                return sourcePixels != null && sourcePixels.Length > 0;
            }
            catch (UnityException)
            {
                return false;
            }
            catch (System.ArgumentException)
            {
                return false;
            }
            finally
            {
                RenderTexture.active = previousRenderTexture;
                RenderTexture.ReleaseTemporary(readableRenderTexture);
                Destroy(readableTexture);
            }
        }

        /// <summary>
        /// Builds a piece over a sub-rectangle of the same source texture with its pixelsPerUnit,
        /// so the piece matches the original's world size; no texture is allocated here.
        /// </summary>
        private static Sprite CreatePieceSprite(Sprite sourceSprite, Rect rect, Vector2 pivot)
        {
            return Sprite.Create(
                sourceSprite.texture,
                rect,
                pivot,
                sourceSprite.pixelsPerUnit,
                0,
                SpriteMeshType.Tight,
                sourceSprite.border);
        }

        /// <summary>
        /// CPU-side RGBA32 texture without mipmaps, sampled with the source's filter mode so the
        /// pieces look like the original; Clamp keeps edge samples from wrapping to the opposite
        /// side.
        /// </summary>
        private static Texture2D CreateRuntimeTexture(Texture sourceTexture, int width, int height)
        {
            return new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = sourceTexture.filterMode,
                wrapMode = TextureWrapMode.Clamp
            };
        }

        /// <summary>
        /// Wraps an entire generated texture as one sprite, carrying over pixelsPerUnit and border
        /// from the source.
        /// </summary>
        private static Sprite CreatePieceSprite(Texture2D texture, Sprite sourceSprite, int width, int height, Vector2 pivot)
        {
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, width, height),
                pivot,
                sourceSprite.pixelsPerUnit,
                0,
                SpriteMeshType.Tight,
                sourceSprite.border);
        }

        private void SpawnPiece(
            string suffix,
            Sprite pieceSprite,
            Texture2D pieceTexture,
            Vector2 moveOffset,
            float rotationDegrees,
            bool useBurn)
        {
            // The piece is a new root object at the target's world pose; lossyScale goes into
            // localScale so it matches the target's world size without a parent.
            GameObject pieceObject = new GameObject($"{targetRenderer.gameObject.name}_{suffix}");
            pieceObject.transform.SetPositionAndRotation(targetRenderer.transform.position, targetRenderer.transform.rotation);
            pieceObject.transform.localScale = targetRenderer.transform.lossyScale;

            SpriteRenderer pieceRenderer = pieceObject.AddComponent<SpriteRenderer>();
            pieceRenderer.sprite = pieceSprite;
            pieceRenderer.color = targetRenderer.color;
            // Copying the flips keeps the pieces oriented like the body, which is why TryPlay
            // adjusts offsets and diagonals for them.
            pieceRenderer.flipX = targetRenderer.flipX;
            pieceRenderer.flipY = targetRenderer.flipY;
            pieceRenderer.sortingLayerID = targetRenderer.sortingLayerID;
            pieceRenderer.sortingOrder = targetRenderer.sortingOrder + sortingOrderOffset;

            Material burnMaterial = null;
            Material pieceOwnedMaterial = null;
            // Each burn piece gets its own copy of the template, so setting the dissolve value on
            // one leaves the other and the template alone. Diagonal pieces get a copy of the
            // target's material pointed at their own texture, and straight-cut pieces share the
            // target's material because their sprites use the source texture.
            if (useBurn)
            {
                burnMaterial = new Material(burnMaterialTemplate);
                pieceRenderer.sharedMaterial = burnMaterial;
            }
            else if (pieceTexture != null)
            {
                pieceOwnedMaterial = new Material(targetRenderer.sharedMaterial)
                {
                    mainTexture = pieceTexture
                };
                pieceRenderer.sharedMaterial = pieceOwnedMaterial;
            }
            else
            {
                pieceRenderer.sharedMaterial = targetRenderer.sharedMaterial;
            }

            // A negative bonus is ignored; with the defaults a burn piece lives 0.85 + 0.35 = 1.2
            // seconds.
            float pieceDuration = useBurn ? effectDuration + Mathf.Max(0f, burnDurationBonus) : effectDuration;
            // The generated sprite, texture and any material made above go to the motion
            // component, which destroys them along with the piece.
            SamuraiSlicePieceMotion pieceMotion = pieceObject.AddComponent<SamuraiSlicePieceMotion>();
            pieceMotion.Initialize(
                moveOffset,
                rotationDegrees,
                pieceDuration,
                fadePiecesOut,
                pieceSprite,
                pieceTexture,
                burnMaterial,
                pieceOwnedMaterial);
        }
    }
}
