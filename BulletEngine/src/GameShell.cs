using Microsoft.Xna.Framework;
using BulletEngine;

// A "Game Instance" is the minimum class needed to drive an instance of a "play session" of a game
// A "Base Game" is the lowest common code that initializes any game of this type on a console
// A "Shell Game" is everything else that drives a normal game session including scoring, multiple players

namespace BulletEngine
{
	/// <summary>
	/// Shell that drives one active game object of type T; a null active game is skipped in both
	/// Update and Draw.
	/// </summary>
	public abstract class GameShell<T> : GameShellBase
		where T : GameObjectBase
	{
		protected T m_ActiveGame;
		public T ActiveGame { get { return m_ActiveGame; } }

		protected GameShell(GameShellInit init)
			: base(init)
		{
			// Create some trackers
			idleTracker = new BulletEngine.Performance.PerformanceTracker("Idle");
			updateTracker = new BulletEngine.Performance.PerformanceTracker("Update");
			updateGameTracker = new BulletEngine.Performance.PerformanceTracker("Update.ActiveGame");
			updateComponentsTracker = new BulletEngine.Performance.PerformanceTracker("Update.Components");
			drawTracker = new BulletEngine.Performance.PerformanceTracker("Draw");
			drawGameTracker = new BulletEngine.Performance.PerformanceTracker("Draw.Game");
			drawComponentsTracker = new BulletEngine.Performance.PerformanceTracker("Draw.Components");
		}

		BulletEngine.Performance.PerformanceTracker idleTracker;
		BulletEngine.Performance.PerformanceTracker updateTracker;
		BulletEngine.Performance.PerformanceTracker updateGameTracker;
		BulletEngine.Performance.PerformanceTracker updateComponentsTracker;
		BulletEngine.Performance.PerformanceTracker drawTracker;
		BulletEngine.Performance.PerformanceTracker drawGameTracker;
		BulletEngine.Performance.PerformanceTracker drawComponentsTracker;

		protected override void Update(GameTime gameTime)
		{
		    bool wasIdle = idleTracker.IsStarted;

			// The clock is advanced first, so the game and the components all see the same clamped
			// time for this frame.
			UpdateGameTime(gameTime);

			if (m_ActiveGame != null)
			{
				// update the ActiveGame
				m_ActiveGame.Update(RunningGameTime);
			}

			// update the helper components
			foreach (GameObjectBase comp in m_TopLevelComponents)
			{
				// Components update after the active game, so input read here is only used by the
				// game on the next frame.
				comp.Update(RunningGameTime);
			}

			base.Update(gameTime);
		}

		protected override void Draw(GameTime gameTime)
		{
		    bool wasIdle = idleTracker.IsStarted;

		// draw the active game
			if (m_ActiveGame != null)
			{
				// The game is drawn before the screen manager, so menus and overlays end up above
				// it.
				m_ActiveGame.Draw(RunningGameTime, GraphicsDevice);
			}

			// Draw the menu (one and only)
			if (m_ScreenManager != null)
			{
				m_ScreenManager.Draw(RunningGameTime, GraphicsDevice);
			}

			// The base draw runs last, so the framerate graph and the XNA components are drawn on
			// top of everything.
			base.Draw(gameTime);
		}
	}
}
