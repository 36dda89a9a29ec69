using System;

namespace BulletEngine.Net
{
    public class NetTeamManager
    {
        /// <summary>
        /// Team id 255 marks spectators and is kept out of the Teams array range.
        /// </summary>
        public const byte SpectatorTeam = 255;

        public TeamSettings Settings = new TeamSettings()
        {
            AutoBalanceEnabled = true,
            MaxTeamSizeSpread = 1,
            TimeBeforeAutoBalance = 10.0f,
        };

        public struct TeamSettings
        {
            public bool AutoBalanceEnabled;
            public int MaxTeamSizeSpread;
            public float TimeBeforeAutoBalance;
        }

        private PartialArrayList<NetPlayer> Spectators;
        private readonly PartialArrayList<NetPlayer>[] Teams;
        private readonly NetworkHost m_Host;
        private readonly int MAX_TEAMS = 2; // max teams

        public NetTeamManager(NetworkHost host)
        {
            m_Host = host;
            Spectators = new PartialArrayList<NetPlayer>(16);
            Teams = new PartialArrayList<NetPlayer>[MAX_TEAMS];
            for (int i = 0; i < Teams.Length; i++)
            {
                Teams[i] = new PartialArrayList<NetPlayer>(16);
            }
        }

        /// <summary>
        /// Picks the lowest-numbered team holding the fewest players; it only sets the team id, and
        /// AddPlayer must be called afterwards to place the player in a list.
        /// </summary>
        public bool TryJoinAnyTeam(NetPlayer player, out string denyReason)
        {
            // update player roster first
            UpdatePlayerRoster();

            bool success = false;

            int maxPlayers, minPlayers;
            AnalyzeTeamBalance(out maxPlayers, out minPlayers);
            // try to join a team with min players
            byte joinedTeamId = 0xff;
            for (int i = 0; i < Teams.Length; i++)
            { 
                // With at least one team, some team always matches the minimum, so this only fails
                // when there are no teams.
                if(Teams[i].Length == minPlayers)
                {
                    joinedTeamId = (byte) i;
                    success = true;
                    break;
                }
            }

            if(success)
            {
                // join the team
                player.SetTeamId(joinedTeamId);
                denyReason = null;
            }
            else
            {
                // could not join any team for whatever reason
                denyReason = "no team to join";
            }

            return success;
        }

        public bool TryJoinTeam(NetPlayer player, byte teamId, out string denyReason)
        {
            // update player roster first
            UpdatePlayerRoster();

            denyReason = null;

            bool success = false;

            if (teamId == SpectatorTeam)
            {
                // always allow joining spectators
                success = true;
            }
            else if(teamId < MAX_TEAMS)
            {
                PartialArrayList<NetPlayer> team = Teams[teamId];
                
                if(Settings.AutoBalanceEnabled)
                {
                    int maxPlayers, minPlayers;
                    AnalyzeTeamBalance(out maxPlayers, out minPlayers);

                    // The +1 below accounts for the joining player.
                    int teamSize = team.Length;
                    if(teamSize < maxPlayers)
                    {
                        success = true; // join team with too few players
                    }
                    else if(teamSize + 1 - minPlayers <= Settings.MaxTeamSizeSpread)
                    {
                        success = true; // join team specified is == maxPlayers or teamsize is within spread limit
                    }
                    else
                    {
                        denyReason = "team balance";
                    }

                }
                else
                {
                    // auto-balance disabled = always allow
                    success = true;
                }
            }
            else
            {
                denyReason = "invalid team id";
            }

            if(success)
            {
                player.SetTeamId(teamId);
            }

            return success;
        }

        public void AnalyzeTeamBalance(out int maxPlayers, out int minPlayers)
        {
            // minPlayers starts at int.MaxValue so the first team always lowers it.
            maxPlayers = 0; minPlayers = int.MaxValue;
            for (int i = 0; i < Teams.Length; i++)
            {
                maxPlayers = Math.Max(maxPlayers, Teams[i].Length);
                minPlayers = Math.Min(minPlayers, Teams[i].Length);
            }
        }

        /// <summary>
        /// Adds a player to their desired team, if room.
        /// if team is already full, the player should be sent back.
        /// 
        /// PREREQ: player must already be added by TryJoinAnyTeam
        /// </summary>
        public bool AddPlayer(NetPlayer player)
        {
            PartialArrayList<NetPlayer> teamList = null;
            // An id that is neither 255 nor below MAX_TEAMS leaves teamList null, and the add then
            // returns false.
            if(player.TeamId == SpectatorTeam)
            {
                teamList = Spectators;
            }
            else if(player.TeamId < MAX_TEAMS)
            {
                teamList = Teams[player.TeamId];
            }

            return AddPlayerToTeam(player, teamList);
        }

        /// <summary>
        /// Removes an active player
        /// 
        /// PREREQ: player must already be added by TryJoinAnyTeam
        /// </summary>
        public void RemovePlayer(NetPlayer player)
        {
            // always update first
            UpdatePlayerRoster();

            PartialArrayList<NetPlayer> teamList = null;
            if (player.TeamId == SpectatorTeam)
            {
                teamList = Spectators;
            }
            else if (player.TeamId < MAX_TEAMS)
            {
                teamList = Teams[player.TeamId];
            }

            RemovePlayerFromTeam(player, teamList);
        }

        /// <summary>
        /// Moves players whose TeamId no longer matches the list holding them into the list for
        /// their new id.
        /// </summary>
        private void UpdatePlayerRoster()
        {
            // update spectators list
            UpdateTeamRoster(Spectators, SpectatorTeam);

            // update all teams lists
            for (int i = 0; i < Teams.Length; i++)
            {
                UpdateTeamRoster(Teams[i], (byte)i);
            }
        }

        private void UpdateTeamRoster(PartialArrayList<NetPlayer> teamList, byte teamId)
        {
            for(int i = 0; i < teamList.Length; i++)
            {
                var player = teamList[i];
                if(player.TeamId != teamId)
                {
                    // player missing from this roster!
                    teamList.RemoveAt(i, bSwapLast: true); // remove from this team
                    i--; // keep index the same (repeat)

                    // If the target list is full or the id is invalid, AddPlayer returns false and
                    // the player ends up in no list.
                    AddPlayer(player); // add player to different team
                }
            }
        }

        private bool AddPlayerToTeam(NetPlayer player, PartialArrayList<NetPlayer> teamList)
        {
            if(teamList != null)
            {
                // Lists never grow here, so each team and the spectator list are capped at the
                // capacity of 16 set in the constructor.
                if(teamList.Length < teamList.Capacity)
                {
                    teamList.Append(player);
                    return true;
                }
            }
            return false;
        }

        private void RemovePlayerFromTeam(NetPlayer player, PartialArrayList<NetPlayer> teamList)
        {
            if (teamList != null)
            {
                for (int i = 0; i < teamList.Length; i++)
                {
                    if (teamList[i] == player)
                    {
                        teamList.RemoveAt(i, bSwapLast: true);
                        break;
                    }
                }
            }
        }
    }
}
