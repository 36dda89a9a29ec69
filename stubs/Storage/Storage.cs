// Working replacement for Microsoft.Xna.Framework.Storage, which MonoGame does not have.
// Each player's containers are folders on disk under the user's local data folder
// (BulletEngineStorage/PlayerN/<container>); the selector completes at once.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        private readonly string m_Root;

        private StorageDevice(PlayerIndex player)
        {
            m_Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "BulletEngineStorage", "Player" + ((int)player + 1));
        }

        /// <summary>
        /// This is always true here, whereas XNA reports false once the device has been removed.
        /// </summary>
        public bool IsConnected { get { return true; } }

        public static IAsyncResult BeginShowSelector(PlayerIndex player, AsyncCallback callback, object state)
        {
            return Complete(new StorageDevice(player), callback, state);
        }

        /// <summary>
        /// The selector is never cancelled in this stub, so this never returns null. XNA's version
        /// returns null when the player cancels.
        /// </summary>
        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return ((Task<StorageDevice>)result).Result;
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            return Complete(new StorageContainer(Path.Combine(m_Root, displayName)), callback, state);
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return ((Task<StorageContainer>)result).Result;
        }

        private static Task<T> Complete<T>(T value, AsyncCallback callback, object state)
        {
            var source = new TaskCompletionSource<T>(state);
            source.SetResult(value);
            callback?.Invoke(source.Task);
            return source.Task;
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        private readonly string m_Folder;

        internal StorageContainer(string folder)
        {
            m_Folder = folder;
            Directory.CreateDirectory(folder);
        }

        public bool FileExists(string file) { return File.Exists(Path.Combine(m_Folder, file)); }

        public Stream OpenFile(string file, FileMode mode) { return File.Open(Path.Combine(m_Folder, file), mode); }

        public Stream CreateFile(string file) { return File.Create(Path.Combine(m_Folder, file)); }

        public void Dispose() { }
    }
}
