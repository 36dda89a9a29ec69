/*
 * Keeps one player's gamer tag and global settings and moves those settings to and from a storage
 * file. The constructor fills in defaults, then overrides some of them from the signed-in gamer's
 * profile when there is one. WaitForSelectStorageDevice is polled until a storage device is
 * chosen. When the base class reports success, OnStorageDeviceSelected loads the settings file and
 * replaces the whole struct. SaveSettingsToFile writes the current struct back under the same file
 * name.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace BulletEngine
{
    public class GamePlayerData : GameSaveData
    {
        private const string SettingsFilename = "EngineGlobalSettings.xml";

        #region player info
        private PlayerIndex m_PlayerIndex;
        public readonly string GamerTag;
        #endregion

        #region global settings
        /// <summary>
        /// GlobalSettings returns a copy of this struct, so callers change a field by editing a
        /// copy and assigning it back; assigning to a field through the property does not compile.
        /// </summary>
        public struct SGlobalSettings
        {
            public bool EnableVibration;
            public bool InvertYAxis;
            public bool LeftHanded; // move with right thumb stick instead
            public bool TelemetryEnabled;
            public bool AcknowledgedPrivacy;
            public bool IsColorBlind;
            public int AudioMasterVolume;
            public int AudioSoundEffectVolume;
            public int AudioMusicVolume;
        }
        public SGlobalSettings GlobalSettings { get { return m_Settings; } set { m_Settings = value; } }
        private SGlobalSettings m_Settings;
        #endregion

        public GamePlayerData(GameBase game, PlayerIndex playerIndex) : base(game)
        {
            m_PlayerIndex = playerIndex;

            // defaults in case we're in a test
            GamerTag = "Player";
            m_Settings.InvertYAxis = false;
            m_Settings.LeftHanded = false;
            m_Settings.EnableVibration = true;
            m_Settings.TelemetryEnabled = true;
            m_Settings.AcknowledgedPrivacy = false;
            m_Settings.IsColorBlind = false;
            m_Settings.AudioMasterVolume = 100;
            m_Settings.AudioMusicVolume = 50;
            m_Settings.AudioSoundEffectVolume = 100;

            // Without a signed-in gamer at this index, the tag stays "Player" and the defaults
            // above remain.
            SignedInGamer gamer = SignedInGamer.SignedInGamers[m_PlayerIndex];
            if (gamer != null)
            {
                GamerTag = gamer.Gamertag;
                GrabOptionsFromGamerProfile(gamer);
            }
        }
        /// <summary>
        /// Only the Y-axis and thumb-stick options come from the profile; vibration is always set
        /// to true.
        /// </summary>
        private void GrabOptionsFromGamerProfile(SignedInGamer gamer)
        {
            // Grab some XBOX "sign in" game options.
            m_Settings.InvertYAxis = gamer.GameDefaults.InvertYAxis;
            m_Settings.LeftHanded = gamer.GameDefaults.MoveWithRightThumbStick;
            m_Settings.EnableVibration = true; // NOTE: No equivalent of this AFAICS
        }
        /// <summary>
        /// Meant to be called repeatedly. With nobody signed in it shows the sign-in guide unless a
        /// guide is already visible. It opens the device only while the selection state is
        /// NotActive, so later calls just return the state in progress.
        /// </summary>
        public DeviceSelectGuideState WaitForSelectStorageDevice()
        {
            UpdateValidityOfPlayerDevice();
            SignedInGamer gamer = SignedInGamer.SignedInGamers[m_PlayerIndex];
            if (gamer == null)
            {
                //If gamer isn't present, show the sign in screen.
                if (!Guide.IsVisible)
                    Guide.ShowSignIn(1, false);
            }
            else
            {
                if (ShowingDeviceSelectGuide == DeviceSelectGuideState.NotActive)
                {
                    OpenPlayerStorageDevice(gamer);
                }
            }
            return ShowingDeviceSelectGuide;
        }
        protected override void OnStorageDeviceSelected(DeviceSelectGuideState newState)
        {
            // do base behavior
            base.OnStorageDeviceSelected(newState);

            // Any state other than Succeeded leaves the current settings untouched.
            if (newState == DeviceSelectGuideState.Succeeded)
            {
                // load them from the file
                LoadSettingsFromFile();
            }
        }
        private bool LoadSettingsFromFile()
        {
            SGlobalSettings outSettings;
            // On failure m_Settings is left as it was, so the defaults or profile values stay in
            // use.
            if (this.LoadPlayerData<SGlobalSettings>(SettingsFilename, out outSettings))
            {
                m_Settings = outSettings;
                return true;
            }
            return false;
        }
        public bool SaveSettingsToFile()
        {
            return this.SavePlayerData<SGlobalSettings>(SettingsFilename, m_Settings);
        }

        // pass thru a few methods to make them public
        public new bool LoadPlayerData<T>(string filename, out T outVal) { return base.LoadPlayerData<T>(filename, out outVal); }
        /// <summary>
        /// These methods expose the base storage calls publicly and simply forward to them.
        /// </summary>
        public new bool SavePlayerData<T>(string filename, T inVal) { return base.SavePlayerData<T>(filename, inVal); }

        public new bool LoadCustomPlayerData(string filename, Func<Stream, bool> serializerFunc) { return base.LoadCustomPlayerData(filename, serializerFunc); }
        public new bool SaveCustomPlayerData(string filename, Func<Stream, bool> serializerFunc) { return base.SaveCustomPlayerData(filename, serializerFunc); }

    }
}
