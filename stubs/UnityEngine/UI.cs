// Stand-in for TextMeshPro's UI text, UnityEngine.UI and UnityEngine.EventSystems (their namespaces and the parts the plug-in reaches).
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
        public UnityEngine.Color color = UnityEngine.Color.white;
        public float fontSize = 36f;
        public bool richText = true;
    }
}

namespace UnityEngine.UI
{
    public class Image : UnityEngine.Behaviour {}
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : UnityEngine.Behaviour {}
}
