/*
 * Each time the object is enabled, writes a fixed credits line (product title, version and author)
 * into the TextMeshProUGUI on the same object, and leaves things unchanged when that component is
 * missing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {

    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/UI/RCCP UI Credits Text")]
    [MovedFrom(true, "", null, null)]
    public class RCCP_UI_CreditsText : RCCP_UIComponent {

        private TextMeshProUGUI text;

        private void OnEnable() {

            if (!text)
                TryGetComponent(out text);

            if (!text)
                return;

            string credits = "Realistic Car Controller Pro 2 " + "V4.1.3" + "\n" + "ValvoLor Games | Alex Sample";

            text.text = credits;

        }

    }

}
