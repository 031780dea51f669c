/*
 * Builds a leaderboard table out of UI objects and rewrites it from HighScoreStore whenever
 * Refresh is called. The constructor creates the root, title, header row and an empty body;
 * Refresh adds rows lazily, one per stored entry, and keeps them afterwards, hiding surplus rows
 * instead of removing them. Column placement is shared by the header and every row and is redone
 * after each change to widths or row count, so they stay aligned. Labels come from Localization
 * both at build time and on each Refresh.
 */
using System.Collections.Generic;
using TopDown.Loc;
using TopDown.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.UI
{
    /// <summary>
    /// High-score panel built in code under a given parent: a title, the RANK/NAME/SCORE header
    /// row and one row per HighScoreStore entry, the highlighted rank drawn in the highlight colour.
    /// Plain class shared by the main menu's Scores view and the game-over screen.
    /// </summary>
    public class LeaderboardPanel
    {
        /// <summary>
        /// Parent of everything the panel creates, so Destroy removes it all as one object.
        /// </summary>
        private readonly GameObject root;
        private readonly RectTransform body;
        private readonly TMP_FontAsset font;
        private readonly Color rowColor;
        private readonly Color highlightColor;
        private readonly Color textColor;
        private readonly float rowFontSize;
        private readonly TMP_Text titleText;
        private readonly RectTransform headerRow;
        private readonly TMP_Text[] headerTexts = new TMP_Text[3];
        /// <summary>
        /// Grows to the largest entry count seen and is never shrunk.
        /// </summary>
        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Column widths as fractions of the row width: x for rank, y for name, z for score.
        /// </summary>
        private Vector3 columnWidths;

        public LeaderboardPanel(Transform parent, TMP_FontAsset font, Vector2 size, Vector2 position,
            Color titleColor, Color rowColor, Color highlightColor, Color textColor,
            float rowFontSize, float headerFontSize,
            Vector2 titlePosition, Vector2 headerRowPosition, float bodyTopOffset, Vector3 columnWidths)
        {
            this.font = font;
            this.rowColor = rowColor;
            this.highlightColor = highlightColor;
            this.textColor = textColor;
            this.rowFontSize = rowFontSize;
            this.columnWidths = columnWidths;

            root = new GameObject("Leaderboard", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            RectTransform rootRect = root.GetComponent<RectTransform>();
            // Centred in the parent, so position offsets the panel from the parent's centre.
            rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.anchoredPosition = position;
            rootRect.sizeDelta = size;

            // The title uses a font 1.3 times the header size in a box twice the header size tall,
            // spanning the panel width.
            titleText = CreateText("LeaderboardTitle", rootRect, Localization.Get("scores.title"), headerFontSize * 1.3f, titleColor, TextAlignmentOptions.Center);
            AnchorTop(titleText.rectTransform, titlePosition, new Vector2(size.x, headerFontSize * 2f));

            headerRow = new GameObject("HeaderRow", typeof(RectTransform)).GetComponent<RectTransform>();
            headerRow.SetParent(rootRect, false);
            AnchorTop(headerRow, headerRowPosition, new Vector2(size.x, headerFontSize * 1.6f));
            string[] headerKeys = { "scores.rank", "scores.name", "scores.score" };
            for (int i = 0; i < 3; i++)
            {
                // Substring(7) drops the seven-character "scores." prefix, naming the objects
                // Header_rank, Header_name and Header_score.
                headerTexts[i] = CreateText("Header_" + headerKeys[i].Substring(7), headerRow, Localization.Get(headerKeys[i]), headerFontSize, titleColor, TextAlignmentOptions.Center);
            }

            body = new GameObject("Rows", typeof(RectTransform)).GetComponent<RectTransform>();
            body.SetParent(rootRect, false);
            // The body starts bodyTopOffset below the panel top and fills the remaining height;
            // rows hang down from its top edge.
            AnchorTop(body, new Vector2(0f, -bodyTopOffset), new Vector2(size.x, size.y - bodyTopOffset));

            // No rows exist yet, so only the header cells are placed here.
            LayoutColumns();
        }

        public void SetActive(bool active)
        {
            root.SetActive(active);
        }

        /// <summary>Re-reads the table and the labels; the row at <paramref name="highlightRank"/> (1-based, 0 for none) is highlighted.</summary>
        public void Refresh(int highlightRank)
        {
            // Labels are read again so a language change since construction shows up.
            titleText.text = Localization.Get("scores.title");
            headerTexts[0].text = Localization.Get("scores.rank");
            headerTexts[1].text = Localization.Get("scores.name");
            headerTexts[2].text = Localization.Get("scores.score");

            List<HighScoreStore.Entry> entries = HighScoreStore.Entries;
            while (rows.Count < entries.Count)
            {
                // A new row takes its index as its slot; existing rows are reused.
                rows.Add(CreateRow(rows.Count));
            }
            for (int i = 0; i < rows.Count; i++)
            {
                Row row = rows[i];
                bool used = i < entries.Count;
                // Rows beyond the current entries are hidden, for example after the table shrinks.
                row.Rect.gameObject.SetActive(used);
                if (!used)
                {
                    continue;
                }
                // Ranks are 1-based; a highlightRank of 0 matches no row, so every row uses the
                // text colour.
                Color color = i + 1 == highlightRank ? highlightColor : textColor;
                row.Cells[0].text = (i + 1).ToString();
                row.Cells[1].text = entries[i].Initials;
                row.Cells[2].text = entries[i].Score.ToString();
                foreach (TMP_Text cell in row.Cells)
                {
                    cell.color = color;
                }
            }
            // Newly created rows still have default cell anchors, so columns are placed again
            // across all rows.
            LayoutColumns();
        }

        public void SetTitlePosition(Vector2 position)
        {
            titleText.rectTransform.anchoredPosition = position;
        }

        public void SetHeaderRowPosition(Vector2 position)
        {
            headerRow.anchoredPosition = position;
        }

        public void SetColumnWidths(Vector3 widths)
        {
            columnWidths = widths;
            LayoutColumns();
        }

        public void Destroy()
        {
            if (root != null)
            {
                // The panel is a plain class, so UnityEngine.Object.Destroy is called explicitly;
                // the null check also skips a root already destroyed along with its parent.
                Object.Destroy(root);
            }
        }

        private Row CreateRow(int index)
        {
            // With rowFontSize 12, rows are 18 units apart: the third row (index 2) sits 36 below
            // the body top and its background is 16 tall, leaving a 2-unit gap.
            float height = rowFontSize * 1.5f;
            GameObject go = new GameObject($"Row_{index + 1}", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(body, false);
            Image background = go.GetComponent<Image>();
            background.color = rowColor;
            background.raycastTarget = false;
            RectTransform rect = background.rectTransform;
            rect.anchorMin = new Vector2(0f, 1f);
            // Stretched horizontally with a zero width delta, each row spans the full body width.
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -index * height);
            rect.sizeDelta = new Vector2(0f, height - 2f);

            var row = new Row { Rect = rect, Cells = new TMP_Text[3] };
            string[] names = { "Rank", "Name", "Score" };
            for (int i = 0; i < 3; i++)
            {
                // Cells start empty until Refresh fills them.
                row.Cells[i] = CreateText($"{names[i]}_{index + 1}", rect, string.Empty, rowFontSize, textColor, TextAlignmentOptions.Center);
            }
            return row;
        }

        private void LayoutColumns()
        {
            PlaceColumns(headerTexts);
            foreach (Row row in rows)
            {
                PlaceColumns(row.Cells);
            }
        }

        private void PlaceColumns(TMP_Text[] cells)
        {
            // Cells are laid out side by side from the left with normalized anchors: widths (0.2,
            // 0.5, 0.3) give rank 0 to 0.2, name 0.2 to 0.7 and score 0.7 to 1 of the row.
            float[] widths = { columnWidths.x, columnWidths.y, columnWidths.z };
            float start = 0f;
            for (int i = 0; i < cells.Length; i++)
            {
                RectTransform rect = cells[i].rectTransform;
                rect.anchorMin = new Vector2(start, 0f);
                rect.anchorMax = new Vector2(start + widths[i], 1f);
                // Zero offsets make each cell fill its anchor band exactly, over the full row
                // height.
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                start += widths[i];
            }
        }

        private static void AnchorTop(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            // With anchor and pivot at the top centre, the position runs from the parent's top
            // centre to the element's top edge, so a negative y moves it down.
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        private TMP_Text CreateText(string objectName, Transform parent, string content,
            float size, Color color, TextAlignmentOptions alignment)
        {
            GameObject go = new GameObject(objectName, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            if (font != null)
            {
                text.font = font;
            }
            text.text = content;
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            // Text never captures pointer input.
            text.raycastTarget = false;
            return text;
        }

        private sealed class Row
        {
            /// <summary>
            /// Rect is the row background; Cells holds the rank, name and score texts in that
            /// order.
            /// </summary>
            public RectTransform Rect;
            public TMP_Text[] Cells;
        }
    }
}
