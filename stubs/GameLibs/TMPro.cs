// Plain stand-in for TextMesh Pro: a text component that keeps its text and styling; nothing is drawn.
using System;
using UnityEngine;

namespace TMPro
{
    public enum TextWrappingModes { Normal }

    public enum TextOverflowModes { Overflow }

    public class TMP_Text : MonoBehaviour
    {
        public string text = string.Empty;
        public bool richText = true;
        public Color color = Color.white;
        public float fontSize = 24f, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>A plain estimate: half the font size a character, wrapped at the width.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float line = text.Length * fontSize * 0.5f;
            int lines = Math.Max(1, (int)Math.Ceiling(line / width));
            return new Vector2(Math.Min(line, width), Math.Min(height, lines * fontSize * 1.2f));
        }
    }
}
