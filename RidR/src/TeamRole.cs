namespace RidR
{
  /// <summary>
  /// The three roles of a team. Values start at 1, so a robot's code (team times ten plus role)
  /// never ends in 0.
  /// </summary>
  public enum TeamRole
  {
    Leader = 1,
    Soldier,
    Accordion
  }
}
