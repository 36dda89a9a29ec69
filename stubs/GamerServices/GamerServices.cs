// Stand-in for Microsoft.Xna.Framework.GamerServices (Xbox LIVE sign-in, Guide and marketplace),
// which MonoGame does not have. Profiles are local only: ShowSignIn signs a local profile in at
// once. The game is always unpaid: Guide.IsTrialMode is true unless a test's own call sets it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game) { }
    }

    public static class Guide
    {
        /// <summary>No store is reached here, so the game is never bought.</summary>
        public static bool IsTrialMode { get; internal set; } = true;

        /// <summary>The sign-in completes at once, so no guide is ever left on screen.</summary>
        public static bool IsVisible { get { return false; } }

        /// <summary>Signs a local profile in for each of the first paneCount free player slots.</summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            for (PlayerIndex i = PlayerIndex.One; i <= PlayerIndex.Four && paneCount > 0; i++)
            {
                if (Gamer.SignedInGamers[i] == null)
                {
                    SignedInGamer.SignIn(new SignedInGamer(i));
                    paneCount--;
                }
            }
        }

        /// <summary>There is no marketplace to open here.</summary>
        public static void ShowMarketplace(PlayerIndex player) { }
    }

    public class GameDefaults
    {
        public bool InvertYAxis { get { return false; } }
        public bool MoveWithRightThumbStick { get { return false; } }
    }

    public class GamerPrivileges
    {
        /// <summary>Local profiles may not buy content.</summary>
        public bool AllowPurchaseContent { get { return false; } }
    }

    public abstract class Gamer
    {
        public string Gamertag { get; protected set; }
        public static SignedInGamerCollection SignedInGamers { get; } = new SignedInGamerCollection();
    }

    public class SignedInGamer : Gamer
    {
        public PlayerIndex PlayerIndex { get; }
        public GameDefaults GameDefaults { get; } = new GameDefaults();
        public GamerPrivileges Privileges { get; } = new GamerPrivileges();

        public static event EventHandler<SignedInEventArgs> SignedIn;
        public static event EventHandler<SignedOutEventArgs> SignedOut;

        internal SignedInGamer(PlayerIndex index)
        {
            PlayerIndex = index;
            Gamertag = "Player" + ((int)index + 1);
        }

        internal static void SignIn(SignedInGamer gamer)
        {
            SignedInGamers.Slots[(int)gamer.PlayerIndex] = gamer;
            SignedIn?.Invoke(null, new SignedInEventArgs(gamer));
        }
    }

    public class SignedInGamerCollection : IEnumerable<SignedInGamer>
    {
        internal readonly SignedInGamer[] Slots = new SignedInGamer[4];

        public SignedInGamer this[PlayerIndex index] { get { return Slots[(int)index]; } }

        public IEnumerator<SignedInGamer> GetEnumerator()
        {
            foreach (SignedInGamer gamer in Slots)
                if (gamer != null)
                    yield return gamer;
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get; }
        public SignedInEventArgs(SignedInGamer gamer) { Gamer = gamer; }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get; }
        public SignedOutEventArgs(SignedInGamer gamer) { Gamer = gamer; }
    }
}
