// Stand-in for TextMeshPro's TMPro.TMP_Text: a component holding its text; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        public string text { get; set; } = "";
    }
}
