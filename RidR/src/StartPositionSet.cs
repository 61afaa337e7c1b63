namespace RidR
{
  /// <summary>
  /// Three start tiles offered together under one ID, one tile for each member of a team.
  /// </summary>
  public struct StartPositionSet
  {
    public Position P1, P2, P3;
    public int PositionID;
  }
}
