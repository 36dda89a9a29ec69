/*
 * Base for a game's local high-score table: it holds the entries in memory and saves or loads the
 * whole list as one file in each player's data. The entry type T must derive from the nested
 * HighScoreBase, whose default ordering is by Score ascending. Subclasses decide how a single new
 * score enters the list through SaveHighScore.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace BulletEngine
{
  public abstract class HighScoreManager<T> : GameObjectBase where T : HighScoreManager<T>.HighScoreBase
  {
    public abstract class HighScoreBase
    {
      public double Score;
      public string GamerTag;
      public DateTime DateRecorded;

      public HighScoreBase() { DateRecorded = DateTime.Now; }
      public virtual int CompareTo(HighScoreBase other) { return Score.CompareTo(other.Score); }
      public static int Compare(HighScoreBase a, HighScoreBase b) { return a.CompareTo(b); }
    }

    public HighScoreManager(GameBase game)
        : base(game)
    {
      Visible = false;
    }

    public override void Initialize()
    {
      base.Initialize();
    }

    public override void Update(DualGameTime gameTime)
    {
      base.Update(gameTime);
    }

    protected bool SaveAllHighScores(PlayerIndex playerIndex)
    {
      var p = Game.GetPlayerData(playerIndex);
      return p != null && p.SavePlayerData<List<T>>(HighScoresFilename, m_TopLocalScores);
    }

    protected bool LoadAllHighScores(PlayerIndex playerIndex)
    {
      // In trial mode loading is skipped and the current list stays as it is; a failed load also
      // leaves the list unchanged.
      if (GameBase.IsTrialMode)
        return false;
      var p = Game.GetPlayerData(playerIndex);
      List<T> data;
      if (p != null && p.LoadPlayerData<List<T>>(HighScoresFilename, out data))
      {
        m_TopLocalScores = data;
        return true;
      }
      return false;
    }

    public abstract bool SaveHighScore(T highScore, PlayerIndex playerIndex);

    private const string HighScoresFilename = "HighScores.xml";

    protected List<T> m_TopLocalScores = new List<T>();
  }
}
