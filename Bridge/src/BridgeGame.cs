using System;
using System.Linq;
using BulletEngine;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using BulletEngine.Menu;
using Bridge.Menu;
using BridgeMenu = Bridge.Menu;

namespace Bridge
{
  /// <summary>
  /// Game root: sets up graphics, preloads levels and music, runs the looping playlist, and chooses
  /// between a 30 and 60 fps target.
  /// </summary>
  public class BridgeGame : GameShell<GameInstance>     // BridgeGame
  {
    public BridgeGame()
        : base( gameInit )
    {
      // Set before anything else so GetTheGame works for code run during construction and
      // initialization.
      pTheGame = this;
      HighScores = new HighScores( this );

      IsMouseVisible = true;  // allow mouse cursor in Windows
      IsFixedTimeStep = true;

      // the only thing we change directly
      m_GraphicsManager.PreferMultiSampling = true;
      m_GraphicsManager.PreferredBackBufferWidth = 1280;
      m_GraphicsManager.PreferredBackBufferHeight = 720;
      SetTargetFramerate( false );
      m_GraphicsManager.IsFullScreen = true;

      m_GraphicsManager.SynchronizeWithVerticalRetrace  = true;
    }

    void SetTargetFramerate( bool allowSlowGame )
    {
      TimeSpan framerate;
      GameScreen  topScreen   = ScreenManager.GetTopScreen();
      // Drops to 30 fps only when the top screen is fully shown and not animating, so menu
      // transitions still run at 60.
      if (allowSlowGame && topScreen != null && !topScreen.IsAnimating && topScreen.TransitionAlpha >= 255) {
        framerate = TimeSpan.FromSeconds( 1/30.0 );
      }
      else {
        // Going back to 60 fps resets IdleDrawCount to 5 each time.
        IdleDrawCount = 5;
        framerate = TimeSpan.FromSeconds( 1/60.0 );
      }

      // Only assigns when the value differs, so the timer is not reset on every update.
      if (TargetElapsedTime != framerate) {
        TargetElapsedTime = framerate;
      }
    }



    static GameShellInit  gameInit = new GameShellInit() { TitleName = "BridgePhysics",
                                                           MenuSelectSoundFilename = "Sound/Menu1" };

    public static int IdleDrawCount { get; set; }

    static BridgeGame           pTheGame;
    public readonly HighScores  HighScores;
    static ButtonText           s_ButtonFont;       // shared
    PartialArray<Song>          m_MusicSongs;
    int                         m_CurrentSongIndex;

    static BulletEngine.StringBuilderNG  s_StringBuilder  = new StringBuilderNG( 1024 );

    readonly string[] m_MusicTracks = {
        "Music/Chopin1", "Music/Mozart1", 
        "Music/Schubert1", "Music/Schubert2", "Music/Schubert3"
    };

    public static BridgeGame GetTheGame()       // this is a hack for now
    { return pTheGame; }
    

    protected override void Initialize()
    {
        try {
            LevelManager.Initialize();
        }
        catch (Exception e) {
            SetDebugText( e.ToString() );
            // The exception is rethrown after recording its text, so startup still fails.
            throw;
        }

        // we need to check the display mode to decide if we're going to allow 1080p
        DisplayMode displayMode = GraphicsDevice.DisplayMode;
        // Only an exact 1920x1080 display gets the larger back buffer; anything else falls back to
        // 1280x720.
        if (displayMode.Width == 1920 && displayMode.Height == 1080) {
            m_GraphicsManager.PreferredBackBufferWidth = 1920;
            m_GraphicsManager.PreferredBackBufferHeight = 1080;
        } else {
            m_GraphicsManager.PreferredBackBufferWidth = 1280;
            m_GraphicsManager.PreferredBackBufferHeight = 720;
        }
        m_GraphicsManager.ApplyChanges();

        base.Initialize();

        SignedInGamer.SignedOut += new EventHandler<SignedOutEventArgs>(SignedInGamer_SignedOut_BridgeGame);
        m_ScreenManager.AddScreen( new Bridge.Menu.TitleScreen(), null );

        Deactivated += (s,e) => {
          if (this.ActiveGame != null && ActiveGame.IsRunningSim)
          {
            GameScreen topScreen   = ScreenManager.GetTopScreen();

            if (topScreen is BridgeMenu.GameplayScreen)
              (topScreen as BridgeMenu.GameplayScreen).EnablePauseScreen();  // always pause
          }
        };
    }

    protected override void LoadContent()
    {
      base.LoadContent();

      s_ButtonFont = new ButtonText( Content, "XboxControllerSpriteFontHalfSize" );

      // For speed, preload all the levels
      LevelManager.PreloadLevels( Content );

      // For speed, preload the game songs
      m_MusicSongs    = new PartialArray<Song>(m_MusicTracks.Length);
      foreach (string path in m_MusicTracks) {
          try {
              // A track that fails to load is logged and skipped, so the playlist may be shorter
              // than m_MusicTracks or even empty.
              m_MusicSongs.Append(Content.Load<Song>(path));
          }
          catch (ContentLoadException) {
              Logger.Instance.WriteLine(Logger.eLogLevel.Error, "Failure loading: " + path);
          }
      }

			System.Random	r	= new System.Random();
			m_MusicSongs.Shuffle(r);
            // Device resets drop the preview textures so they can be rebuilt from their stored
            // colors.
            GraphicsDevice.DeviceReset += OnDeviceReset;
    }

    protected override void UnloadContent()
    {
      base.UnloadContent();
    }

    void OnDeviceReset( object sender, EventArgs e )
    {
        LevelManager.InvalidatePreviewTextures();
    }

    #region Update and Draw

    protected override void Update(GameTime gameTime)
    {
        try {
            base.Update( gameTime );

            // Test the draw framerate
            bool    allowSlowGame
                     =    ActiveGame == null                     // no game at all
                       || ActiveGame.IsPaused                    // Must be paused
                       || ActiveGame.IsSlowFramerateAllowed;     // Some instruction screens around level running
            SetTargetFramerate( allowSlowGame );
        }
        catch (Exception e) {
            // For some reason we can't tell VS that we stopped debugging when we exit the game this way
            SetDebugText( e.ToString() );
            throw;
        }
    }

    protected override void Draw(GameTime gameTime)
    {
        try {
            base.Draw( gameTime );
        }
        catch (Exception e) {
            // For some reason we can't tell VS that we stopped debugging when we exit the game this way
            SetDebugText( e.ToString() );
            throw;
        }
    }
    #endregion

    public void StartMusicPlayback( PlayerIndex activePlayer )
    {
        // there's an xbox event that intrrupts sound, so don't do it then
        if (MediaPlayer.GameHasControl) {
          GamePlayerData playerData = GetPlayerData( activePlayer );
          if (playerData != null) {
            // Make the volume take effect
            MediaPlayer.Volume = MathHelper.Clamp( playerData.GlobalSettings.AudioMusicVolume / 200f, 0, 1 );
            SoundEffect.MasterVolume = MathHelper.Clamp( playerData.GlobalSettings.AudioSoundEffectVolume / 100f, 0, 1 );

            m_CurrentSongIndex    = 0;
            // Skipped when music is already playing. The handler is removed before it is added, so
            // a restart never stacks a second one.
            if (m_MusicSongs.Length > 0 && (MediaPlayer.State != MediaState.Playing)) {
                MediaPlayer.Play(m_MusicSongs[m_CurrentSongIndex]);

                // Wait for this song to finish before starting more
                MediaPlayer.MediaStateChanged -= OnMediaStateChanged;
                MediaPlayer.MediaStateChanged += OnMediaStateChanged;
            }

            // Playback is still started and then paused, so a volume of zero keeps the current
            // track loaded.
            if (playerData.GlobalSettings.AudioMusicVolume == 0) {
              MediaPlayer.Pause();
            }
          }
        }
    }

    public void SetActiveGame( GameInstance theGame )
    {
        m_ActiveGame    = theGame;
    }

    void OnMediaStateChanged(object sender, EventArgs args)
    {
        if (MediaPlayer.GameHasControl) {
            if (MediaPlayer.State != MediaState.Stopped)
                return;

            // Play the next song in a loop
            if (m_MusicSongs.Length > 0) {
                // Wraps around, so the shuffled list repeats in the same order.
                m_CurrentSongIndex    = (m_CurrentSongIndex + 1) % m_MusicSongs.Length;
                MediaPlayer.Play(m_MusicSongs[m_CurrentSongIndex]);
            }
        }
    }

    /// <summary>
    /// Event handler for when a gamer signs out.
    /// </summary>
    void SignedInGamer_SignedOut_BridgeGame(object sender, SignedOutEventArgs e)
    {
        PlayerIndex  playerIndex = e.Gamer.PlayerIndex;

        // Return to the title screen if the controlling player signed out.
        GameScreen  topScreen   = m_ScreenManager.GetTopScreen();
        // Only the sign-out of the controlling player sends the game back to the title screen.
        if (topScreen.ControllingPlayer != null && topScreen.ControllingPlayer.Value == playerIndex)
            LoadingScreen.Load( m_ScreenManager, false, null, new BackgroundScreen(), new BridgeMenu.TitleScreen() );
    }

	public static Vector2 DrawButtonText( ButtonText.Buttons button, Vector2 anchorPos, 
										  GameBase.eTextJustify justify, Color color, 
										  SpriteBatch batch )
	{
        SpriteFont					font		= s_ButtonFont.Font;
		string						text		= s_ButtonFont.GetFontText(button);
		s_StringBuilder.Clear();
        s_StringBuilder.Append(text);
		if ((justify & GameBase.eTextJustify.TopMiddleBottom) == GameBase.eTextJustify.Top)
			anchorPos.Y -= s_ButtonFont.FontHeight / 3f;
		else if ((justify & GameBase.eTextJustify.TopMiddleBottom) == GameBase.eTextJustify.Bottom)
			anchorPos.Y += s_ButtonFont.FontHeight / 3f;

		Vector2						result		= DrawJustifiedText( s_StringBuilder, anchorPos, justify, color, batch, font );
		// The returned Y size is halved.
		result.Y /= 2;
		return result;
	}


  }
}
