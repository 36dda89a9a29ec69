/*
 * Main menu with Play, Options, Credits, Exit and, in trial mode, Buy Full Game. Each entry opens
 * another screen, or for Exit a confirmation box that ends the game. Update drives it: it rebuilds
 * the screen when trial status changes, and waits on the controlling player's storage device state
 * before passing input to the base menu. The first time input passes, it starts music. Update also
 * reports a failed purchase result, which it reads from a static field shared under a lock.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using BulletEngine;
using BulletEngine.Menu;

using LevelMgr  = Bridge.LevelManager;

namespace Bridge.Menu
{
  class MainMenuScreen : MenuScreen
  {
    /// <summary>
    /// Snapshot of trial status at construction; Update compares it each frame to detect a change.
    /// </summary>
    bool m_bCreatedInTrialMode = GameBase.IsTrialMode;
    bool m_bHasStartedMusic = false;

    SelectionList< string >     mapNamesSelection    = new SelectionList<string>( 2, new string[] { "World01_Level01",
                                                                                                    "World01_Level02",
                                                                                                    "World01_Level03",
                                                                                                    "World01_Level04",
                                                                                                    "World01_Level05",
                                                                                                    "World01_Level06" } );


    /// <summary>
    /// The Buy entry is added only when built in trial mode. Exit is wired to OnCancel, so both
    /// Exit and cancelling ask for confirmation.
    /// </summary>
    public MainMenuScreen()
        : base( "Bridge Physics" )
    {
      MenuEntry playGameMenuEntry = new MenuEntry( "Play" );
      MenuEntry optionsMenuEntry = new MenuEntry( "Options", 0 );
      MenuEntry creditsMenuEntry = new MenuEntry( "Credits", 0 );
      MenuEntry buyGameMenuEntry = new MenuEntry( "Buy Full Game", 0 );
      MenuEntry exitMenuEntry = new MenuEntry( "Exit", 0 );

      playGameMenuEntry.Selected += PlayGameMenuEntrySelected;
      optionsMenuEntry.Selected += OptionsMenuEntrySelected;
      creditsMenuEntry.Selected += CreditsMenuEntrySelected;
      buyGameMenuEntry.Selected += BuyGameMenuEntrySelected;
      exitMenuEntry.Selected += OnCancel;

      MenuEntries.Add( playGameMenuEntry );
      MenuEntries.Add( optionsMenuEntry );
      MenuEntries.Add( creditsMenuEntry );
      if (m_bCreatedInTrialMode)
          MenuEntries.Add( buyGameMenuEntry );
      MenuEntries.Add( exitMenuEntry );
    }

    public override void OnAddScreen()
    {
        base.OnAddScreen();
    }

    /// <summary>
    /// Base update, and so menu input, runs only while exiting or when the storage state is Opened
    /// or NotConnected; any other state leaves the menu frozen that frame.
    /// </summary>
    public override void Update(DualGameTime gameTime, bool otherScreenHasFocus,
                                                                 bool coveredByOtherScreen)
    {
      bool updateBelow = false;

      if (IsExiting)
      {
        updateBelow = true;
      }
      else if (m_bCreatedInTrialMode != GameBase.IsTrialMode)
      {
        // the trial mode status has changed, so remake this menu screen
        ExitScreen();
        // The replacement screen reads the new trial status, so the Buy entry appears or
        // disappears to match.
        ScreenManager.AddScreen(new MainMenuScreen(), ControllingPlayer);
      }
      else
      {
        if (ControllingPlayer != null)
        {
          GamePlayerData		  playerData	  = BridgeGame.GetTheGame().GetPlayerData( ControllingPlayer.Value );
    
          GameSaveData.DeviceSelectGuideState	status	= playerData != null ? playerData.WaitForSelectStorageDevice() : GameSaveData.DeviceSelectGuideState.NotConnected;
          switch (status) {
          case GameSaveData.DeviceSelectGuideState.Opened:
          case GameSaveData.DeviceSelectGuideState.NotConnected:
            updateBelow = true;       // let the menu screens do their job
            // Guarded by a per-instance flag, so music starts once for each screen, not every
            // frame.
            if (!m_bHasStartedMusic) {
              m_bHasStartedMusic = true;
              BridgeGame.GetTheGame().StartMusicPlayback( ControllingPlayer.Value );
            }
            break;
          }

          // Check for a purchase
          bool?      qbPurchaseSuccess;
          // Reads and clears the shared result in one locked step, so each stored result is
          // handled by a single Update.
          lock (s_qbPurchaseSuccessLock) {
            qbPurchaseSuccess = s_qbPurchaseSuccess;
            s_qbPurchaseSuccess = null;
          }
          if (qbPurchaseSuccess.HasValue) {
            bool    purchaseSuccess   = qbPurchaseSuccess.Value;
            // Only a failure is reported here. A success shows up as the trial status change
            // handled in the branch above.
            if (!purchaseSuccess) {
              MessageBoxScreen messageBox = new MessageBoxScreen(
                  "Could not complete purchase.\nPlease try again later.", false);
              BridgeGame.GetTheGame().ScreenManager.AddScreen(messageBox, PlayerIndex.One);
            }
          }
        }
        else
          ExitScreen();       // this is in case the user hits cancel in the SelectStorageDevice thing
      }

      if (updateBelow) {
        // just do a normal update
        base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
      }
    }

    void PlayGameMenuEntrySelected(object sender, PlayerIndexEventArgs e)
    {
        ScreenManager.AddScreen(new LevelSelectScreen(), e.PlayerIndex);
    }

    void OptionsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
    {
      ScreenManager.AddScreen(new OptionsMenuScreen(false, e.PlayerIndex), e.PlayerIndex);
    }

    void CreditsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
    {
      ScreenManager.AddScreen( new CreditsMenuScreen( false ), e.PlayerIndex );
    }



			/// <summary>
			/// Static so a pending result survives the screen being replaced; null means nothing to
			/// report.
			/// </summary>
			private	static	object				s_qbPurchaseSuccessLock		= new object();
			private	static	bool?				s_qbPurchaseSuccess			= null;

	/// <summary>
	/// Opens the marketplace only for a signed-in gamer whose privileges allow purchases; otherwise
	/// it shows a message box instead.
	/// </summary>
	internal	static	void	BuyGameMenuEntrySelected(object sender, PlayerIndexEventArgs e)
	{
		SignedInGamer	signedInGamer	= Gamer.SignedInGamers[e.PlayerIndex];
		if (signedInGamer != null && signedInGamer.Privileges.AllowPurchaseContent) {
			Guide.ShowMarketplace(e.PlayerIndex);
		}
 		else
		{
			MessageBoxScreen	messageBox = new MessageBoxScreen("Only LIVE profiles can purchase content", true);
			GameShellBase.TheGameShell.ScreenManager.AddScreen(messageBox, e.PlayerIndex);
		}
	}

    /// <summary>
    /// When the user cancels the main menu, ask if they want to exit the game.
    /// </summary>
    protected override void OnCancel( PlayerIndex playerIndex )
    {
      // Exit happens only through ConfirmExitMessageBoxAccepted; dismissing the box leaves the
      // menu open.
      MessageBoxScreen confirmExitMessageBox = new MessageBoxScreen( "Exit?" );

      confirmExitMessageBox.Accepted += ConfirmExitMessageBoxAccepted;

      ScreenManager.AddScreen( confirmExitMessageBox, playerIndex );
    }

    /// <summary>
    /// Event handler for when the user selects ok on the "are you sure
    /// you want to exit" message box.
    /// </summary>
    void ConfirmExitMessageBoxAccepted(object sender, PlayerIndexEventArgs e)
    {
      // Ends the whole game, not just this screen.
      ScreenManager.Game.Exit();
    }

    /// <summary>
    /// Draws the main menu. 
    /// </summary>
    public override void Draw(DualGameTime gameTime)
    {
      base.Draw( gameTime );
    }

  }
}
