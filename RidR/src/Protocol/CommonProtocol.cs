/*
 * Keeps the protocol's text keywords as string constants and names the kinds of server message in
 * an enum. Several keywords share a name with a ServerMessageType member, yet FinalScore has no
 * keyword of its own.
 */
namespace RidR.Protocol
{
  static class CommonProtocol
  {
    /// <summary>
    /// Being const, these values are copied into each calling site at compile time.
    /// </summary>
    internal const string ACK = "ACK";
    internal const string NAK = "NAK";
    
    internal const string SPECTATE = "SPECTATE";
    internal const string PLAY = "PLAY";

    internal const string STARTPOS = "STARTPOS";

    internal const string FALSE = "FALSE";
    internal const string DISQUALIFIED = "DISQUALIFIED";
    internal const string START = "START";
    internal const string TEAM = "TEAM";
    internal const string MAP = "MAP";
    internal const string INFO = "INFO";
    internal const string MOVE = "MOVE";
    internal const string SHOOT = "SHOOT";
    internal const string GAMESTATE = "GAMESTATE";
  
    internal const string ROBOT = "ROBOT";
    internal const string LASER = "LASER";
    internal const string HIT = "HIT";
    internal const string CRYSTAL = "CRYSTAL";
    internal const string WIN = "WIN";
    internal const string SCORE = "SCORE";
    internal const string GAMETIME = "GAMETIME";
    internal const string FIRSTTOSCORE = "FIRSTTOSCORE";
    internal const string ROBOTSTAT = "ROBOTSTAT";
  }

  /// <summary>
  /// Members take implicit values from zero in declaration order, so Ack is 0 and Unknown is 19;
  /// inserting a member shifts every later value.
  /// </summary>
  public enum ServerMessageType
  {
    Ack,
    Nak,
    Team,
    Info,
    Map,
    StartPos,
    False,
    Disqualified,
    Start,
    GameState,
    Robot,
    Laser,
    Score,
    Hit,
    Win,
    FinalScore,
    GameTime,
    FirstToScore,
    RobotStats,
    Unknown,
  }
}
