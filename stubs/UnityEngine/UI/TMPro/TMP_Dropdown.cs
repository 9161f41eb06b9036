// Stand-in for the engine's API: TMP_Dropdown, the shared DropdownBase (UI/Dropdown.cs) with TMP_Text captions.
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : DropdownBase<TMP_Text>
    {
        private protected override void SetLabel(TMP_Text label, string text) => label.text = text;
    }
}
