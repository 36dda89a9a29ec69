/*
 * Holds the fixed table of levels and answers lookups on it: by filename, by world and level
 * number, and which level comes next. It also tracks which levels are unlocked for one player, and
 * keeps low-resolution preview images of each level. Initialize must run before any other member,
 * because every dictionary here is created there. PreloadLevels fills the preview colour data
 * once. GetPreviewTexture turns that data into textures lazily, and InvalidatePreviewTextures
 * drops them so they are rebuilt after a device reset. CompleteLevel saves unlocks through
 * HighScores, and RefreshUnlocks reads them back into the unlocked set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using BulletEngine;

namespace Bridge
{
internal static class LevelManager
{
    public const int PreviewWidth  = 96;
    public const int PreviewHeight = 32;

    /// <summary>
    /// Keeps the CPU-side ColorData for the whole run, so that a lost Texture can be rebuilt from
    /// it without reloading the level.
    /// </summary>
    class PreviewEntry
    {
        public Color[]      ColorData;
        public Texture2D    Texture;
    }
    /// <summary>
    /// Used as a set: every value stored is true, and only key presence is checked. Its contents
    /// reflect the last RefreshUnlocks call.
    /// </summary>
    private static Dictionary<string,bool>                                  m_UnlockedLevels;       // hashset of world_level
    private static Dictionary<string,MapEntry>                              m_AllLevelsByName;      // (queryable)
    private static Dictionary<string,PreviewEntry>                          m_LevelPreviews;        // world_level to color map
    /// <summary>
    /// Two-level index, world id then level id. Level ids within a world need not be contiguous;
    /// world 3 has 1 to 5 and 10.
    /// </summary>
    private static Dictionary<int,Dictionary<int,MapEntry>>                 m_AllLevelsById;        // mapping from worldId to levelId to filename

    public struct MapEntry
    {
        public int      WorldId;
        public int      LevelId;
        public string   Filename;
    }
    public static MapEntry[] AllLevels { get; private set; }

    // NOTE: will initialize m_AllLevels
    //
    public static void Initialize()
    {
        // Makes repeated calls harmless; without it, the Add calls below would throw on duplicate
        // keys.
        if (AllLevels != null)
            return;

        List<MapEntry>  localLevels = new List<MapEntry>( 30 );
        localLevels.Add( new MapEntry() { Filename="World01_Level01", WorldId=1, LevelId=1 } );
        localLevels.Add( new MapEntry() { Filename="World01_Level02", WorldId=1, LevelId=2 } );
        localLevels.Add( new MapEntry() { Filename="World01_Level03", WorldId=1, LevelId=3 } );
        localLevels.Add( new MapEntry() { Filename="World01_Level04", WorldId=1, LevelId=4 } );
        localLevels.Add( new MapEntry() { Filename="World01_Level05", WorldId=1, LevelId=5 } );
        localLevels.Add( new MapEntry() { Filename="World01_Level06", WorldId=1, LevelId=6 } );
        localLevels.Add( new MapEntry() { Filename="World01_Level07", WorldId=1, LevelId=7 } );
        localLevels.Add( new MapEntry() { Filename="World01_Level08", WorldId=1, LevelId=8 } );
        localLevels.Add( new MapEntry() { Filename="World01_Level09", WorldId=1, LevelId=9 } );
        localLevels.Add( new MapEntry() { Filename="World01_Level10", WorldId=1, LevelId=10 } );
        localLevels.Add( new MapEntry() { Filename="World02_Level01", WorldId=2, LevelId=1 } );
        localLevels.Add( new MapEntry() { Filename="World02_Level02", WorldId=2, LevelId=2 } );
        localLevels.Add( new MapEntry() { Filename="World02_Level03", WorldId=2, LevelId=3 } );
        localLevels.Add( new MapEntry() { Filename="World02_Level04", WorldId=2, LevelId=4 } );
        localLevels.Add( new MapEntry() { Filename="World02_Level05", WorldId=2, LevelId=5 } );
        localLevels.Add( new MapEntry() { Filename="World02_Level06", WorldId=2, LevelId=6 } );
        localLevels.Add( new MapEntry() { Filename="World02_Level07", WorldId=2, LevelId=7 } );
        localLevels.Add( new MapEntry() { Filename="World02_Level08", WorldId=2, LevelId=8 } );
        localLevels.Add( new MapEntry() { Filename="World02_Level09", WorldId=2, LevelId=9 } );
        localLevels.Add( new MapEntry() { Filename="World02_Level10", WorldId=2, LevelId=10 } );
        localLevels.Add( new MapEntry() { Filename="World03_Level01", WorldId=3, LevelId=1 } );
        localLevels.Add( new MapEntry() { Filename="World03_Level02", WorldId=3, LevelId=2 } );
        localLevels.Add( new MapEntry() { Filename="World03_Level03", WorldId=3, LevelId=3 } );
        localLevels.Add( new MapEntry() { Filename="World03_Level04", WorldId=3, LevelId=4 } );
        localLevels.Add( new MapEntry() { Filename="World03_Level05", WorldId=3, LevelId=5 } );
        // The only entry with an empty Filename. PreloadLevels skips it, and FriendlyMapName gives
        // it its own label. It is the last element, which RefreshUnlocks depends on.
        localLevels.Add( new MapEntry() { Filename="", WorldId=3, LevelId=10  } );     // random challenge level
        AllLevels = localLevels.ToArray();

        m_UnlockedLevels    = new Dictionary<string,bool>( AllLevels.Length );
        m_LevelPreviews     = new Dictionary<string,PreviewEntry>( AllLevels.Length );
        m_AllLevelsByName   = new Dictionary<string, MapEntry>( AllLevels.Length );
        m_AllLevelsById     = new Dictionary<int,Dictionary<int, MapEntry>>();
        // A duplicate Filename, or a duplicate world and level pair, in the table above would make
        // Add throw here.
        foreach (MapEntry entry in AllLevels) {
            m_AllLevelsByName.Add( entry.Filename, entry );
            if (!m_AllLevelsById.ContainsKey( entry.WorldId ))
                m_AllLevelsById.Add( entry.WorldId, new Dictionary<int, MapEntry>() );
            m_AllLevelsById[entry.WorldId].Add( entry.LevelId, entry );
        }
    }


    public static string FriendlyMapName( MapEntry listValue )
    {
        // Example: WorldId 2, LevelId 7 gives "2-7".
        return (listValue.Filename == "") ? "Random Challenge" : 
                                            String.Format( "{0}-{1}", listValue.WorldId, listValue.LevelId );
    }

    /// <summary>
    /// Stores only colour arrays, because textures are created on first use in GetPreviewTexture.
    /// Levels for which LoadLevelFile returns null get no entry, so their preview lookup yields
    /// null. Calling this twice would throw on the duplicate keys.
    /// </summary>
    public static void PreloadLevels( ContentManager contentMgr )
    {
        foreach (MapEntry entry in AllLevels) {
            if (entry.Filename == "")       // random level
                continue;

            GameLevel level = GameLevel.LoadLevelFile( entry.Filename, contentMgr );
            if (level != null) {
                Color[]     originalValues  = level.CreatePreviewTexture( new Vector2Int( PreviewWidth, PreviewHeight ) );
                m_LevelPreviews.Add( entry.Filename, new PreviewEntry() { ColorData = originalValues } );
            }
        }
    }

	/// <summary>
	/// Always saves the score. It unlocks only when Score is positive and GetNextLevel finds a
	/// following level in the same world. Example: finishing World01_Level05 unlocks (1,6), and
	/// because 6 is above 5 it also unlocks (2,1). Finishing World01_Level10 has no next level, so
	/// nothing is unlocked and wasNewUnlock stays false.
	/// </summary>
	public static void CompleteLevel( string levelName, HighScores.BridgeGameHighScore highScore, PlayerIndex activePlayerIndex, out bool wasNewUnlock )
	{
        HighScores  highScores = BridgeGame.GetTheGame().HighScores;
		highScores.SaveHighScore( highScore, activePlayerIndex );

		// How did we do
		wasNewUnlock = false;
        if (highScore.Score > 0) {
            // Unlock the level
            MapEntry? nextLevelOpt = GetNextLevel( levelName );
		    if (nextLevelOpt.HasValue) {
                MapEntry    nextLevel = nextLevelOpt.Value;
                List<Vector2Int>    unlocks = new List<Vector2Int>();
                unlocks.Add( new Vector2Int( nextLevel.WorldId, nextLevel.LevelId ) );
                // If we're roving past level 5, then the extra challenge unlocks
                if (nextLevel.LevelId > 5)
                    unlocks.Add( new Vector2Int( 1+nextLevel.WorldId, 1 ) );
			    highScores.SaveGameUnlocks( activePlayerIndex, unlocks, out wasNewUnlock );
            }
        }
	}


	// NOTE: must set unlocks first
    //
    public static void RefreshUnlocks( PlayerIndex playerIndex )
    {
        // Rebuilds the set from scratch, so stale unlocks from another player do not carry over.
        m_UnlockedLevels.Clear();
        m_UnlockedLevels.Add( AllLevels[0].Filename, true );       // first level is always unlocked
        List<Vector2Int>    unlocks;
		HighScores  highScores = BridgeGame.GetTheGame().HighScores;
        highScores.GetGameUnlocks( playerIndex, out unlocks );
        if (unlocks != null) {
            foreach (Vector2Int unlock in unlocks) {
                if (!m_AllLevelsById.ContainsKey(unlock.X))      // Note: shouldn't have happened.
                    continue;
                Dictionary<int,MapEntry>    allLevelsInWorld = m_AllLevelsById[unlock.X];
                // Each saved unlock means every level from that number down to 1 in its world.
                // Example: (2,3) unlocks World02_Level03, 02 and 01. An unlock of (3,10) also
                // unlocks the random level and World03 levels 5 to 1, skipping the absent 6 to 9.
                for (int i = unlock.Y; i >= 1; i--) {
                    if (!allLevelsInWorld.ContainsKey(i))       // Note: shouldn't have happened.
                        continue;
                    MapEntry    mapEntry    = allLevelsInWorld[i];
                    string      levelName   = mapEntry.Filename;
                    if (!m_UnlockedLevels.ContainsKey(levelName))
                        m_UnlockedLevels.Add(levelName, true);
                }    
            }
        }

        // If the last one or less is missing, add it in
        if (m_UnlockedLevels.Count + 1 >= AllLevels.Length) {
            // Reached when at most one level is still locked. With 26 levels, that means 25 or
            // more are unlocked. The last table entry is then unlocked too.
            string  levelName   = AllLevels[AllLevels.Length-1].Filename;
            if (!m_UnlockedLevels.ContainsKey(levelName))
                m_UnlockedLevels.Add( levelName, true );
        }
    }

    /// <summary>
    /// Returns null for an unknown name rather than throwing, which lets GetNextLevel chain its
    /// lookups.
    /// </summary>
    public static MapEntry? GetMapEntry( string levelName )
    {
        MapEntry    result;
        if (m_AllLevelsByName.TryGetValue( levelName, out result ))
            return result;
        return null;
    }

	/// <summary>
	/// Answers from the set built by the last RefreshUnlocks; saved unlocks made since then are not
	/// seen.
	/// </summary>
	public static bool IsLevelUnlocked( ref MapEntry mapEntry )
	{
		return m_UnlockedLevels.ContainsKey( mapEntry.Filename );
	}

    /// <summary>
    /// Looks only inside the same world at LevelId + 1. Example: "World01_Level10" yields null,
    /// since no world 1 level 11 exists; moving to another world happens only through
    /// CompleteLevel's extra unlock.
    /// </summary>
    public static MapEntry? GetNextLevel( string levelName )
    {
        MapEntry?               mapEntryOpt;   
        Dictionary<int,MapEntry>    levelsInWorld;
        MapEntry                nextLevel;
        if ((mapEntryOpt = GetMapEntry( levelName )).HasValue)
            if (m_AllLevelsById.TryGetValue( mapEntryOpt.Value.WorldId, out levelsInWorld )) 
                if (levelsInWorld.TryGetValue( mapEntryOpt.Value.LevelId+1, out nextLevel ))
                    return nextLevel;
        return null;
    }

    /// <summary>
    /// Creates the 96x32 texture on first request and caches it in the entry. A null return means
    /// the level had no preview data.
    /// </summary>
    public static Texture2D GetPreviewTexture( string levelName, GraphicsDevice device )
    {
        PreviewEntry    previewEntry;
        if (m_LevelPreviews.TryGetValue( levelName, out previewEntry )) {
            if (previewEntry.Texture == null) {
                Texture2D   texture = new Texture2D( device, PreviewWidth, PreviewHeight );
                texture.SetData( previewEntry.ColorData );
                previewEntry.Texture    = texture;
            }
            return previewEntry.Texture;
        }
        return null;
    }

    /// <summary>
    /// Called on device reset. Only the texture reference is cleared; ColorData stays, so the next
    /// GetPreviewTexture call rebuilds the texture.
    /// </summary>
    public static void InvalidatePreviewTextures()
    {
        foreach (KeyValuePair<string,PreviewEntry> kvPair in m_LevelPreviews) {
            kvPair.Value.Texture    = null;     // abandon the current texture, it won't be disposed but that's ok
        }
    }
}
}
