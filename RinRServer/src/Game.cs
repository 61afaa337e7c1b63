using System;
using System.Collections.Generic;
using System.Linq;
using RidR;

namespace RinRServer
{
    /// <summary>
    /// Tracks one game on a tile grid: robot positions, stun and recharge deadlines, and laser
    /// lifetimes per tile. Robots are keyed by BotId, which is team times ten plus role.
    /// </summary>
    class Game
    {
        private readonly Dictionary<Position, RobotInfo> _bots;
        private readonly Dictionary<int, DateTime> _energy;
        private readonly int _height;
        private readonly TimeSpan _laserTime;
        private readonly TimeSpan _stunTime;
        private readonly TimeSpan _rechargeTime;
        private readonly LaserData[,] _lasers;
        private readonly Dictionary<int, DateTime> _timeOut;
        /// <summary>
        /// Maps each BotId to the tile it is sent back to when it steps onto a rift.
        /// </summary>
        private readonly Dictionary<int, Position> _start;
        private readonly TileType[,] _tiles;
        private readonly int _width;
        // Hits since the last game state was sent
        private readonly List<HitEvent> _hits = new List<HitEvent>();

        /// <summary>
        /// The map is indexed [x, y]. GameInfo's times are in hundredths of a second.
        /// </summary>
        public Game(TileType[,] map, GameInfo info, Dictionary<int, RobotInfo> acceptedBots, List<int> spectators)
        {
            Debug.Write("Game started.");
            _tiles = map;
            _width = map.GetLength(0);
            _height = map.GetLength(1);
            _lasers = new LaserData[_width, _height];
            _bots = acceptedBots.Values.ToDictionary(bot => bot.Position);
            _start = acceptedBots.Values.ToDictionary(BotId, bot => bot.Position);
            _timeOut = acceptedBots.Values.ToDictionary(BotId, bot => DateTime.MinValue);
            _energy = acceptedBots.Values.ToDictionary(BotId, bot => DateTime.MinValue);
            _laserTime = TimeSpan.FromMilliseconds(10 * info.ShootTime);
            _stunTime = TimeSpan.FromMilliseconds(10 * info.StunTime);
            _rechargeTime = TimeSpan.FromMilliseconds(10 * info.ChargeTime);
        }

        /// <summary>
        /// A robot that is still stunned does not move. Pushing into an occupied tile first moves
        /// the occupant the same way, recursively, so a whole row of robots shifts or none of them
        /// does.
        /// </summary>
        public bool Move(RobotInfo bot, Orientation direction)
        {
            if (_timeOut[BotId(bot)] > DateTime.Now)
            {
                StillStunned(bot);
                return false;
            }
            Position originPos = FindBot(bot);

            // Leaving a tile that still holds a live laser stuns the robot, even though the move
            // itself still goes ahead.
            if (_lasers[originPos.X, originPos.Y].EndTime > DateTime.Now)
                Hit(bot);

            Position destPos = originPos;
            switch (direction)
            {
                case Orientation.North:
                    destPos.Y--;
                    break;
                case Orientation.East:
                    destPos.X++;
                    break;
                case Orientation.South:
                    destPos.Y++;
                    break;
                case Orientation.West:
                    destPos.X--;
                    break;
            }

            // Off-map tiles read as Wall, so the edge of the map stops movement the same way a
            // wall does.
            if (TileAt(destPos) == TileType.Wall)
                return false;
            // A rift does not end the move. It sends the robot back to its start tile through Rift.
            if (TileAt(destPos) == TileType.Rift)
                return Rift(bot);

            if (_bots.ContainsKey(destPos))
                if (Move(_bots[destPos], direction))
                    Place(bot, destPos);
                else return false;
            else
                Place(bot, destPos);
            // Arriving on a lit tile stuns the robot too. A robot on a beam tile can therefore be
            // hit twice in one move.
            if (_lasers[destPos.X, destPos.Y].EndTime > DateTime.Now)
                Hit(bot);
            return true;
        }

        void StillStunned(RobotInfo bot)
        {
        }

        /// <summary>
        /// Resets the stun deadline to now plus the stun time. Calling it again extends the stun
        /// rather than stacking it.
        /// </summary>
        private void Hit(RobotInfo bot)
        {
            _timeOut[BotId(bot)] = DateTime.Now + _stunTime;
            _hits.Add(new HitEvent { RobotCode = BotId(bot) });
        }


        /// <summary>
        /// A shot fails if the bot is stunned, still recharging, or asks for a range below 0 or
        /// above 10.
        /// </summary>
        public bool Shoot(RobotInfo bot, int range)
        {
            if (_timeOut[BotId(bot)] > DateTime.Now)
            {
                StillStunned(bot);
                return false;
            }
            else if (_energy[BotId(bot)] > DateTime.Now || range < 0 || range > 10)
            {
                Debug.Write("Not enough energy for shot. (Bot " + BotId(bot) + ")");
                return false;
            }

            Position originPos = FindBot(bot);
            // The recharge deadline is now plus range times the recharge time. For example, a
            // range of 4 with a 500 ms recharge puts the next shot 2 s away.
            _energy[BotId(bot)] = DateTime.Now;
            for (int i = 0; i < range; i++)
            {
                _energy[BotId(bot)] += _rechargeTime;
            }
            Laser(originPos, range, bot.Orientation);
            return true;
        }

        /// <summary>
        /// Lights up to range tiles in a line, starting at the tile next to origin. The beam stops
        /// at the first Wall tile or the map edge. A range of 0 lights nothing.
        /// </summary>
        public void Laser(Position origin, int range, Orientation orientation)
        {
            if (range == 0)
                return;
            Position location = origin;
            switch (orientation)
            {
                case Orientation.North:
                    location.Y--;
                    break;
                case Orientation.East:
                    location.X++;
                    break;
                case Orientation.South:
                    location.Y++;
                    break;
                case Orientation.West:
                    location.X--;
                    break;
            }

            if (TileAt(location) == TileType.Wall)
                return;

            // A tile's end time is only ever pushed later, so a newer beam never shortens one that
            // is already on it.
            if (_lasers[location.X, location.Y].EndTime < DateTime.Now + _laserTime)
                _lasers[location.X, location.Y].EndTime = DateTime.Now + _laserTime;
            _lasers[location.X, location.Y].Range = new LaserRange { Position = location, Orientation = orientation };

            Laser(location, range - 1, orientation);
        }

        /// <summary>
        /// Sends the bot to its start tile. If another robot stands there, that robot is rifted
        /// first, following the same all-or-nothing chain as pushing in Move.
        /// </summary>
        private bool Rift(RobotInfo bot)
        {
            Position location = _start[BotId(bot)];
            if (TileAt(location) == TileType.Wall)
                return false;

            if (_bots.ContainsKey(location) && !_bots[location].Equals(bot))
                if (Rift(_bots[location]))
                    Place(bot, location);
                else
                    return false;
            else
                Place(bot, location);

            return true;
        }

        /// <summary>
        /// Moves the robot and its key in _bots to the new tile together.
        /// </summary>
        private void Place(RobotInfo bot, Position location)
        {
            _bots.Remove(bot.Position);
            bot.Position = location;
            _bots[location] = bot;
        }

        /// <summary>
        /// Every tile whose laser is still live.
        /// </summary>
        public List<LaserRange> LiveLasers()
        {
            return _lasers.Cast<LaserData>().Where(laser => laser.EndTime > DateTime.Now).Select(laser => laser.Range).ToList();
        }

        /// <summary>
        /// Returns the hits since the last call and forgets them.
        /// </summary>
        public List<HitEvent> TakeHits()
        {
            var hits = new List<HitEvent>(_hits);
            _hits.Clear();
            return hits;
        }

        TileType TileAt(Position location)
        {
            // Any coordinate outside the width by height bounds counts as Wall, so callers never
            // index the tile array out of range.
            if (location.X < 0 || location.X >= _width || location.Y < 0 || location.Y >= _height)
                return TileType.Wall;
            return _tiles[location.X, location.Y];
        }

        /// <summary>
        /// Searches by value across the _bots keys. When the bot is absent, it logs this and
        /// returns a default Position.
        /// </summary>
        private Position FindBot(RobotInfo bot)
        {
            foreach (var pair in _bots.Where(pair => pair.Value.Equals(bot)))
                return pair.Key;

            Debug.Write("Bot " + BotId(bot) + " not found on map.");
            return new Position();
        }

        /// <summary>
        /// For example, team 2 with role value 3 gives id 23. Ids stay unique only while role
        /// values are below 10.
        /// </summary>
        private static int BotId(RobotInfo bot)
        {
            return (int) bot.TeamRole + 10*bot.Team;
        }
    }
}
