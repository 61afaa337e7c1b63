namespace RidR
{
  /// <summary>
  /// The way a robot faces, moves or shoots. North is towards row 0, West towards column 0.
  /// </summary>
  public enum Orientation
  {
    North,
    East,
    South,
    West
  }
}
