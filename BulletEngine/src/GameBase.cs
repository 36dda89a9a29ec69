using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using BulletEngine.Menu;
using System.Threading;

namespace BulletEngine
{
	/// <summary>
	/// Base XNA game that fixes the display, timing and thread pool settings and keeps one
	/// GamePlayerData slot per controller index.
	/// </summary>
	public abstract class GameBase : Game
	{
		public readonly string TitleName = "BulletEngine_Game";
		public const int MAX_XBOX_PLAYERS = 4;
		public static readonly bool EnableDiagnostics;
		protected readonly GraphicsDeviceManager m_GraphicsManager;
		/// <summary>
		/// Indexed by (int)PlayerIndex, so it holds exactly one entry for each of the four
		/// controller slots.
		/// </summary>
		protected readonly GamePlayerData[] PlayerData = new GamePlayerData[MAX_XBOX_PLAYERS];

		public static bool IsTrialMode { get { return Guide.IsTrialMode; } }

		/// <summary>
		/// The title name passed in replaces the field's default value.
		/// </summary>
		public GameBase(string titleName)
		{
			TitleName = titleName;

			m_GraphicsManager = new GraphicsDeviceManager(this);

			// Disable anti-aliasing
			m_GraphicsManager.PreferMultiSampling = false;
			// A game that prefers multisampling gets 4 samples: MonoGame asks for 32 before any
			// device exists, which most drivers refuse, where XNA chose a count the adapter has.
			m_GraphicsManager.PreparingDeviceSettings += (s, e) =>
				e.GraphicsDeviceInformation.PresentationParameters.MultiSampleCount = Math.Min(e.GraphicsDeviceInformation.PresentationParameters.MultiSampleCount, 4);

			// Setup the screen dimensions.
			m_GraphicsManager.PreferredBackBufferWidth = 1280;
			m_GraphicsManager.PreferredBackBufferHeight = 720;

			// Force the surface to 8888
			m_GraphicsManager.PreferredBackBufferFormat = SurfaceFormat.Color;

			// Force the depth buffer to be the correct size
			m_GraphicsManager.PreferredDepthStencilFormat = DepthFormat.Depth24;

			// Turn off vertical sync
			m_GraphicsManager.SynchronizeWithVerticalRetrace = false;
			// Resizing only raises Window_ClientSizeChanged; the base handler does nothing, so
			// derived classes must react to size changes.
			Window.AllowUserResizing = true;
			Window.ClientSizeChanged += Window_ClientSizeChanged;

			IsMouseVisible = false;
			InactiveSleepTime = TimeSpan.FromMilliseconds(1);
			IsFixedTimeStep = true;
			// A fixed step of 1/60 s means Update is called about 60 times a second whatever the
			// draw rate, since vertical sync is off.
			TargetElapsedTime = TimeSpan.FromSeconds(1.0 / 60.0);

			Thread.CurrentThread.Name = "Main";
			// Set before any work is queued so the pool starts with three worker threads.
			ThreadWorkPool.NumDesiredThreads = 3;
		}

		protected virtual void Window_ClientSizeChanged(object sender, EventArgs e)
		{
		}

	// called when the game is exiting.  We need to clean up our threadpool before exiting or some
	// threads may hang around in the background, thus causing the process to never terminate
		protected override void OnExiting(object sender, ExitingEventArgs args)
		{
			// Pool threads are drained first; the base exit continues only after they have
			// stopped.
			ThreadWorkPool.FinishAndWait();
			base.OnExiting(sender,args);
		}

		//-------------------------------------------------------------------------------------------------------------
		// Various Initialization and setup
		//-------------------------------------------------------------------------------------------------------------
		[System.Flags]
		public enum eTextJustify
		{
			None = 0,
			Left = 0x1,
			Center = 0x2,
			Right = 0x4,
			Top = 0x10,
			Middle = 0x20,
			Bottom = 0x40,
			LeftTop = Left | Top,
			LeftMid = Left | Middle,
			LeftBottom = Left | Bottom,
			CenterTop = Center | Top,
			CenterMid = Center | Middle,
			CenterBottom = Center | Bottom,
			RightTop = Right | Top,
			RightMid = Right | Middle,
			RightBottom = Right | Bottom,
			LeftCenterRight = Left | Center | Right,
			TopMiddleBottom = Top | Middle | Bottom,
		}
		[System.Flags]
		public enum eTextStyle
		{
			None = 0,
			DropShadow = 0x1,		// shadow behind the text, offset left a bit
			Outline = 0x2,		// outline all around the text
		}
		protected override void Initialize()
		{
			// Set the Vibration Mode of all inputs
			GamePad.SetVibration(PlayerIndex.One, 0, 0);
			GamePad.SetVibration(PlayerIndex.Two, 0, 0);
			GamePad.SetVibration(PlayerIndex.Three, 0, 0);
			GamePad.SetVibration(PlayerIndex.Four, 0, 0);

			// add the gamer services component
			Components.Add(new GamerServicesComponent(this));

			// initialize our player data based on those players already signed in.
			for (int i=0; i<PlayerData.Length; i++)
			{
				// Every slot is filled first, so GetPlayerData never returns null even for
				// controllers with no one signed in.
				PlayerData[i] = new GamePlayerData(this,(PlayerIndex)i);
			}

			// Handlers are attached before the sign-in replay below, so gamers signing in during
			// startup are still caught.
			SignedInGamer.SignedIn += SignedInGamer_SignedIn;
			SignedInGamer.SignedOut += SignedInGamer_SignedOut;

			// Gamers already signed in raise no SignedIn event, so the handler is replayed for
			// each of them.
			foreach (SignedInGamer gamer in Gamer.SignedInGamers)
			{
				SignedInEventArgs args = new SignedInEventArgs(gamer);
				SignedInGamer_SignedIn(this,args);
			}

			// now, call the base class, which will call LoadContent.
			base.Initialize();
		}

		/// <summary>
		/// Sign-in and sign-out both rebuild the slot from scratch, which drops any state stored
		/// for the previous gamer at that index.
		/// </summary>
		private void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
		{
			int i = (int)e.Gamer.PlayerIndex;
			PlayerData[i] = new GamePlayerData(this,e.Gamer.PlayerIndex);
		}
		private void SignedInGamer_SignedOut(object sender, SignedOutEventArgs e)
		{
			int i = (int)e.Gamer.PlayerIndex;
			PlayerData[i] = new GamePlayerData(this,e.Gamer.PlayerIndex);
		}

		public GamePlayerData GetPlayerData(PlayerIndex playerIndex)
		{
			return PlayerData[(int)playerIndex];
		}
	}
}
