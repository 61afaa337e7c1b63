using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RidR.Protocol
{
  /// <summary>
  /// Reads the lines that a player's program sends and writes the lines that the server sends: one
  /// message a line, words separated by single spaces, the keyword first. Roles and orientations go
  /// by name, every other field is a whole number in the invariant culture.
  /// </summary>
  public static class ServerProtocolHelper
  {
    /// <summary>
    /// Parameters are the words after the keyword. Valid is set only when the Read…Command of the
    /// type can read every field, so a valid message never fails to be read.
    /// </summary>
    public static ClientMessageType GetMessageType(string message, out string[] parameters, out bool valid)
    {
      var words = message.Split(' ');
      parameters = words.Skip(1).ToArray();
      switch (words[0])
      {
        case CommonProtocol.PLAY:
          valid = ReadPlayCommand(parameters, out _, out _);
          return ClientMessageType.Play;
        case CommonProtocol.STARTPOS:
          valid = ReadStartPosCommand(parameters, out _, out _, out _);
          return ClientMessageType.StartPosition;
        case CommonProtocol.MOVE:
          valid = ReadMoveCommand(parameters, out _, out _);
          return ClientMessageType.Move;
        case CommonProtocol.SHOOT:
          valid = ReadShootCommand(parameters, out _, out _);
          return ClientMessageType.Shoot;
        case CommonProtocol.SPECTATE:
          valid = parameters.Length == 0;
          return ClientMessageType.Spectate;
        default:
          valid = false;
          return ClientMessageType.UnknownCommand;
      }
    }

    /// <summary>
    /// PLAY team role. Each Read…Command returns whether every field could be read.
    /// </summary>
    public static bool ReadPlayCommand(string[] parameters, out string teamName, out TeamRole role)
    {
      teamName = parameters.Length == 2 ? parameters[0] : null;
      role = default(TeamRole);
      return parameters.Length == 2 && ReadName(parameters[1], out role);
    }

    /// <summary>
    /// STARTPOS id x y orientation
    /// </summary>
    public static bool ReadStartPosCommand(string[] parameters, out int positionID, out Position position,
      out Orientation orientation)
    {
      int x = 0, y = 0;
      positionID = 0;
      orientation = default(Orientation);
      var read = parameters.Length == 4 && ReadNumber(parameters[0], out positionID)
                 && ReadNumber(parameters[1], out x) && ReadNumber(parameters[2], out y)
                 && ReadName(parameters[3], out orientation);
      position = new Position(x, y);
      return read;
    }

    /// <summary>
    /// MOVE orientation moveCode
    /// </summary>
    public static bool ReadMoveCommand(string[] parameters, out Orientation direction, out int moveCode)
    {
      direction = default(Orientation);
      moveCode = 0;
      return parameters.Length == 2 && ReadName(parameters[0], out direction) && ReadNumber(parameters[1], out moveCode);
    }

    /// <summary>
    /// SHOOT range moveCode
    /// </summary>
    public static bool ReadShootCommand(string[] parameters, out int range, out int moveCode)
    {
      range = 0;
      moveCode = 0;
      return parameters.Length == 2 && ReadNumber(parameters[0], out range) && ReadNumber(parameters[1], out moveCode);
    }

    public static string FormatAcknowledgeCommand()
    {
      return CommonProtocol.ACK;
    }

    public static string FormatNotAcknowledgedCommand()
    {
      return CommonProtocol.NAK;
    }

    public static string FormatFalseCommand()
    {
      return CommonProtocol.FALSE;
    }

    public static string FormatDisqualifiedCommand()
    {
      return CommonProtocol.DISQUALIFIED;
    }

    /// <summary>
    /// Tells a spectator which robot was disqualified.
    /// </summary>
    public static string FormatDisqualifiedCommand(int robotCode)
    {
      return Line(CommonProtocol.DISQUALIFIED, robotCode);
    }

    /// <summary>
    /// Tells a bot how many teams play and which one is its own.
    /// </summary>
    public static string FormatTeamCommand(int teamCount, int teamNumber)
    {
      return Line(CommonProtocol.TEAM, teamCount, teamNumber);
    }

    /// <summary>
    /// Tells a spectator the name of one team.
    /// </summary>
    public static string FormatTeamCommand(string teamName, int teamNumber)
    {
      return Line(CommonProtocol.TEAM, teamName, teamNumber);
    }

    public static string FormatInfoCommand(int roundTime, int sightRadius, int chargeTime, int shootTime, int stunTime)
    {
      return Line(CommonProtocol.INFO, roundTime, sightRadius, chargeTime, shootTime, stunTime);
    }

    /// <summary>
    /// One line for each row y of a map indexed [x, y]: MAP y, then the tiles of x = 0 to width - 1.
    /// </summary>
    public static List<string> FormatMapCommandList(TileType[,] map)
    {
      var commands = new List<string>();
      for (var y = 0; y < map.GetLength(1); y++)
      {
        var words = new List<object> { CommonProtocol.MAP, y };
        for (var x = 0; x < map.GetLength(0); x++)
          words.Add((int) map[x, y]);
        commands.Add(Line(words.ToArray()));
      }
      return commands;
    }

    public static List<string> FormatStartPositionCommandList(List<StartPositionSet> startList)
    {
      return startList.Select(set => Line(CommonProtocol.STARTPOS, set.PositionID,
        set.P1.X, set.P1.Y, set.P2.X, set.P2.Y, set.P3.X, set.P3.Y)).ToList();
    }

    public static string FormatStartCommand(int moveCode)
    {
      return Line(CommonProtocol.START, moveCode);
    }

    /// <summary>
    /// The GAMESTATE line counts the lines of each kind that follow it. A spectator knows robots by
    /// their code, a bot by team and role.
    /// </summary>
    public static List<string> FormatGameStateCommandList(int moveCode, IList<RobotInfo> visibleRobots,
      IList<LaserRange> visibleLasers, IList<ScoreEvent> scores, IList<HitEvent> hits, bool forSpectator)
    {
      var commands = new List<string>
      {
        Line(CommonProtocol.GAMESTATE, moveCode, visibleRobots.Count, visibleLasers.Count, scores.Count, hits.Count)
      };
      foreach (var robot in visibleRobots)
        commands.Add(forSpectator
          ? Line(CommonProtocol.ROBOT, robot.BotCode, robot.Position.X, robot.Position.Y, robot.Orientation)
          : Line(CommonProtocol.ROBOT, robot.Team, robot.TeamRole, robot.Position.X, robot.Position.Y, robot.Orientation));
      commands.AddRange(visibleLasers.Select(laser => Line(CommonProtocol.LASER, laser.Position.X, laser.Position.Y, laser.Orientation)));
      commands.AddRange(scores.Select(score => Line(CommonProtocol.SCORE, score.Team)));
      commands.AddRange(hits.Select(hit => Line(CommonProtocol.HIT, hit.RobotCode)));
      return commands;
    }

    public static string FormatWinCommand(int winningTeam)
    {
      return Line(CommonProtocol.WIN, winningTeam);
    }

    public static string FormatScoreCommand(int scoreTeam1, int scoreTeam2, int scoreTeam3, int scoreTeam4)
    {
      return Line(CommonProtocol.SCORE, scoreTeam1, scoreTeam2, scoreTeam3, scoreTeam4);
    }

    public static string FormatGameTimeCommand(int gameTimeInMs)
    {
      return Line(CommonProtocol.GAMETIME, gameTimeInMs);
    }

    public static string FormatFirstToScoreCommand(int teamNumber, int gameTimeInMs)
    {
      return Line(CommonProtocol.FIRSTTOSCORE, teamNumber, gameTimeInMs);
    }

    public static string FormatRobotStatCommand(int robotCode, float msgPerMin, int distanceTravelled, int lasersFired,
      int botsHit, int beenHit)
    {
      return Line(CommonProtocol.ROBOTSTAT, robotCode, msgPerMin, distanceTravelled, lasersFired, botsHit, beenHit);
    }

    private static string Line(params object[] words)
    {
      return string.Join(" ", words.Select(word => Convert.ToString(word, CultureInfo.InvariantCulture)));
    }

    private static bool ReadNumber(string word, out int number)
    {
      return int.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// Only a name of the enum counts, with case ignored; a number or a list of names does not.
    /// </summary>
    private static bool ReadName<T>(string word, out T value) where T : struct
    {
      var name = Enum.GetNames(typeof(T)).FirstOrDefault(n => n.Equals(word, StringComparison.OrdinalIgnoreCase));
      value = name == null ? default(T) : (T) Enum.Parse(typeof(T), name);
      return name != null;
    }
  }
}
