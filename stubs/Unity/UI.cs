// Stand-in for Unity UI (UnityEngine.UI) and TextMeshPro (TMPro): text components with a text
// property, input fields and masks, with no drawing. Not Unity's code.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour { public string text { get; set; } }
    public class InputField : MonoBehaviour { }
    public class RectMask2D : MonoBehaviour { }
    public class Mask : MonoBehaviour { }
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour { public string text { get; set; } }
    public class TMP_InputField : MonoBehaviour { }
}
