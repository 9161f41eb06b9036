using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The vehicle's customization: finds the decal, neon, siren, spoiler, wheel and upgrade managers below it, keeps
    /// the choices in a loadout saved to the player preferences under the vehicle's save key, and puts the saved
    /// choices back on the vehicle when it starts. Two enabled vehicles never share a save key: the second one of the
    /// same key keeps its choices for the session only.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Customizer : RCCP_Component
    {
        [Tooltip("The player preference the loadout is saved under (with the prefix RCCP_Loadout_). Empty uses the vehicle's name without \"(Clone)\".")]
        public string saveKey = "";

        /// <summary>
        /// The choices of this vehicle. -1 means the stock part.
        /// </summary>
        [Serializable]
        public class Loadout
        {
            public int[] decals = { -1, -1, -1, -1 };
            public int neon = -1;
            public int siren = -1;
            public int spoiler = -1;
            public int wheel = -1;
            public int engineLevel, handlingLevel, brakeLevel, speedLevel;
        }

        /// <summary>
        /// The current choices; the managers write them and call Save.
        /// </summary>
        public Loadout loadout = new Loadout();

        private static readonly Dictionary<string, RCCP_Customizer> keyOwners = new Dictionary<string, RCCP_Customizer>();
        private string claimedKey;
        private bool started;
        private RCCP_VehicleUpgrade_DecalManager decalManager;
        private RCCP_VehicleUpgrade_NeonManager neonManager;
        private RCCP_VehicleUpgrade_SirenManager sirenManager;
        private RCCP_VehicleUpgrade_SpoilerManager spoilerManager;
        private RCCP_VehicleUpgrade_WheelManager wheelManager;
        private RCCP_VehicleUpgrade_UpgradeManager upgradeManager;

        public RCCP_VehicleUpgrade_DecalManager DecalManager => Find(ref decalManager);
        public RCCP_VehicleUpgrade_NeonManager NeonManager => Find(ref neonManager);
        public RCCP_VehicleUpgrade_SirenManager SirenManager => Find(ref sirenManager);
        public RCCP_VehicleUpgrade_SpoilerManager SpoilerManager => Find(ref spoilerManager);
        public RCCP_VehicleUpgrade_WheelManager WheelManager => Find(ref wheelManager);
        public RCCP_VehicleUpgrade_UpgradeManager UpgradeManager => Find(ref upgradeManager);

        /// <summary>
        /// The full player preference key of the loadout.
        /// </summary>
        public string PrefsKey => "RCCP_Loadout_" + (saveKey.Length > 0 ? saveKey : CarController.name.Replace("(Clone)", "").Trim());

        private T Find<T>(ref T cached) where T : Component
        {
            if (!cached)
                cached = GetComponentInChildren<T>(true);

            return cached;
        }

        private void OnEnable()
        {
            // The first enabled vehicle of a key owns it; the saved choices come back only to the owner. A pooled
            // vehicle enabled again takes the key when the vehicle that held it is gone.
            string key = PrefsKey;

            if (keyOwners.TryGetValue(key, out RCCP_Customizer owner) && owner && owner != this)
                return;

            keyOwners[key] = this;
            claimedKey = key;
            string saved = PlayerPrefs.GetString(key, "");

            if (saved.Length > 0)
            {
                try
                {
                    JsonUtility.FromJsonOverwrite(saved, loadout);
                }
                catch (ArgumentException)
                {
                    Debug.LogWarning("RCCP_Customizer: the saved loadout of '" + CarController.name + "' cannot be read; the vehicle starts stock.", this);
                }
            }

            if (started)
                Apply();
        }

        private void Start()
        {
            foreach (IRCCP_UpgradeComponent upgrade in GetComponentsInChildren<IRCCP_UpgradeComponent>(true))
                upgrade.Initialize(CarController);

            started = true;
            Apply();
        }

        private void OnDisable()
        {
            ReleaseSaveKey();
        }

        /// <summary>
        /// Puts the loadout on the vehicle: every manager takes its part of it.
        /// </summary>
        public void Apply()
        {
            foreach (IRCCP_LoadoutComponent part in GetComponentsInChildren<IRCCP_LoadoutComponent>(true))
                part.UpdateLoadout(this);
        }

        /// <summary>
        /// Saves the loadout under the save key, when this vehicle owns it.
        /// </summary>
        public void Save()
        {
            if (claimedKey != null)
                PlayerPrefs.SetString(claimedKey, JsonUtility.ToJson(loadout));
        }

        /// <summary>
        /// Puts every part back to stock and forgets the saved loadout.
        /// </summary>
        public void Delete()
        {
            loadout = new Loadout();
            Apply();

            if (claimedKey != null)
                PlayerPrefs.DeleteKey(claimedKey);
        }

        /// <summary>
        /// Gives up the save key (before the vehicle is destroyed), so the next vehicle of the same key loads and saves
        /// it. Later changes of this vehicle are not saved.
        /// </summary>
        public void ReleaseSaveKey()
        {
            if (claimedKey != null && keyOwners.TryGetValue(claimedKey, out RCCP_Customizer owner) && owner == this)
                keyOwners.Remove(claimedKey);

            claimedKey = null;
        }
    }
}
