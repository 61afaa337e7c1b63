/*
 * Exercises the game rules in two ways: through a live server, where a Match places team red on
 * set 5 and the tests read GAMESTATE lines, and directly on a Game built from a small map and
 * hand-placed robots. The server tests count every expected coordinate from Place's layout: Leader
 * (0, 5), Soldier (1, 5) and Accordion (2, 5), all facing East. The direct tests call Move and
 * Shoot and check the returned flag and the robot's Position, so only the stun check depends on
 * the clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RidR;
using RidR.Protocol;
using Xunit;

namespace RinRServer.Tests
{
    public class GameTests
    {
        /// <summary>
        /// Runs the lobby steps in the order the server needs them: the team joins and is
        /// acknowledged, console INPUT sends the start sets, then each bot claims its tile of set 5
        /// and waits for its second ACK.
        /// </summary>
        private static Match PlacedMatch()
        {
            var match = new Match();
            match.Join();
            match.Start();
            match.Place();
            return match;
        }

        [Fact]
        public void EveryBotGetsStartOnceAllStartTilesAreAcknowledged()
        {
            var match = PlacedMatch();
            foreach (var bot in match.Bots)
                bot.WaitFor("START 0");
        }

        [Fact]
        public void MoveTakesTheRobotOneTileAndTheNextMoveGoesOnFromThere()
        {
            var match = PlacedMatch();
            var bot = match.Accordion;
            bot.Send("MOVE East 7");
            // The GAMESTATE line echoes move code 7 and counts 3 robots, 0 lasers, 0 scores and 0
            // hits; Accordion went from (2, 5) to (3, 5), and the others stay where Place put
            // them.
            bot.WaitFor("GAMESTATE 7 3 0 0 0", "ROBOT 1 Accordion 3 5 East", "ROBOT 1 Leader 0 5 East", "ROBOT 1 Soldier 1 5 East");
            bot.Send("MOVE East 8");
            // The second move starts from (3, 5), so the robot lands on (4, 5).
            bot.WaitFor("GAMESTATE 8 3 0 0 0", "ROBOT 1 Accordion 4 5 East");
            // The spectator names the robot by code 13, which is team 1 times ten plus Accordion's
            // 3, instead of by team and role.
            match.Spectator.WaitFor("GAMESTATE 8 3 0 0 0", "ROBOT 13 4 5 East");
        }

        [Fact]
        public void ShootLightsTheTilesInFrontOfTheRobot()
        {
            var match = PlacedMatch();
            var bot = match.Accordion;
            bot.Send("SHOOT 3 9");
            // Range 3 from (2, 5) facing East lights x = 3, 4 and 5 on row 5, without the robot's
            // own tile, and the GAMESTATE line counts 3 lasers.
            bot.WaitFor("GAMESTATE 9 3 3 0 0", "LASER 3 5 East", "LASER 4 5 East", "LASER 5 5 East");
        }

        [Fact]
        public void MoveBeforeTheGameOrFromASpectatorIsDropped()
        {
            var match = new Match();
            match.Join();
            match.Leader.Send("MOVE East 1");
            match.Start();
            match.Place();
            match.Spectator.Send("MOVE East 2");
            match.Leader.Send("MOVE South 3");
            match.Leader.WaitFor("GAMESTATE 3 3 0 0 0", "ROBOT 1 Leader 0 6 East");
            // Three moves are dropped: the spectator's MOVE North 0 that Join sends through
            // WaitUntilHandled, the Leader's MOVE East 1 before the game, and the spectator's MOVE
            // East 2. MOVE South 3 is the one move applied.
            match.Console.Output.WaitUntil(lines => lines.Count(line => line.StartsWith("Debug: Dropped move from port ")) == 3);
        }

        /// <summary>
        /// Settings handed to every Game that GameWith builds; they are the same values as the INFO
        /// line the lobby test expects from the server.
        /// </summary>
        private static readonly GameInfo Info = new GameInfo
        {
            RoundTime = 300, SightRadius = 10, ChargeTime = 50, ShootTime = 20, StunTime = 30
        };

        /// <summary>
        /// A 5 by 4 floor with the given robots of team 1; each one starts where it stands.
        /// </summary>
        private static Game GameWith(TileType[,] map, params RobotInfo[] robots)
        {
            var bots = new Dictionary<int, RobotInfo>();
            for (var i = 0; i < robots.Length; i++)
                bots.Add(i, robots[i]);
            // A null map gives an all-default 5 by 4 array.
            return new Game(map ?? new TileType[5, 4], Info, bots, new List<int>());
        }

        private static RobotInfo Robot(TeamRole role, int x, int y)
        {
            return new RobotInfo { Team = 1, TeamRole = role, Position = new Position(x, y), Orientation = Orientation.East };
        }

        [Fact]
        public void WallsAndTheMapsEdgeStopAMoveAndARiftSendsTheRobotBack()
        {
            // The map is indexed [x, y]: a wall stands at (2, 0), just east of the robot's start
            // (1, 0), and a rift at (3, 1).
            var map = new TileType[5, 4];
            map[2, 0] = TileType.Wall;
            map[3, 1] = TileType.Rift;
            var robot = Robot(TeamRole.Leader, 1, 0);
            var game = GameWith(map, robot);

            Assert.False(game.Move(robot, Orientation.East));
            Assert.False(game.Move(robot, Orientation.North));
            // Both blocked moves return false and leave the robot on its tile.
            Assert.Equal(new Position(1, 0), robot.Position);

            Assert.True(game.Move(robot, Orientation.South));
            Assert.True(game.Move(robot, Orientation.East));
            Assert.Equal(new Position(2, 1), robot.Position);
            // Stepping from (2, 1) onto the rift at (3, 1) still returns true, but the robot ends
            // up on its start tile (1, 0).
            Assert.True(game.Move(robot, Orientation.East));
            Assert.Equal(new Position(1, 0), robot.Position);

            // From its own start tile a rift leaves the robot where it is.
            map[0, 0] = TileType.Rift;
            Assert.True(game.Move(robot, Orientation.West));
            Assert.Equal(new Position(1, 0), robot.Position);
        }

        [Fact]
        public void APushMovesTheWholeRowOrNoneOfIt()
        {
            var robots = new[] { Robot(TeamRole.Leader, 0, 1), Robot(TeamRole.Soldier, 1, 1), Robot(TeamRole.Accordion, 2, 1) };
            var game = GameWith(null, robots);

            // The Leader at x = 0 pushes Soldier and Accordion ahead of it, so two moves take the
            // row from 0, 1, 2 to 2, 3, 4.
            Assert.True(game.Move(robots[0], Orientation.East));
            Assert.True(game.Move(robots[0], Orientation.East));
            Assert.Equal(new[] { 2, 3, 4 }, robots.Select(robot => robot.Position.X));
            // A third push would put Accordion at x = 5, off the 5-wide map, so the move fails and
            // no robot in the row moves.
            Assert.False(game.Move(robots[0], Orientation.East));
            Assert.Equal(new[] { 2, 3, 4 }, robots.Select(robot => robot.Position.X));
        }

        [Fact]
        public void AShotWaitsForTheRechargeAndReachesTenTilesAtMost()
        {
            var robot = Robot(TeamRole.Leader, 0, 0);
            // A 20 by 1 map leaves room past ten tiles, so range 11 can fail only on the range
            // limit, not on the map's edge.
            var game = GameWith(new TileType[20, 1], robot);

            Assert.False(game.Shoot(robot, 11));
            Assert.True(game.Shoot(robot, 10));
            Assert.Equal(10, game.LiveLasers().Count);
            // A shot right after the last one fails even at range 1, because the recharge has not
            // passed.
            Assert.False(game.Shoot(robot, 1));
        }

        [Fact]
        public void LeavingOrEnteringALitTileStunsUntilTheStunTimeHasPassed()
        {
            var shooter = Robot(TeamRole.Leader, 0, 0);
            var leaving = Robot(TeamRole.Soldier, 1, 0);
            var entering = Robot(TeamRole.Accordion, 2, 1);
            var game = GameWith(null, shooter, leaving, entering);

            // Range 3 lights (1, 0), (2, 0) and (3, 0): the Soldier stands on a lit tile and the
            // Accordion steps onto one.
            Assert.True(game.Shoot(shooter, 3));
            var hitAt = DateTime.Now;
            Assert.True(game.Move(leaving, Orientation.South));
            Assert.True(game.Move(entering, Orientation.North));
            // The formatted list checks the hit count and the codes in one go: 12 for the Soldier,
            // then 13 for the Accordion.
            var lines = ServerProtocolHelper.FormatGameStateCommandList(0, new List<RobotInfo>(), new List<LaserRange>(),
                new List<ScoreEvent>(), game.TakeHits(), false);
            Assert.Equal(new[] { "GAMESTATE 0 0 0 0 2", "HIT 12", "HIT 13" }, lines);

            // The stunned Soldier's next move fails; the loop retries until a move succeeds and
            // fails the test if that takes 5 s or more.
            Assert.False(game.Move(leaving, Orientation.South));
            while (!game.Move(leaving, Orientation.South))
                Assert.True(DateTime.Now < hitAt + TimeSpan.FromSeconds(5));
            Assert.True(DateTime.Now >= hitAt + TimeSpan.FromMilliseconds(300));
            // The one successful move takes the Soldier from (1, 1) to (1, 2).
            Assert.Equal(new Position(1, 2), leaving.Position);
        }
    }
}
