/*
 * Provides the shared shell that the game shells derive from: it builds the sound, input and
 * screen managers, keeps them in one top-level component list, and tracks a clamped game clock
 * beside the real clock. Construction creates the managers, Initialize optionally adds
 * diagnostics, and the base Initialize then calls LoadContent, which creates the sprite batch,
 * font and white texture before initializing each top-level component. The static text, line and
 * rectangle helpers read the loaded font and the white texture from the most recently constructed
 * shell, so they work only after LoadContent has run.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using BulletEngine.Menu;
using System.Collections.Generic;
using BulletEngine.Input;
using BulletEngine.Performance;
using System.Diagnostics;

namespace BulletEngine
{
	public abstract class GameShellBase : GameBase
	{
		/// <summary>
		/// These managers are created once in the constructor and also sit in m_TopLevelComponents,
		/// which the derived shell updates each frame in list order.
		/// </summary>
		protected readonly ScreenManager m_ScreenManager;
		protected readonly SoundManager m_SoundManager;
		protected readonly InputHandler m_InputHandler;
		protected readonly List<GameObjectBase> m_TopLevelComponents;

		/// <summary>
		/// Set by the constructor, so it refers to the last shell built; the static draw helpers
		/// reach whiteTex through it.
		/// </summary>
		public static GameShellBase TheGameShell { get; private set; }

		/// <summary>
		/// Replaced with a new value by UpdateGameTime each update; it starts empty, with zero
		/// totals.
		/// </summary>
		DualGameTime runningGameTime;
		public DualGameTime RunningGameTime { get { return runningGameTime; } }

		public static void SetDebugText(string text)
		{
		}

		FramerateGraph framerateGraph;
		Stopwatch framerateStopwatch;

		public SoundManager SoundManager { get { return m_SoundManager; } }
		public ScreenManager ScreenManager { get { return m_ScreenManager; } }
		public InputHandler InputManager { get { return m_InputHandler; } }

		protected struct GameShellInit
		{
			public string TitleName;
			public string MenuSelectSoundFilename;
		}

		/// <summary>
		/// Order matters: the input handler must exist before the TextInput handler and the
		/// ScreenManager that use it, and the components are listed as screen manager, sound,
		/// input.
		/// </summary>
		protected GameShellBase(GameShellInit init) : base(init.TitleName)
		{
			TheGameShell = this;
			// Setup the Content Manager to find the ROOT directory.
			Content.RootDirectory = "Content";

			// DeviceRealWidth and DeviceRealHeight stay 0 until SetDeviceResolution is called.
			DeviceScaleFactor = 1.0f;

			// setup up our clock
			runningGameTime = new DualGameTime();

			// create the stopwatch used to measure real frame time
			framerateStopwatch = new Stopwatch();

			// create the top level components these are objects called directly by the gameshell
			m_TopLevelComponents = new List<GameObjectBase>(10);

			m_SoundManager = new SoundManager(this);
			m_InputHandler = new InputHandler(this);
			// Typed characters reach the keyboard and mouse slot, for text entry.
			Window.TextInput += (s, e) => m_InputHandler.OnCharacter(e.Character, null);
			// create and initialize the ScreenManager
			m_ScreenManager = new ScreenManager(this,m_InputHandler, init.MenuSelectSoundFilename);

			// add the one and only background screen
			m_ScreenManager.AddScreen(new BackgroundScreen(),null);

			// add the components to the one and only draw list
			m_TopLevelComponents.Add(m_ScreenManager);
			m_TopLevelComponents.Add(m_SoundManager);
			m_TopLevelComponents.Add(m_InputHandler);
		}

		protected override void Initialize()
		{
			PerformanceViewer perfViewer = null;

			// create the instantaneous performance stats, and attach it as a component
			if (EnableDiagnostics)
			{
				// The graph joins the top-level list before base.Initialize, because
				// base.Initialize calls LoadContent, and that is where every top-level component
				// gets its Initialize call.
				framerateGraph = new FramerateGraph(this);
				m_TopLevelComponents.Add(framerateGraph);

				// create the performance monitor UI object, and attach it
				perfViewer = new PerformanceViewer(this);
				// The viewer goes into the framework Components collection rather than the
				// top-level list, so the framework updates and draws it.
				Components.Add(perfViewer);
			}

			// now, call the base initialization class - which will
			// call LoadContent.
			base.Initialize();

			// The viewer mode is set only after base.Initialize, once LoadContent has run.
			SetDebugText("Initialize");

			// initialize the profile viewer to the 1st profile category
			if (perfViewer != null)
				perfViewer.Mode = PerformanceViewerMode.ByThreadMergeAll;
		}

		public static SpriteFont s_Font;
		public Texture2D whiteTex;

		//-------------------------------------------------------------------------------------------------------------
		// LoadContent() is called when the game or RC device starts up or changes resolution - basically whenever the
		// screen size and usability of the game balance changes
		//-------------------------------------------------------------------------------------------------------------

		public SpriteBatch spriteBatch;

		protected override void LoadContent()
		{
			// Create the SpriteBatch object that we will use to draw up the UI.
			spriteBatch = new SpriteBatch(this.GraphicsDevice);

			// Load the font we'll use for the menu UI
			s_Font = Content.Load<SpriteFont>("DefaultFont");

			// create a white texture for drawing lines, rectangles, and other solid color primitives
			whiteTex = new Texture2D(graphicsDevice: GraphicsDevice,
									width: 1,
									height: 1,
									mipmap: false,
									format: SurfaceFormat.Color);

			// and EventHandler to make sure that our white texture is recreated when the graphic context is reset.

			EventHandler<EventArgs> createWhiteTex =
				(s, e) =>
				{
					// The 1x1 white pixel is tinted by the draw color, so one texture can draw
					// solid lines and rectangles in any color.
					Color[] pixels = { Color.White };
					whiteTex.SetData(pixels);
				};
			// Called once directly to fill the new texture; the same handler runs again on each
			// device reset to upload the pixel again.
			createWhiteTex(null,null);

			GraphicsDevice.DeviceReset += createWhiteTex;

			// initialize each top level component
			foreach (GameObjectBase comp in m_TopLevelComponents)
			{
				// Components are initialized here, after the sprite batch, font and white texture
				// exist, so they can use them.
				comp.Initialize();
			}

			SetDebugText("LoadContent");

			base.LoadContent();
		}

		/// <summary>
		/// The derived shell draws the active game and the screen manager before calling this
		/// method, so the framerate graph is drawn after them.
		/// </summary>
		protected override void Draw(GameTime gameTime)
		{
			if (framerateGraph != null)
			{
				framerateGraph.Draw(RunningGameTime, GraphicsDevice);
			}

			base.Draw(gameTime);
		}

		/// <summary>
		/// Real time is read from the stopwatch, which is restarted on every call, so it measures
		/// the time between two updates; on the first call the stopwatch has not run and gives
		/// zero.
		/// </summary>
		protected void UpdateGameTime(GameTime gameTime)
		{
			TimeSpan realTime = framerateStopwatch.Elapsed;
			framerateStopwatch.Reset();
			framerateStopwatch.Start();

			// Clamp the elapsed game time to 33ms when a frame took longer than that
			double thirtyThreeMilliseconds = 0.0333;
			// For example, a 50 ms frame gives 0.05 > 0.0333, so game time advances by only 33 ms
			// while real time still advances by the full 50 ms; game logic never sees a step
			// larger than 33 ms.
			if (gameTime.ElapsedGameTime.TotalSeconds > thirtyThreeMilliseconds)
			{
				TimeSpan gameElapsedTime = new TimeSpan(0, 0, 0, 0, 33);
				runningGameTime = new DualGameTime(runningGameTime.TotalRealTime + realTime, realTime, runningGameTime.TotalGameTime + gameElapsedTime, gameElapsedTime);
			}
			else
			{
				runningGameTime = new DualGameTime(runningGameTime.TotalRealTime + realTime, realTime, runningGameTime.TotalGameTime + gameTime.ElapsedGameTime, gameTime.ElapsedGameTime);
			}
		}

		public int DeviceRealWidth { get; private set; }

		public int DeviceRealHeight { get; private set; }

		public float DeviceScaleFactor { get; private set; }

		/// <summary>
		/// scaleFactor is a percentage; for example, width 1280 at 150 gives 1280 * 1.5 + 0.5 =
		/// 1920.5, which truncates to 1920, so the adding of 0.5 rounds to the nearest pixel.
		/// </summary>
		public void SetDeviceResolution(double width, double height, int scaleFactor)
		{
			float factor = scaleFactor / 100.0f;

			DeviceRealWidth = (int) ((width * factor) + 0.5);
			DeviceRealHeight = (int) ((height * factor) + 0.5);
			DeviceScaleFactor = factor;
		}

		public void ReturnToMenu(PlayerIndex ControllingPlayer, MenuScreen newMainMenuScreen)
		{
			// The current screens give way to a new background screen and the supplied menu screen
			// through the loading screen.
			LoadingScreen.Load(m_ScreenManager, false, ControllingPlayer,
				new BackgroundScreen(),
				newMainMenuScreen);
		}

		//-------------------------------------------------------------------------------------------------------------
		// Text draw helper functions
		//-------------------------------------------------------------------------------------------------------------
		public static Vector2 MeasureText(StringBuilderNG str, SpriteFont font)
		{
			return font.MeasureString(str.StringBuilderValue);
		}

		public static Vector2 MeasureText(StringBuilderNG str)
		{
			return MeasureText(str, s_Font);
		}

		public static float MeasureTextHeight()
		{
			// LineSpacing is the font's full line advance, so it includes the gap between lines
			// and not just glyph height; it requires s_Font to be loaded.
			return s_Font.LineSpacing;
		}

		public static void DrawText(StringBuilderNG str, Vector2 pos, Color color, SpriteBatch batch, SpriteFont font, eTextStyle style, float scale)
		{
			// Shadow and outline are drawn only for fully opaque, non-black text. The shadow is
			// black unless the text is dark, with R+G+B at 100 or below, in which case dark grey
			// (50,50,50) keeps it visible.
			if (color.A >= 255 && color != Color.Black)
			{
				Color shadowColor = (color.R + color.G + color.B) > 100 ? Color.Black : new Color(50, 50, 50);

				if ((style & eTextStyle.DropShadow) != 0 || (style & eTextStyle.Outline) != 0)
				{
					// shadow offset left by 1
					batch.DrawString(font, str.StringBuilderValue, new Vector2(pos.X - 1f, pos.Y), shadowColor,
						rotation: 0,
						origin: Vector2.Zero,
						scale: 1,
						effects: SpriteEffects.None,
						layerDepth: 0.5f);
				}
				// Together with the left-offset draw above, these seven draws cover all eight
				// one-pixel neighbours, which makes the outline.
				if ((style & eTextStyle.Outline) != 0)
				{
					batch.DrawString(font, str.StringBuilderValue, new Vector2(pos.X - 1f, pos.Y - 1f), shadowColor,
						rotation: 0,
						origin: Vector2.Zero,
						scale: 1,
						effects: SpriteEffects.None,
						layerDepth: 0.5f);

					batch.DrawString(font, str.StringBuilderValue, new Vector2(pos.X - 1f, pos.Y + 1f), shadowColor,
						rotation: 0,
						origin: Vector2.Zero,
						scale: 1,
						effects: SpriteEffects.None,
						layerDepth: 0.5f);
					batch.DrawString(font, str.StringBuilderValue, new Vector2(pos.X, pos.Y - 1f), shadowColor,
						rotation: 0,
						origin: Vector2.Zero,
						scale: 1,
						effects: SpriteEffects.None,
						layerDepth: 0.5f);
					batch.DrawString(font, str.StringBuilderValue, new Vector2(pos.X, pos.Y + 1f), shadowColor,
						rotation: 0,
						origin: Vector2.Zero,
						scale: 1,
						effects: SpriteEffects.None,
						layerDepth: 0.5f);
					batch.DrawString(font, str.StringBuilderValue, new Vector2(pos.X + 1f, pos.Y), shadowColor,
						rotation: 0,
						origin: Vector2.Zero,
						scale: 1,
						effects: SpriteEffects.None,
						layerDepth: 0.5f);
					batch.DrawString(font, str.StringBuilderValue, new Vector2(pos.X + 1f, pos.Y - 1f), shadowColor,
						rotation: 0,
						origin: Vector2.Zero,
						scale: 1,
						effects: SpriteEffects.None,
						layerDepth: 0.5f);
					batch.DrawString(font, str.StringBuilderValue, new Vector2(pos.X + 1f, pos.Y + 1f), shadowColor,
						rotation: 0,
						origin: Vector2.Zero,
						scale: 1,
						effects: SpriteEffects.None,
						layerDepth: 0.5f);
				}
			}

			// foreground
			batch.DrawString(font, str.StringBuilderValue, new Vector2(pos.X, pos.Y), color,
				rotation: 0,
				origin: Vector2.Zero,
				scale: scale,
				effects: SpriteEffects.None,
				layerDepth: 0.1f);
		}

		/// <summary>
		/// The short overloads default to the system font, the Outline style and a scale of 1.
		/// </summary>
		public static void DrawText(StringBuilderNG str, Vector2 pos, Color color, SpriteBatch batch)
		{
			DrawText(str, pos, color, batch, s_Font, eTextStyle.Outline, 1.0f);
		}


		public static void DrawText(StringBuilderNG str, Point pos, Color color, SpriteBatch batch)
		{
			Vector2 pos2 = new Vector2(pos.X, pos.Y);
			DrawText(str, pos2, color, batch, s_Font, eTextStyle.Outline, 1.0f );
		}

		public static void DrawText(StringBuilderNG str, Vector2 pos, SpriteBatch batch)
		{
			DrawText(str, pos, Color.White, batch);
		}
		public static void DrawText(StringBuilderNG str, Point pos, SpriteBatch batch)
		{
			Vector2 pos2 = new Vector2(pos.X, pos.Y);
			DrawText(str, pos2, Color.White, batch);
		}

		public static Vector2 DrawJustifiedText(StringBuilderNG str, Vector2 anchorPos, eTextJustify justify, Color color, SpriteBatch batch, SpriteFont font, eTextStyle style, float scale)
		{
			// The size is measured at the requested scale and is returned to the caller, so
			// callers can lay out the next item.
			Vector2 dim = font.MeasureString(str.StringBuilderValue) * scale;
			float x = anchorPos.X;
			float y = anchorPos.Y;

			// Only a single horizontal bit matches a case; None or a mix of bits falls to default
			// and leaves x at the anchor.
			eTextJustify hJustify = justify & eTextJustify.LeftCenterRight;
			switch (hJustify)
			{
				case eTextJustify.Left: x = anchorPos.X; break;
				// For example, a width of 101 at anchor 200 gives (int)(50.5 + 0.5) = 51, so x =
				// 149.
				case eTextJustify.Center: x = (anchorPos.X - (int)((dim.X / 2.0f) + 0.5f)); break;
				case eTextJustify.Right: x = (anchorPos.X - (int)(dim.X + 0.5f)); break;
				default:
					break;
			}

			eTextJustify vJustify = justify & eTextJustify.TopMiddleBottom;
			switch (vJustify)
			{
				case eTextJustify.Top: y = anchorPos.Y; break;
				case eTextJustify.Middle: y = (anchorPos.Y - (int)((dim.Y / 2.0f) + 0.5f)); break;
				case eTextJustify.Bottom: y = (anchorPos.Y - (int)(dim.Y + 0.5f)); break;
				default:
					break;
			}

			// The position is truncated to whole pixels, which keeps glyphs aligned to the pixel
			// grid.
			Vector2 drawPos = new Vector2((int)x, (int)y);
			DrawText(str, drawPos, color, batch, font, style, scale);

			return dim;
		}

		// shortcut functions for drawing from the system font
		public static Vector2 DrawJustifiedText(StringBuilderNG str, Vector2 anchorPos, eTextJustify justify, Color color, SpriteBatch batch, SpriteFont font)
		{
			return DrawJustifiedText(str, anchorPos, justify, color, batch, font, eTextStyle.Outline, 1.0f);
		}
		public static Vector2 DrawJustifiedText(StringBuilderNG str, Vector2 anchorPos, eTextJustify justify, Color color, SpriteBatch batch)
		{
			return DrawJustifiedText(str, anchorPos, justify, color, batch, s_Font, eTextStyle.Outline, 1.0f);
		}

		public static Vector2 DrawCenteredText(StringBuilderNG str, Vector2 centerPos, Color color, SpriteBatch batch, SpriteFont font)
		{
			return DrawJustifiedText(str, centerPos, eTextJustify.CenterMid, color, batch, font);
		}

		public static bool IsValidTextChar(char c)
		{
			// True when the loaded font has a glyph for c.
			return s_Font.Characters.Contains(c);
		}

		public static void DrawLine(Vector2 start, Vector2 end, int thickness, Color lineColor, SpriteBatch spriteBatch)
		{
			float dist = Vector2.Distance(start, end);
			float angle = (float)Math.Atan2((end.Y - start.Y),(end.X - start.X));

			// The offset is perpendicular to the line and half the thickness long, so the
			// stretched quad is centred on the start-end segment. For example, (0,0) to (10,0)
			// with thickness 4 gives angle 0, an offset of (0,-2) and a 10x4 quad spanning y=-2 to
			// y=2.
			Vector2 thicknessOffset = new Vector2((float)Math.Sin(angle) * thickness*0.5f, -((float)Math.Cos(angle) * thickness*0.5f));
			// The single white texel is scaled to the distance along the line and to the thickness
			// across it, then rotated about its origin, which lies at the offset start.
			spriteBatch.Draw(TheGameShell.whiteTex, start+thicknessOffset, new Rectangle(0,0,1,1), lineColor, angle, Vector2.Zero, new Vector2(dist,thickness), SpriteEffects.None, 0);
		}
		
		public static void DrawRect(Rectangle outsideRect, int thickness, Color edgeColor, Color fillColor, SpriteBatch batch)
		{
			Texture2D texWhite = TheGameShell.whiteTex;
			if (fillColor.A > 0)
			{
				// The fill is the rectangle shrunk by the thickness on every side and is skipped
				// when nothing is left; a fully transparent fillColor skips it too.
				Rectangle fill = outsideRect;
				fill.X += thickness;
				fill.Y += thickness;
				fill.Width -= thickness * 2;
				fill.Height -= thickness * 2;
				if (fill.Width > 0 && fill.Height > 0)
				{
					batch.Draw(texWhite, fill, null, fillColor, 0f, Vector2.Zero, SpriteEffects.None, 1f );
				}
			}
			if (thickness > 0)
			{
				// The four edges form a pinwheel that covers the border without overlap, so
				// translucent edges don't darken the corners. For example, (0,0,10,10) with
				// thickness 2 gives top (0,0,8,2), bottom (2,8,8,2), left (0,2,2,8) and right
				// (8,0,2,8).
				int w = outsideRect.Width - thickness;
				int h = outsideRect.Height - thickness;
				batch.Draw(texWhite, new Rectangle(outsideRect.Left, outsideRect.Top, w, thickness), null, edgeColor, 0f, Vector2.Zero, SpriteEffects.None, 1f );
				batch.Draw(texWhite, new Rectangle(outsideRect.Left + thickness, outsideRect.Bottom - thickness, w, thickness), null, edgeColor, 0f, Vector2.Zero, SpriteEffects.None, 1f );
				batch.Draw(texWhite, new Rectangle(outsideRect.Left, outsideRect.Top + thickness, thickness, h), null, edgeColor, 0f, Vector2.Zero, SpriteEffects.None, 1f );
				batch.Draw(texWhite, new Rectangle(outsideRect.Right - thickness, outsideRect.Top, thickness, h), null, edgeColor, 0f, Vector2.Zero, SpriteEffects.None, 1f );
			}
		}

		public static void DrawRect(Rectangle outsideRect, int thickness, Color edgeColor, Color fillColor, Texture2D fillTexture, SpriteBatch batch)
		{
			Texture2D texWhite = TheGameShell.whiteTex;
			if (fillColor.A > 0)
			{
				// Here the fill texture stretches over the whole outside rectangle, and the edges
				// are drawn over it.
				batch.Draw(fillTexture, outsideRect, null, fillColor, 0f, Vector2.Zero, SpriteEffects.None, 1f );
			}
			if (thickness > 0)
			{
				// The top and bottom edges span the full width, and the side edges fill the height
				// between them.
				batch.Draw(texWhite, new Rectangle(outsideRect.Left, outsideRect.Top, outsideRect.Width, thickness), null, edgeColor, 0f, Vector2.Zero, SpriteEffects.None, 1f );
				batch.Draw(texWhite, new Rectangle(outsideRect.Left, outsideRect.Bottom - thickness, outsideRect.Width, thickness), null, edgeColor, 0f, Vector2.Zero, SpriteEffects.None, 1f );
				batch.Draw(texWhite, new Rectangle(outsideRect.Left, outsideRect.Top + thickness, thickness, outsideRect.Height - 2*thickness), null, edgeColor, 0f, Vector2.Zero, SpriteEffects.None, 1f );
				batch.Draw(texWhite, new Rectangle(outsideRect.Right - thickness, outsideRect.Top + thickness, thickness, outsideRect.Height + 1 - 2*thickness), null, edgeColor, 0f, Vector2.Zero, SpriteEffects.None, 1f );
			}
		}
	}
}
