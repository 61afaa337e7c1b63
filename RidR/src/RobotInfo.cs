using System.Globalization;

namespace RidR
{
  /// <summary>
  /// One robot of a team. Server and Game share the same object, so a move that Game makes is
  /// seen by Server as well.
  /// </summary>
  public class RobotInfo
  {
    public int Team;
    public TeamRole TeamRole;
    public Position Position;
    public Orientation Orientation;

    /// <summary>
    /// Team times ten plus role as a numeric string: team 2's Accordion is "23".
    /// </summary>
    public string BotCode
    {
      get { return (10 * Team + (int) TeamRole).ToString(CultureInfo.InvariantCulture); }
    }
  }
}
