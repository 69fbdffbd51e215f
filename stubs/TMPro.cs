// Plain stand-in for TextMeshPro (TMPro), not the real one: a text keeps what it is given; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : Object { }

    public enum FontStyles { Normal, Bold }

    public class TMP_Text : Graphic
    {
        public TMP_FontAsset font;
        public string text;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public bool enableWordWrapping = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
