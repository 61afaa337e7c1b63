/*
 * Drives the lobby over real TCP connections and the test console: joining with PLAY, spectating,
 * the console's INPUT that sends the map and start sets, claiming start tiles with STARTPOS, and
 * closing bad connections. Each test builds a Match, which starts a server on a free port with a
 * spectator and team red's three bots connected. A client's lines are handled in order, so tests
 * send a throwaway MOVE through WaitUntilHandled to be sure earlier lines were handled before the
 * next step. Answers are read with WaitFor or WaitUntil, which throw once the log's time limit has
 * passed.
 */
using System.Linq;
using System.Net;
using Xunit;

namespace RinRServer.Tests
{
    public class LobbyTests
    {
        [Fact]
        public void ServerListensOnThePortOfItsSecondArgument()
        {
            var match = new Match();
            match.Spectator.Send("SPECTATE");
            // Match passes the port as Initialize's second argument; the log line shows the
            // listener uses it, and a line ending in the message shows the spectator was heard on
            // it.
            match.Console.Output.WaitFor("Debug: Listener started on port " + match.Port);
            match.Console.Output.WaitUntil(lines => lines.Any(line => line.EndsWith(": SPECTATE")));
        }

        [Fact]
        public void PlayAcknowledgesEachMemberOnceTheTeamIsComplete()
        {
            var match = new Match();
            match.Leader.Send("PLAY red Leader");
            match.Soldier.Send("PLAY red Soldier");
            // Role names are read with case ignored, so a lowercase accordion still completes the
            // team.
            match.Accordion.Send("PLAY red accordion");
            // No ACK comes until the third member has joined, and then each member gets one.
            foreach (var bot in match.Bots)
                bot.WaitFor("ACK");
        }

        [Fact]
        public void PlayWithATakenNameAndRoleRefusesTheWholeWaitingTeam()
        {
            var match = new Match();
            var second = new Client(match.Port);
            match.Leader.Send("PLAY blue Leader");
            match.Soldier.Send("PLAY blue Soldier");
            // Makes sure Leader and Soldier are both waiting in team blue before the duplicate
            // Leader request arrives.
            match.WaitUntilHandled(match.Leader, match.Soldier);
            second.Send("PLAY blue Leader");
            foreach (var bot in new[] { match.Leader, match.Soldier, second })
                bot.WaitFor("NAK");

            // The team's places are free again.
            second.Send("PLAY blue Leader");
            match.Soldier.Send("PLAY blue Soldier");
            match.Accordion.Send("PLAY blue Accordion");
            foreach (var bot in new[] { match.Soldier, match.Accordion, second })
                bot.WaitFor("ACK");
        }

        [Fact]
        public void FourCompleteTeamsStartTheGameByThemselves()
        {
            var match = new Match();
            var bots = Enumerable.Range(0, 12).Select(i => new Client(match.Port)).ToList();
            for (var i = 0; i < 12; i++)
                bots[i].Send("PLAY team" + i / 3 + " " + new[] { "Leader", "Soldier", "Accordion" }[i % 3]);
            foreach (var bot in bots)
                bot.WaitUntil(lines => lines.Any(line => line.StartsWith("TEAM 4 ")) && bot.Count("STARTPOS") == 40);
        }

        [Fact]
        public void InputAtTheConsoleSendsTeamsSettingsMapAndStartSets()
        {
            var match = new Match();
            match.Join();
            match.Start();
            foreach (var bot in match.Bots)
            {
                bot.WaitUntil(lines => bot.Count("MAP") == 40);
                // TEAM 1 1 means one team plays and this bot's team is number 1; set 5 offers (0,
                // 5), (1, 5) and (2, 5).
                bot.WaitFor("TEAM 1 1", "INFO 300 10 50 20 30", "STARTPOS 5 0 5 1 5 2 5");
            }
            var spectator = match.Spectator;
            spectator.WaitUntil(lines => spectator.Count("MAP") == 40);
            // The spectator gets the team's name in place of the team count.
            spectator.WaitFor("TEAM red 1", "INFO 300 10 50 20 30");
            // Row 28 holds two crystals (3) at x = 18 and 19 and a wall (2) at x = 24.
            var row = spectator.Lines.Single(line => line.StartsWith("MAP 28 ")).Split(' ');
            // The 57 words are MAP, the row number and 55 tiles, so the map is 55 tiles wide and
            // the tile at x sits at word x + 2.
            Assert.Equal(57, row.Length);
            Assert.Equal(new[] { "3", "3", "0", "2" }, new[] { row[20], row[21], row[22], row[26] });

            var late = new Client(match.Port);
            late.Send("SPECTATE");
            late.WaitUntil(lines => late.Count("MAP") == 40);
            // WaitUntil stops taking lines as soon as the 40th MAP line arrives, so a count of
            // exactly 40 shows that no other line reached this late spectator before the maps.
            Assert.Equal(40, late.Lines.Count);
        }

        [Fact]
        public void ConsoleAnswersAnyOtherWordWithUnknownCommand()
        {
            var match = new Match();
            match.Console.Type("START");
            // START is a protocol keyword, yet typed at the console it must get the
            // unknown-command log line.
            match.Console.Output.WaitFor("Debug: Unknown command.");
        }

        [Fact]
        public void StartPosAcknowledgesTheTeamOnceEachMemberAskedForItsTileOfOneSet()
        {
            var match = new Match();
            match.Join();
            match.Start();
            match.Leader.Send("STARTPOS 5 0 5 East");
            match.Soldier.Send("STARTPOS 5 1 5 East");
            match.WaitUntilHandled(match.Leader, match.Soldier);
            // A bot's lines arrive in order, so an early ACK would come before this FALSE.
            match.Leader.Send("STARTPOS 5 4 5 East");
            // The Leader already has a request on record, so a second one is answered FALSE.
            match.Leader.WaitFor("FALSE");
            // Only the ACK for PLAY has come so far, because the Accordion has not asked yet.
            Assert.Single(match.Leader.Lines, line => line == "ACK");
            match.Accordion.Send("STARTPOS 5 2 5 East");
            foreach (var bot in match.Bots)
                bot.WaitUntil(lines => lines.Count(line => line == "ACK") == 2);
        }

        [Fact]
        public void ThirdFalseStartPosDisqualifiesTheBot()
        {
            var match = new Match();
            var blue = new[] { new Client(match.Port), new Client(match.Port), new Client(match.Port) };
            match.Join();
            blue[0].Send("PLAY blue Leader");
            blue[1].Send("PLAY blue Soldier");
            blue[2].Send("PLAY blue Accordion");
            foreach (var bot in blue)
                bot.WaitFor("ACK");
            match.Start();
            // A second request while the first one is on record is false too.
            match.Leader.Send("STARTPOS 5 0 5 East");
            match.Leader.Send("STARTPOS 5 1 5 East");
            match.Leader.Send("STARTPOS 99 0 99 East");
            match.Leader.Send("STARTPOS 6 0 5 East");
            // Each of the three requests after the first gets FALSE, and the third FALSE is
            // followed by DISQUALIFIED.
            match.Leader.WaitUntil(lines => lines.Count(line => line == "FALSE") == 3 && lines.Contains("DISQUALIFIED"));
            // Spectators learn the robot's code: 11 is team 1's Leader.
            match.Spectator.WaitFor("DISQUALIFIED 11");

            // The rest of the team takes its tiles without the disqualified bot's request.
            match.Soldier.Send("STARTPOS 5 1 5 East");
            match.Accordion.Send("STARTPOS 5 2 5 East");
            foreach (var bot in new[] { match.Soldier, match.Accordion })
                bot.WaitUntil(lines => lines.Count(line => line == "ACK") == 2);
            // Another team in set 5 is refused, though the tile of its last request is free.
            blue[1].Send("STARTPOS 5 1 5 East");
            blue[2].Send("STARTPOS 5 2 5 East");
            match.WaitUntilHandled(blue[1], blue[2]);
            blue[0].Send("STARTPOS 5 0 5 East");
            foreach (var bot in blue)
                bot.WaitFor("NAK");
        }

        [Fact]
        public void InvalidLineClosesOnlyThatConnection()
        {
            var match = new Match();
            var other = new Client(match.Port);
            other.Send("PLAY red Captain");
            // Captain is no role name, so the line is invalid and only this client's connection is
            // closed; team red can still join afterwards.
            other.WaitFor(Client.Closed);
            match.Join();

            // A client from another address on a port already connected is closed.
            var twin = new Client(match.Port, new IPEndPoint(IPAddress.Parse("127.0.0.2"), match.Leader.LocalPort));
            twin.WaitFor(Client.Closed);
            // The Leader's connection still gets its lines handled after the twin was closed.
            match.WaitUntilHandled(match.Leader);
        }
    }
}
