using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {
    /// <summary>
    /// The list of vehicle prefabs offered in the spawn menu.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_DemoVehicles : ScriptableObject {

        private static RCCP_DemoVehicles instance;                     ///< The cached asset, loaded once from a Resources folder. Access it through the Instance property.

        /// <summary>
        /// Get a friendlier display name for a vehicle model name.
        /// Unknown names fall through to a generic prefix and "_Rig" cleanup so new content still displays sensibly.
        /// </summary>
        internal static string GetDisplayName(string vehicleName) {

            // Null and empty input are returned as they are. Null stays null.
            if (string.IsNullOrEmpty(vehicleName))
                return vehicleName;

            // "(Clone)" is removed wherever it appears, and Trim then drops the whitespace left
            // around it.
            string cleaned = vehicleName.Replace("(Clone)", string.Empty).Trim();

            // The comparison is ordinal and case-sensitive, and it only strips a leading prefix. 5
            // is the length of "RCCP_".
            if (cleaned.StartsWith("RCCP_", System.StringComparison.Ordinal))
                cleaned = cleaned.Substring(5);

            // This runs before the "_Rig" check, so "X_Rig_Opt_RCCP_Pilot" becomes "X_Rig" and
            // then "X".
            cleaned = cleaned.Replace("_Opt_RCCP_Pilot", string.Empty);

            // 4 is the length of "_Rig". For example, "RCCP_Sedan01_Rig(Clone)" becomes "Sedan01",
            // which maps to "Sedan".
            if (cleaned.EndsWith("_Rig", System.StringComparison.Ordinal))
                cleaned = cleaned.Substring(0, cleaned.Length - 4);

            // Cases match the cleaned name exactly and are case-sensitive.
            switch (cleaned) {

                case "Sedan01": return "Sedan";
                case "CityBus01": return "City Bus";
                case "ClassicHatchback01": return "Classic Hatchback";
                case "ClassicMinibus01": return "Minibus";
                case "CompactSUV01": return "Compact SUV";
                case "DeliveryTruck01": return "Delivery Truck";
                case "Formula_SingleSeater": return "Formula Car";
                case "MidEngineCoupe01": return "Sports Coupe";
                case "PoliceSedan01": return "Police Car";
                case "RallyHatchback01": return "Rally Car";
                case "RecoveryTruck6x6": return "Recovery Truck 6x6";
                case "SedanMonster": return "Monster Sedan";
                case "SemiTractor01": return "Truck";
                case "SportPickup01": return "Pickup Truck";

                // Unlisted names show as cleaned. For example, "RCCP_Van02_Rig" shows as "Van02".
                default: return cleaned;

            }

        }

        /// <summary>
        /// Min only clamps values entered in the Inspector. Values assigned from script are not
        /// limited.
        /// </summary>
        [Min(0f), Tooltip("An identifier number for this asset. No RCCP code reads this value. Keep the default value.")]
        public int instanceId;                                          ///< An extra number you can attach to this asset. No RCCP code reads it.

        /// <summary>
        /// The single shared asset, loaded once from a "Resources" folder and cached. A "Resources" folder is any folder named exactly Resources, at any position in the project. The asset has to sit in one of them to be loaded at all.
        /// </summary>
        public static RCCP_DemoVehicles Instance {

            get {

                if (instance == null)
                    instance = Resources.Load("RCCP_DemoVehicles") as RCCP_DemoVehicles;             //  The file name, without the extension or the path. This has to match the name of the asset file exactly, or the loaded instance is null.

                return instance;

            }

        }

        [Tooltip("Vehicle prefabs in spawn menu order. The core package includes RCCP_Sedan01. Demo Content replaces this same asset with the full list. Delete Demo Content From Project restores the default vehicle.")]
        public RCCP_CarController[] vehicles;                           ///< The vehicle prefabs, in spawn menu order.

    }

}
