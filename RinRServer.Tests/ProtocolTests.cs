/*
 * Checks ServerProtocolHelper in one test by calling its static helpers directly, with no server
 * or connection. For each well-formed line, GetMessageType must return the message type and set
 * valid, and the matching Read…Command must give back the fields. Every line in a list of
 * malformed ones must come out invalid, and each Format method must produce its exact line.
 */
using System.Collections.Generic;
using RidR;
using RidR.Protocol;
using Xunit;

namespace RinRServer.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void ReadsValidLinesRejectsAllOtherFormsAndWritesEveryServerLine()
        {
            string[] parameters;
            bool valid;
            // Role names are matched with case ignored, so soldier reads as TeamRole.Soldier.
            Assert.Equal(ClientMessageType.Play, ServerProtocolHelper.GetMessageType("PLAY red soldier", out parameters, out valid));
            Assert.True(valid);
            string name;
            TeamRole role;
            ServerProtocolHelper.ReadPlayCommand(parameters, out name, out role);
            Assert.Equal(("red", TeamRole.Soldier), (name, role));

            // WEST in capitals still reads, and y = -2 passes because numbers may carry a leading
            // sign and no range is checked.
            ServerProtocolHelper.GetMessageType("STARTPOS 7 1 -2 WEST", out parameters, out valid);
            int id, code;
            Position position;
            Orientation orientation;
            // valid comes from GetMessageType and the returned bool from ReadStartPosCommand, and
            // both must hold.
            Assert.True(ServerProtocolHelper.ReadStartPosCommand(parameters, out id, out position, out orientation) && valid);
            Assert.Equal((7, new Position(1, -2), Orientation.West), (id, position, orientation));

            ServerProtocolHelper.GetMessageType("MOVE north 4", out parameters, out valid);
            Assert.True(ServerProtocolHelper.ReadMoveCommand(parameters, out orientation, out code) && valid);
            Assert.Equal((Orientation.North, 4), (orientation, code));
            ServerProtocolHelper.GetMessageType("SHOOT 3 5", out parameters, out valid);
            Assert.True(ServerProtocolHelper.ReadShootCommand(parameters, out id, out code) && valid);
            Assert.Equal((3, 5), (id, code));
            Assert.Equal(ClientMessageType.Spectate, ServerProtocolHelper.GetMessageType("SPECTATE", out parameters, out valid));
            Assert.True(valid);

            // Each line breaks a different rule: an unknown or lowercase keyword, too few or too
            // many words, a role or orientation given as a number, as a list or as no enum name, a
            // non-integer such as 1.5 or far, and 99999999999, which overflows int. The empty line
            // splits into one empty word and falls to the default case.
            var invalid = new[]
            {
                "HELLO", "play red Leader", "PLAY red", "PLAY red Captain", "PLAY red 1", "PLAY red Leader,Soldier",
                "SPECTATE now", "STARTPOS 1 2 3", "STARTPOS 1 2 x North", "STARTPOS 1 2 3 Up", "STARTPOS 1.5 2 3 North",
                "MOVE 1 4", "MOVE North", "MOVE North 4 4", "SHOOT far 1", "SHOOT 3 99999999999", ""
            };
            foreach (var line in invalid)
            {
                ServerProtocolHelper.GetMessageType(line, out parameters, out valid);
                Assert.False(valid, line);
            }
            // An unknown keyword still returns a type, UnknownCommand, with valid false.
            Assert.Equal(ClientMessageType.UnknownCommand, ServerProtocolHelper.GetMessageType("HELLO", out parameters, out valid));

            var map = new TileType[3, 2];
            map[2, 1] = TileType.Crystal;
            // The 3 by 2 map gives one MAP line for each of its 2 rows, with tiles from x = 0 to
            // 2, so the crystal at (2, 1) ends row 1 as 3.
            Assert.Equal(new[] { "MAP 0 0 0 0", "MAP 1 0 0 3" }, ServerProtocolHelper.FormatMapCommandList(map));
            var set = new StartPositionSet { P1 = new Position(0, 4), P2 = new Position(1, 4), P3 = new Position(2, 4), PositionID = 4 };
            // A start set is written as its ID followed by the x and y of each of its three tiles.
            Assert.Equal(new[] { "STARTPOS 4 0 4 1 4 2 4" }, ServerProtocolHelper.FormatStartPositionCommandList(new List<StartPositionSet> { set }));

            var robot = new RobotInfo { Team = 2, TeamRole = TeamRole.Accordion, Position = new Position(5, 6), Orientation = Orientation.South };
            var lasers = new List<LaserRange> { new LaserRange { Position = new Position(1, 2), Orientation = Orientation.West } };
            var scores = new List<ScoreEvent> { new ScoreEvent { Team = 3 } };
            var hits = new List<HitEvent> { new HitEvent { RobotCode = 11 } };
            var robots = new List<RobotInfo> { robot };
            // The GAMESTATE line carries move code 9 and counts 1 robot, 1 laser, 1 score and 1
            // hit, in the order in which their lines follow.
            Assert.Equal(new[] { "GAMESTATE 9 1 1 1 1", "ROBOT 2 Accordion 5 6 South", "LASER 1 2 West", "SCORE 3", "HIT 11" },
                ServerProtocolHelper.FormatGameStateCommandList(9, robots, lasers, scores, hits, false));
            // For spectators the robot line carries code 23, team 2 times ten plus Accordion's 3,
            // in place of team and role.
            Assert.Equal("ROBOT 23 5 6 South", ServerProtocolHelper.FormatGameStateCommandList(9, robots, lasers, scores, hits, true)[1]);

            // ROBOTSTAT writes 1.5f as 1.5 because every word is converted in the invariant
            // culture, whatever the machine's culture.
            Assert.Equal(new[]
            {
                "ACK", "NAK", "FALSE", "DISQUALIFIED", "DISQUALIFIED 23", "TEAM 4 2", "TEAM red 1", "INFO 300 10 50 20 30",
                "START 0", "WIN 2", "SCORE 1 2 3 4", "GAMETIME 1500", "FIRSTTOSCORE 3 900", "ROBOTSTAT 23 1.5 7 2 1 0"
            }, new[]
            {
                ServerProtocolHelper.FormatAcknowledgeCommand(), ServerProtocolHelper.FormatNotAcknowledgedCommand(),
                ServerProtocolHelper.FormatFalseCommand(), ServerProtocolHelper.FormatDisqualifiedCommand(),
                ServerProtocolHelper.FormatDisqualifiedCommand(23), ServerProtocolHelper.FormatTeamCommand(4, 2),
                ServerProtocolHelper.FormatTeamCommand("red", 1), ServerProtocolHelper.FormatInfoCommand(300, 10, 50, 20, 30),
                ServerProtocolHelper.FormatStartCommand(0), ServerProtocolHelper.FormatWinCommand(2),
                ServerProtocolHelper.FormatScoreCommand(1, 2, 3, 4), ServerProtocolHelper.FormatGameTimeCommand(1500),
                ServerProtocolHelper.FormatFirstToScoreCommand(3, 900), ServerProtocolHelper.FormatRobotStatCommand(23, 1.5f, 7, 2, 1, 0)
            });
        }
    }
}
