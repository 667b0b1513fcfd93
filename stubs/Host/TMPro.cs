// Stand-in for TextMeshPro (TMPro): a text component with the settings the plug-in reads and a
// renderer stand-in for GetPreferredValues, which measures by a plain rule instead of a font:
// rich-text tags are not counted, each visible character is half the font size wide and each line
// is the font size high plus the line spacing (in hundredths of the font size).
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public enum TextWrappingModes { NoWrap, Normal }
    public enum VerticalAlignmentOptions { Top, Middle, Bottom }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
        public float fontSize = 20f;
        public float lineSpacing;
        public bool enableAutoSizing;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public VerticalAlignmentOptions verticalAlignment = VerticalAlignmentOptions.Middle;
        public Color color = Color.white;
        public RectTransform rectTransform => transform as RectTransform;

        public Vector2 GetPreferredValues(string value)
        {
            var lines = Regex.Replace(value ?? "", "<[^>]*>", "").Split('\n');
            float width = lines.Max(line => line.Length) * fontSize * 0.5f;
            float height = fontSize + (lines.Length - 1) * fontSize * (1f + lineSpacing / 100f);
            return new Vector2(width, height);
        }
    }
}
