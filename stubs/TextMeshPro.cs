// Stand-in for TextMeshPro (TMPro), Unity's text component: it holds the text and its settings and measures
// its height as lines times font size; without a font it measures nothing. Nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public sealed class TMP_FontAsset : Object { }
    public enum TextAlignmentOptions { TopLeft }
    public enum TextOverflowModes { Overflow, Truncate }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public Color color;
        public bool raycastTarget, enableAutoSizing, enableWordWrapping, richText;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public float fontSize;
        public string text = "";
        public RectTransform rectTransform => GetComponent<RectTransform>();
        public float preferredHeight => font == null ? 0f : text.Split('\n').Length * fontSize;
        public void ForceMeshUpdate() { }
    }
}
