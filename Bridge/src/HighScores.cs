using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
#if RUN_AS_AZURE
using Microsoft.Xna.Framework.GamerServices;
#endif // RUN_AS_AZURE

using BulletEngine;

namespace Bridge
{
    public class HighScores : HighScoreManager<HighScores.BridgeGameHighScore>
    {
        private const string UnlocksFilename = "Unlocks.xml";

        public enum eBridgeGameType : uint
        {
            CrossWater = 1,
        }

        private eBridgeGameType[] HighScoreGameTypes = new eBridgeGameType[]
        {
            eBridgeGameType.CrossWater,
        };

        List<Vector2Int> m_UnlockData = new List<Vector2Int>();

        static NameId unlocksName = new NameId("Unlocks");

        #region HighScoreManager

        public class BridgeGameHighScore : HighScoreBase
        {
            public string LevelName;
            public eBridgeGameType GameType;
            public int BudgetUsed;
            public float PercentIntegrity;

            public BridgeGameHighScore() { }

            public BridgeGameHighScore(
                    string levelName,
                    eBridgeGameType gameType)
            {
                LevelName = levelName;
                GameType = gameType;
            }

            public override int CompareTo(HighScoreBase other)
            {
                if (!(other is BridgeGameHighScore))
                {
                    throw new ArgumentException();
                }
                BridgeGameHighScore otherScore = other as BridgeGameHighScore;
                if (otherScore.GameType != GameType)
                {
                    throw new ArgumentException();
                }

                int result = base.CompareTo(other);
                switch (GameType)
                {
                    case eBridgeGameType.CrossWater:
                        if (result == 0)
                        {
                            result = PercentIntegrity.CompareTo(otherScore.PercentIntegrity);
                        }
                        if (result == 0)
                        {
                            result = -BudgetUsed.CompareTo(otherScore.BudgetUsed);
                        }
                        break;
                }
                return result;
            }

            public override string ToString()
            {
                string result = "";
                switch (GameType)
                {
                    case eBridgeGameType.CrossWater:
                        result = String.Format("{0}*, {1}%, ${2}", Score, PercentIntegrity, BudgetUsed);
                        break;
                    default:
                        result = "Unexpected HighScore game type";
                        break;
                }
                return result;
            }
        }

        #endregion // HighScoreManager

        /// <summary>
        /// {
        ///     GameType1 :
        ///     {
        ///         LevelName1 : HighScore,
        ///         LevelName2 : HighScore,
        ///     },
        ///     GameType2 :
        ///     etc.
        /// }
        /// </summary>
        private class HighScoreDict : Dictionary<eBridgeGameType, Dictionary<string, BridgeGameHighScore>> { }


        public HighScores(GameBase game)
            : base(game)
        {

        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override void Update(DualGameTime gameTime)
        {
            base.Update(gameTime);
        }

        private HighScoreDict SeparateGameTypes()
        {
            HighScoreDict dict = new HighScoreDict();

            foreach (eBridgeGameType gameType in HighScoreGameTypes)
            {
                Dictionary<string, BridgeGameHighScore> gameDict = new Dictionary<string, BridgeGameHighScore>();
                dict[gameType] = gameDict;
            }

            foreach (BridgeGameHighScore highScore in m_TopLocalScores)
            {
                dict[highScore.GameType].Add(highScore.LevelName, highScore);
            }

            return dict;
        }

        private void CombineGameTypes(HighScoreDict dict)
        {
            m_TopLocalScores = new List<BridgeGameHighScore>();

            foreach (Dictionary<string, BridgeGameHighScore> dGame in dict.Values)
            {
                foreach (BridgeGameHighScore highScore in dGame.Values)
                {
                    m_TopLocalScores.Add(highScore);
                }
            }

        }

        public override bool SaveHighScore(BridgeGameHighScore highScore, PlayerIndex playerIndex)
        {
            LoadAllHighScores(playerIndex);

            GamePlayerData playerData = Game.GetPlayerData(playerIndex);
            if (playerData != null)
            {
                highScore.GamerTag = playerData.GamerTag;
            }

            HighScoreDict dict = SeparateGameTypes();

            if (!dict.ContainsKey(highScore.GameType))
            {
                dict.Add(highScore.GameType, new Dictionary<string, BridgeGameHighScore>());
            }

            BridgeGameHighScore originalHighScore;
            Dictionary<string, BridgeGameHighScore> gameDict = dict[highScore.GameType];
            if (!gameDict.TryGetValue(highScore.LevelName, out originalHighScore))
            {
                gameDict.Add(highScore.LevelName, highScore);
            }
            else if (highScore.CompareTo(originalHighScore) > 0)
            {
                gameDict[highScore.LevelName] = highScore;
            }

            CombineGameTypes(dict);

            return SaveAllHighScores(playerIndex);
        }

            
        public bool GetHighScores(
                eBridgeGameType gameType,
                PlayerIndex playerIndex,
                out List<BridgeGameHighScore> highScores)
        {
            highScores = new List<BridgeGameHighScore>();

            bool result = LoadAllHighScores(playerIndex);

            HighScoreDict dict = SeparateGameTypes();
                        
            if (dict.ContainsKey(gameType))
            {
                highScores.InsertRange(0, dict[gameType].Values);
                return result;
            }

            return false;
        }

        protected bool SaveUnlockData(PlayerIndex playerIndex)
        {
            GamePlayerData playerData = Game.GetPlayerData(playerIndex);
            return playerData != null ?
                playerData.SavePlayerData(UnlocksFilename, m_UnlockData) :
                false;
        }

        protected bool LoadUnlockData(PlayerIndex playerIndex)
        {
            if (GameBase.IsTrialMode)
            {
                return false;
            }

            GamePlayerData playerData = Game.GetPlayerData(playerIndex);
            if (playerData != null)
            {
                List<Vector2Int> results = null;
                if (playerData.LoadPlayerData(UnlocksFilename, out results))
                {
                    m_UnlockData = results;
                    return true;
                }
            }

            m_UnlockData = new List<Vector2Int>();
            return false;
        }

        public bool SaveGameUnlocks(
                PlayerIndex playerIndex,
                List<Vector2Int> newUnlocks,
                out bool unlocksWereReallyNew)
        {
            List<Vector2Int> unlocks;
            GetGameUnlocks(playerIndex, out unlocks);

            unlocksWereReallyNew = false;
            Dictionary<int, int> dUnlocks = new Dictionary<int, int>();

            foreach (List<Vector2Int> unlockSet in new List<Vector2Int>[] { unlocks, newUnlocks })
            {
                unlocksWereReallyNew = false;
                foreach (Vector2Int unlock in unlockSet)
                {
                    int val = 0;
                    if (dUnlocks.TryGetValue(unlock.X, out val))
                    {
                        if (unlock.Y > val)
                        {
                            dUnlocks[unlock.X] = unlock.Y;
                            unlocksWereReallyNew = true;
                        }
                    }
                    else
                    {
                        dUnlocks.Add(unlock.X, unlock.Y);
                        unlocksWereReallyNew = true;
                    }
                }
            }

            m_UnlockData = new List<Vector2Int>();
            foreach (var kvp in dUnlocks)
            {
                m_UnlockData.Add(new Vector2Int(kvp.Key, kvp.Value));
            }

            bool result = SaveUnlockData(playerIndex);
            return result;
        }

        public bool GetGameUnlocks(
                PlayerIndex playerIndex,
                out List<Vector2Int> unlocks)
        {
            bool result = LoadUnlockData(playerIndex);
            unlocks = m_UnlockData;
            return result;
        }

        public bool ResetSavedUnlocks(PlayerIndex playerIndex)
        {
            m_UnlockData = new List<Vector2Int>();
            return SaveUnlockData(playerIndex);
        }
    }
}
