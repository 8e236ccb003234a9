/*
 * Estimates a string's width and height from a text mesh's font advances, scale and line height,
 * without changing the mesh. It returns zero when no font is set.
 */
using UnityEngine;

namespace Melvezo
{
    public static class tk2dTextMeshExtMethod
    {
        public static Vector2 GetTextSize(this tk2dTextMesh textMesh, string text)
        {
            if (textMesh.font == null)
                return Vector2.zero;

            float tileWidth = 0f;
            float width = 0f;
            var lineCount = 1;
            
            // Only the first maxChars characters are counted, and newlines count toward that
            // limit.
            int length = Mathf.Min(textMesh.maxChars, text.Length);
            for (int i = 0; i < length; ++i)
            {
                if (text[i] == '\n') {
                    ++lineCount;
                    tileWidth = Mathf.Max(tileWidth, width);
                    width = 0f;       
                }
                else {
                    // Characters past the end of the font's chars table add no width.
                    if (text[i] < textMesh.font.chars.Length) {
                        tk2dFontChar chr = textMesh.font.chars[text[i]];
                        width += chr.advance * textMesh.scale.x;
                    }
                }
            }

            // Width is the widest line, and height is line count times scaled line height. For
            // example, "ab\nc" with advances of 10 and scale 1 gives width 20 and height 2 ×
            // lineHeight.
            tileWidth = Mathf.Max(tileWidth, width);

            float lineHeight = textMesh.font.lineHeight * textMesh.scale.y;
            float height = lineHeight * lineCount;

            return new Vector2(tileWidth, height);
        }
    }
}
