using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;

namespace BulletEngine
{
    /// <summary>
    /// A player's storage: the device chosen through the storage selector, and typed (XML) or
    /// custom loads and saves of files in a container named after the game's title.
    /// </summary>
    public abstract class GameSaveData
    {
        /// <summary>
        /// NotActive: no device chosen yet. Opened: a device is chosen and open for files.
        /// Succeeded: handed to OnStorageDeviceSelected when a choice is made. NotConnected: no
        /// device, so nothing is loaded or saved.
        /// </summary>
        public enum DeviceSelectGuideState
        {
            NotActive,
            Opened,
            Succeeded,
            NotConnected,
        }

        protected readonly GameBase m_Game;
        private StorageDevice m_StorageDevice;

        protected DeviceSelectGuideState ShowingDeviceSelectGuide { get; private set; }

        protected GameSaveData(GameBase game)
        {
            m_Game = game;
            ShowingDeviceSelectGuide = DeviceSelectGuideState.NotActive;
        }

        /// <summary>
        /// A device that went away is forgotten, so the next wait chooses one again.
        /// </summary>
        protected void UpdateValidityOfPlayerDevice()
        {
            if (m_StorageDevice != null && !m_StorageDevice.IsConnected)
            {
                m_StorageDevice = null;
                ShowingDeviceSelectGuide = DeviceSelectGuideState.NotActive;
            }
        }

        protected void OpenPlayerStorageDevice(SignedInGamer gamer)
        {
            ShowingDeviceSelectGuide = DeviceSelectGuideState.Opened;
            StorageDevice.BeginShowSelector(gamer.PlayerIndex, result =>
            {
                m_StorageDevice = StorageDevice.EndShowSelector(result);
                bool connected = m_StorageDevice != null && m_StorageDevice.IsConnected;
                OnStorageDeviceSelected(connected ? DeviceSelectGuideState.Succeeded : DeviceSelectGuideState.NotConnected);
            }, null);
        }

        protected virtual void OnStorageDeviceSelected(DeviceSelectGuideState newState)
        {
            ShowingDeviceSelectGuide = newState == DeviceSelectGuideState.Succeeded ? DeviceSelectGuideState.Opened : newState;
        }

        protected bool LoadPlayerData<T>(string filename, out T outVal)
        {
            T loaded = default(T);
            bool ok = LoadCustomPlayerData(filename, stream =>
            {
                loaded = (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                return true;
            });
            outVal = loaded;
            return ok;
        }

        protected bool SavePlayerData<T>(string filename, T inVal)
        {
            return SaveCustomPlayerData(filename, stream =>
            {
                new XmlSerializer(typeof(T)).Serialize(stream, inVal);
                return true;
            });
        }

        /// <summary>
        /// False when no device is open, the file is missing or cannot be read, or the function
        /// refuses its contents.
        /// </summary>
        protected bool LoadCustomPlayerData(string filename, Func<Stream, bool> serializerFunc)
        {
            return UseContainer(container =>
            {
                if (!container.FileExists(filename))
                    return false;
                using (Stream stream = container.OpenFile(filename, FileMode.Open))
                    return serializerFunc(stream);
            });
        }

        protected bool SaveCustomPlayerData(string filename, Func<Stream, bool> serializerFunc)
        {
            return UseContainer(container =>
            {
                using (Stream stream = container.CreateFile(filename))
                    return serializerFunc(stream);
            });
        }

        private bool UseContainer(Func<StorageContainer, bool> action)
        {
            if (m_StorageDevice == null || !m_StorageDevice.IsConnected)
                return false;
            try
            {
                IAsyncResult result = m_StorageDevice.BeginOpenContainer(m_Game.TitleName, null, null);
                using (StorageContainer container = m_StorageDevice.EndOpenContainer(result))
                    return action(container);
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is UnauthorizedAccessException)
            {
                Logger.Instance.WriteLine(Logger.eLogLevel.Warning, e.Message);
                return false;
            }
        }
    }
}
