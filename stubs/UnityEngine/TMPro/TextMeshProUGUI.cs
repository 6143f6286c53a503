// Stand-in for the TextMesh Pro package (TMPro): the game only imports the namespace, so this holds its place.
using UnityEngine.UI;

namespace TMPro
{
    public class TextMeshProUGUI : MaskableGraphic
    {
    }
}
