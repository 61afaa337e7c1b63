/*
 * Names four tile kinds; Floor is the default value, zero.
 */
namespace RidR
{
  public enum TileType
  {
    Floor,
    Rift,
    Wall,
    Crystal
  }
}
