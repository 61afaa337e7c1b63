namespace RidR
{
  /// <summary>
  /// A tile lit by a laser, and the direction the beam travels.
  /// </summary>
  public struct LaserRange
  {
    public Position Position;
    public Orientation Orientation;
  }

  /// <summary>
  /// A team that scored.
  /// </summary>
  public struct ScoreEvent
  {
    public int Team;
  }

  /// <summary>
  /// A robot that was stunned, by its code.
  /// </summary>
  public struct HitEvent
  {
    public int RobotCode;
  }
}
