using System;
using System.Collections.Generic;
using System.Linq;
using RidR;

namespace RinRServer
{
    internal class Server
    {
        public const bool DebugOn = true;

        private Communication _comm;
        private Input _input;
        private Game _game;

        // Bot ports
        private readonly Dictionary<int, RobotInfo> _acceptedBots = new Dictionary<int, RobotInfo>();
        // Spectator ports
        private readonly List<int> _spectators = new List<int>();
        
        // Who is currently trying to join the game
        private readonly Dictionary<Tuple<string, TeamRole>, int> _waitingBots = new Dictionary<Tuple<string, TeamRole>, int>();
        private readonly List<Team> _teams = new List<Team>();

        // The port this server listens on
        public static int OwnPort;

        // Whether or not the start position sets have been sent to the bots
        private bool _startPositionsAnnounced;
        // All start position sets that are offered to the bots
        private readonly List<StartPositionSet> _startList = new List<StartPositionSet>();
        // Marks which start set a team has picked already (for the duration of one game)
        private readonly Dictionary<int, StartPositionSet> _teamSetRequests = new Dictionary<int, StartPositionSet>();
        // Marks the requests of all bots whose team has not received a NAK for them
        private readonly Dictionary<RobotInfo, Position> _botPositionRequests = new Dictionary<RobotInfo, Position>();
        // Marks all positions that a specific team requested, but for which it received a NAK
        private readonly List<Position> _teamPreviousRequests = new List<Position>();
        // Marks all positions that are occupied by robots during start-up
        private readonly List<Position> _takenPositions = new List<Position>();
        // Marks how many times a bot has requested a position that was deemed to be unallowed if it did not request a conforming position
        private readonly Dictionary<RobotInfo, int> _botFalses = new Dictionary<RobotInfo, int>();

        private bool _gameStarted;
        private TileType[,] _map;
        private GameInfo _info;

        /// <summary>
        /// Bots first, then spectators; as an iterator it reads the collections each time it is
        /// enumerated.
        /// </summary>
        private IEnumerable<int> Everyone
        {
            get
            {
                foreach (var p in _acceptedBots.Keys)
                    yield return p;
                foreach (var p in _spectators)
                    yield return p;
            }
        }

        /// <summary>
        /// Throws if no set has this ID, so callers must check the ID first.
        /// </summary>
        private StartPositionSet GetStartPositionSet(int positionID)
        {
            return _startList.First(set => set.PositionID == positionID);
        }

        private IEnumerable<KeyValuePair<int, RobotInfo>> GetTeam(RobotInfo botInfo)
        {
            return _acceptedBots.Where(bot => bot.Value.Team == botInfo.Team);
        }

        public void Initialize(string[] args)
        {
            // The server's port comes from args[1], so at least two arguments are required;
            // a missing or non-numeric value throws before anything else is set up.
            OwnPort = int.Parse(args[1]);
            Console.Title = "Server: " + OwnPort;
            Debug.Write("Program Started");

            CreateMap();
            CreateSettings();
            _input = new Input(this);

            // This has to be at the end: it starts receiving packets,
            // before which the creation of the map has to be done.
            _comm = new Communication(this);
        }

        private void CreateSettings()
        {
            _info = new GameInfo()
                    {
                        RoundTime = 300,
                        SightRadius = 10,
                        ChargeTime = 50,
                        ShootTime = 20,
                        StunTime = 30
                    };
        }

        private void CreateMap()
        {
            _map = new TileType[55, 40];
            _map[7, 23] = TileType.Wall;
            _map[6, 23] = TileType.Wall;
            _map[5, 23] = TileType.Wall;
            _map[36, 17] = TileType.Wall;
            _map[35, 17] = TileType.Wall;
            _map[34, 17] = TileType.Wall;

            _map[24, 31] = TileType.Wall;
            _map[24, 30] = TileType.Wall;
            _map[24, 29] = TileType.Wall;
            _map[24, 28] = TileType.Wall;

            _map[17, 8] = TileType.Wall;
            _map[17, 7] = TileType.Wall;
            _map[17, 6] = TileType.Wall;

            _map[23, 16] = TileType.Crystal;
            _map[23, 15] = TileType.Crystal;
            _map[22, 16] = TileType.Crystal;
            _map[22, 15] = TileType.Crystal;

            _map[19, 29] = TileType.Crystal;
            _map[19, 28] = TileType.Crystal;
            _map[18, 29] = TileType.Crystal;
            _map[18, 28] = TileType.Crystal;

            _map[17, 9] = TileType.Crystal;
            _map[17, 10] = TileType.Crystal;
            _map[16, 9] = TileType.Crystal;
            _map[16, 10] = TileType.Crystal;


            _map[11, 21] = TileType.Crystal;
            _map[11, 20] = TileType.Crystal;
            _map[10, 21] = TileType.Crystal;
            _map[10, 20] = TileType.Crystal;

            _map[8, 17] = TileType.Rift;
            _map[31, 29] = TileType.Rift;
            _map[31, 14] = TileType.Rift;

            _map[27, 7] = TileType.Rift;
            _map[26, 22] = TileType.Rift;
            _map[19, 16] = TileType.Rift;

            _map[12, 9] = TileType.Rift;
            _map[11, 27] = TileType.Rift;
        }

        public void StartGame()
        {
            // Reached both from the console thread and from ReceivedPlay; the flag makes repeated
            // calls return without sending anything again.
            if (GameStarted())
                return;
            _gameStarted = true;

            // Teams, then map and settings, then start sets are sent in this order so clients know
            // their team and the map before choosing a start position.
            SendTeamsToSpectators();
            SendTeamsToBots();
            SendMapToEveryone();
            SendStartPositionsToBots();
        }

        private bool GameStarted()
        {
            if (_gameStarted)
            {
                Debug.Write("Game has already started.");
                return true;
            }
            return false;
        }

        private void SendStartPositionsToBots()
        {
            // One set is built per map row, so a 40-row map gives sets 0 to 39, each putting P1,
            // P2 and P3 in columns 0, 1 and 2 of row p.
            for (var p = 0; p < _map.GetLength(1); p++)
                _startList.Add(new StartPositionSet()
                {
                    P1 = new Position(0, p),
                    P2 = new Position(1, p),
                    P3 = new Position(2, p),
                    PositionID = p
                });
             // Requests are rejected until this flag is set, so it must follow the list being
             // filled.
             _startPositionsAnnounced = true;

            foreach (var bot in _acceptedBots) 
                _comm.SendStartPositions(bot.Key, _startList);
        }

        private void SendMapToEveryone()
        {
            foreach (var p in Everyone)
            {
                _comm.SendInfo(p, _info.RoundTime, _info.SightRadius, _info.ChargeTime, _info.ShootTime, _info.StunTime);
                _comm.SendMap(p, _map);
            }
        }

        private void SendTeamsToBots()
        {
            foreach (var bot in _acceptedBots)
            {
                var p = bot.Key;
                var info = bot.Value;
                _comm.SendTeamToClient(p, _teams.Count, info.Team);
            }
        }

        private void SendTeamsToSpectators()
        {
            foreach (var p in _spectators)
            {
                foreach (var team in _teams)
                    _comm.SendTeamToSpectator(p, team.Name, team.Number);
            }
        }

        public void ReceivedStartPos(int port, int positionID, Position position, Orientation orientation)
        {
            if (StartPosNotYetAnnounced(port)
                || UnknownBot(port)
                || PositionAlreadyDenied(port, position)
                || MadeFalseRequest(port, position, positionID))
                return;

            var botInfo = _acceptedBots[port];
            var set = GetStartPositionSet(positionID);
            if (!_teamSetRequests.ContainsKey(botInfo.Team))
                _teamSetRequests.Add(botInfo.Team, set);
            _botPositionRequests.Add(botInfo, position);


            // Nothing is answered until every accepted bot of the team has sent a request; only
            // then is the whole team acknowledged or refused together.
            var requests = _botPositionRequests.Keys.Count(bot => bot.Team == botInfo.Team);
            var botsParticipating = _acceptedBots.Values.Count(bot => bot.Team == botInfo.Team);
            if (requests >= botsParticipating)
            {
                // Every position the team requested is checked against taken positions. On
                // acknowledgement every team member gets the position it requested itself, and all
                // of them the orientation of the completing request.
                if (_botPositionRequests.Any(pair => pair.Key.Team == botInfo.Team && _takenPositions.Contains(pair.Value)))
                    SendNotAcknowledgedRequest(botInfo);
                else
                    SendAcknowledgedRequest(botInfo, orientation);
            }

            // The Game is created once the count of taken positions reaches the count of accepted
            // bots; each acknowledgement adds one entry per team member, and disqualified bots no
            // longer count.
            if (_takenPositions.Count >= _acceptedBots.Count)
            {
                _game = new Game(_map, _info, _acceptedBots, _spectators);
                foreach (var bot in _acceptedBots.Keys)
                    _comm.SendStart(bot, 0);
            }

        }

        private bool StartPosNotYetAnnounced(int port)
        {
            if (!_startPositionsAnnounced)
            {
                Debug.Write("Bot at port " + port + "tried to obtain a startPosition too early.");
                return true;
            }
            return false;
        }

        private bool UnknownBot(int port)
        {
            if (!_acceptedBots.ContainsKey(port))
            {
                Debug.Write("Unknown bot at port " + port + " tried to obtain a startPosition.");
                return true;
            }
            return false;
        }

        private void SendAcknowledgedRequest(RobotInfo botInfo, Orientation orientation)
        {
            foreach (var bot in GetTeam(botInfo).ToList())
            {
                var position = _botPositionRequests[bot.Value];
                _takenPositions.Add(position);

                _comm.SendAcknowledge(bot.Key);
                var entry = bot.Value;
                entry.Position = position;
                entry.Orientation = orientation;
                _acceptedBots[bot.Key] = entry;
            }
        }

        private void SendNotAcknowledgedRequest(RobotInfo botInfo)
        {
            // Clearing the set binding and moving the team's pending positions into the denied
            // list lets the team pick again, but any denied position it retries leads to
            // disqualification.
            _teamSetRequests.Remove(botInfo.Team);
            var gotRemoved = _botPositionRequests.Where(pair => pair.Key.Team == botInfo.Team);
            foreach (var pair in gotRemoved.ToList())
            {
                _botPositionRequests.Remove(pair.Key);
                _teamPreviousRequests.Add(pair.Value);
            }

            foreach (var bot in GetTeam(botInfo))
                _comm.SendNotAcknowledged(bot.Key);
        }

        private bool MadeFalseRequest(int port, Position position, int positionID)
        {
            var botInfo = _acceptedBots[port];

            var isRealSet = _startList.Any(s => s.PositionID == positionID);
            var set = isRealSet ? GetStartPositionSet(positionID) : default(StartPositionSet);
            var isStartSet = isRealSet && (set.P1 == position || set.P2 == position || set.P3 == position);
            var alreadyReceivedPosition =
                _botPositionRequests.Where(pair => pair.Value == position)
                    .Any(pair => GetTeam(botInfo).Any(team => team.Value.Equals(pair.Key)));
            // A team is bound to the first set any of its bots requested; a later request naming a
            // different PositionID counts as false until that binding is cleared by a
            // not-acknowledged round.
            var someoneAlreadyPickedSet = _teamSetRequests.ContainsKey(botInfo.Team) 
                                            && _teamSetRequests[botInfo.Team].PositionID != positionID;
            // A bot whose request is still on record, pending or acknowledged, may not request again.
            var alreadyRequested = _botPositionRequests.ContainsKey(botInfo);
            var falseness = !isStartSet || !isRealSet || alreadyReceivedPosition || someoneAlreadyPickedSet || alreadyRequested;

            if (falseness)
            {
                if (!_botFalses.ContainsKey(botInfo))
                    _botFalses.Add(botInfo, 0);
                _botFalses[botInfo]++;

                _comm.SendFalse(port);

                // A bot is disqualified on its third false request; the counter is keyed by
                // RobotInfo and never reset during the game.
                if (_botFalses[botInfo] >= 3)
                    DisqualifyBot(port);

                return true;
            }
            return false;
        }

        /// <summary>
        /// A position that was refused to any team earlier disqualifies the requesting bot at once,
        /// with no false counter; the list is shared by all teams and never cleared.
        /// </summary>
        private bool PositionAlreadyDenied(int port, Position position)
        {
            if (_teamPreviousRequests.Contains(position))
            {
                DisqualifyBot(port);
                return true;
            }
            return false;
        }

        private void DisqualifyBot(int port)
        {
            // Spectators get BotCode parsed as an integer, so a bot whose BotCode is not numeric
            // makes this throw before the bot is removed.
            _comm.SendDisqualifiedToClient(port);
            foreach (var spect in _spectators)
            {
                _comm.SendDisqualifiedToSpectator(spect, int.Parse(_acceptedBots[port].BotCode));
            }
            _botPositionRequests.Remove(_acceptedBots[port]);
            _acceptedBots.Remove(port);
        }

        public void ReceivedMove(int port, Orientation direction, int moveCode)
        {
            if (NotInGame(port, "move"))
                return;
            _game.Move(_acceptedBots[port], direction);
            SendGameState(port, moveCode);
        }

        public void ReceivedShoot(int port, int range, int moveCode)
        {
            if (NotInGame(port, "shot"))
                return;
            _game.Shoot(_acceptedBots[port], range);
            SendGameState(port, moveCode);
        }

        private bool NotInGame(int port, string action)
        {
            if (_game == null || !_acceptedBots.ContainsKey(port))
            {
                Debug.Write("Dropped " + action + " from port " + port + ": no game with this bot is running.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// The bot sees the robots and live lasers within SightRadius of its own robot; spectators
        /// see the whole map. Both get the hits since the last game state.
        /// </summary>
        private void SendGameState(int port, int moveCode)
        {
            var own = _acceptedBots[port].Position;
            var robots = _acceptedBots.Values.ToList();
            var lasers = _game.LiveLasers();
            var hits = _game.TakeHits();
            var scores = new List<ScoreEvent>();
            _comm.SendGameState(port, moveCode, robots.Where(bot => InSight(own, bot.Position)).ToList(),
                lasers.Where(laser => InSight(own, laser.Position)).ToList(), scores, hits);
            foreach (var spect in _spectators)
                _comm.SendGameState(spect, moveCode, robots, lasers, scores, hits, true);
        }

        private bool InSight(Position own, Position other)
        {
            var dx = other.X - own.X;
            var dy = other.Y - own.Y;
            return dx * dx + dy * dy <= _info.SightRadius * _info.SightRadius;
        }

        public void ReceivedSpectate(int port)
        {
            _spectators.Add(port);
            // Spectators who join after the start get only the map, not the settings or the team
            // list.
            if (_gameStarted)
            {
                _comm.SendMap(port, _map);
            }
        }

        public void ReceivedPlay(int port, string teamName, TeamRole role)
        {
            if (GameStarted() || PlaySentTwice(port) || PlayNotAcknowledged(port, teamName, role))
                return;
            _waitingBots.Add(new Tuple<string, TeamRole>(teamName, role), port);
            PlayAcknowledged(teamName);

            // 4 teams participating
            if (_teams.Count >= 4)
                StartGame();
        }

        private void PlayAcknowledged(string teamName)
        {
            // A team becomes ready only when Leader, Soldier and Accordion have all joined under
            // the same name; its number is its order of completion, starting at 1.
            if (_waitingBots.ContainsKey(new Tuple<string, TeamRole>(teamName, TeamRole.Leader))
                && _waitingBots.ContainsKey(new Tuple<string, TeamRole>(teamName, TeamRole.Soldier))
                && _waitingBots.ContainsKey(new Tuple<string, TeamRole>(teamName, TeamRole.Accordion)))
            {
                Debug.Write("Team " + teamName + " ready!");
                _teams.Add(new Team() { Name = teamName, Number = _teams.Count + 1 });
                // Entries stay in the waiting dictionary after acceptance, so a later Play for the
                // same name and role hits the duplicate check.
                foreach (var pair in _waitingBots.Where(waitingBot => waitingBot.Key.Item1.Equals(teamName)))
                {
                    var port = pair.Value;
                    var info = new RobotInfo()
                       {
                           Team = _teams.Count,
                           TeamRole = pair.Key.Item2
                       };

                    _acceptedBots.Add(port, info);

                    _comm.SendAcknowledge(port);
                }
            }
        }

        private bool PlaySentTwice(int port)
        {
            if (_waitingBots.ContainsValue(port))
            {
                Debug.Write("Error: Added same port twice while waiting for bots to connect.");
                return true;
            }
            return false;
        }

        private bool PlayNotAcknowledged(int port, string teamName, TeamRole role)
        {
            // A duplicate name and role refuses the sender and removes every waiting entry of that
            // team, so all its members must join again.
            if (_waitingBots.ContainsKey(new Tuple<string, TeamRole>(teamName, role)))
            {
                Debug.Write("Two bots with same name/role combination.");
                _comm.SendNotAcknowledged(port);
                // Last received bot with same teamname and role is causing the conflict,
                // but sometimes this is wrong because packages get lost/arrive late.
                // For example, the first package is lost, and the second might be arriving
                // while processing the first package because of a big delay.
                // In these situations, the team will be waiting for a third member (two were pressed)
                // who will never arrive because he already arrived earlier.

                // Because this is extremely rare and anyway breaks the game if it happens,
                // It is handled in the easiest way possible: send "not acknowledged" to all;
                // to process, the method just needs to wait for the server to receive duplicates.
                var toRemove = new List<Tuple<string, TeamRole>>();
                foreach (var entry in _waitingBots.Where(waitingBot => waitingBot.Key.Item1.Equals(teamName)))
                {
                    _comm.SendNotAcknowledged(entry.Value);
                    toRemove.Add(entry.Key);
                }
                // Keys are copied to a separate list before removal because a dictionary cannot be
                // changed while being enumerated.
                foreach (var entry in toRemove)
                    _waitingBots.Remove(entry);

                return true;
            }
            return false;
        }
    }
}
