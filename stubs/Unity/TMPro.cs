// Stand-in for the engine's text package (TMPro). A plain measure stands in for the renderer:
// each character is fontSize x 0.5 wide, each line fontSize x 1.2 high, lines wrap at spaces and
// '\n', and GetTextInfo reports the same lines that GetPreferredValues measured.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Serializable]
    public class FaceInfo
    {
        public string Name;
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public FaceInfo fontInfo = new FaceInfo();
    }

    public struct TMP_LineInfo
    {
        public int firstVisibleCharacterIndex;
    }

    public class TMP_TextInfo
    {
        public int lineCount;
        public TMP_LineInfo[] lineInfo;
    }

    public class TMP_Text : Graphic
    {
        public string text = string.Empty;
        public TMP_FontAsset font;
        public float fontSize = 36;
        public int maxVisibleLines = 99999;

        private List<int> LineStarts(string value, float width)
        {
            List<int> starts = new List<int>();
            if (string.IsNullOrEmpty(value)) return starts;
            int maxChars = width > 0 ? Math.Max(1, (int)Math.Floor(width / (fontSize * 0.5f))) : int.MaxValue;
            int i = 0;
            while (i <= value.Length)
            {
                int end = value.IndexOf('\n', i);
                if (end == -1) end = value.Length;
                int lineStart = i;
                while (end - lineStart > maxChars)
                {
                    int cut = value.LastIndexOf(' ', lineStart + maxChars, maxChars);
                    int next = cut <= lineStart ? lineStart + maxChars : cut + 1;
                    starts.Add(lineStart);
                    lineStart = next;
                }
                starts.Add(lineStart);
                if (end == value.Length) break;
                i = end + 1;
            }
            return starts;
        }

        private float measureWidth = -1;

        /// <summary>The size the text takes when wrapped at width (height is not limited).</summary>
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            measureWidth = width;
            List<int> starts = LineStarts(value, width);
            int longest = 0;
            for (int i = 0; i < starts.Count; i++)
            {
                int end = i + 1 < starts.Count ? starts[i + 1] : value.Length;
                longest = Math.Max(longest, end - starts[i]);
            }
            return new Vector2(longest * fontSize * 0.5f, starts.Count * fontSize * 1.2f);
        }

        /// <summary>The lines of the text as laid out at the last measured width (or the own width).</summary>
        public TMP_TextInfo GetTextInfo(string value)
        {
            List<int> starts = LineStarts(value, measureWidth > 0 ? measureWidth : rectTransform.sizeDelta.x);
            TMP_TextInfo info = new TMP_TextInfo { lineCount = starts.Count, lineInfo = new TMP_LineInfo[starts.Count] };
            for (int i = 0; i < starts.Count; i++)
            {
                int visible = starts[i];
                while (visible < value.Length && char.IsWhiteSpace(value[visible])) visible++;
                info.lineInfo[i] = new TMP_LineInfo { firstVisibleCharacterIndex = Math.Min(visible, Math.Max(0, value.Length - 1)) };
            }
            return info;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
