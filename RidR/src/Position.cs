namespace RidR
{
  /// <summary>
  /// A tile on the map: X is the column, Y the row. Robots are looked up by their tile, so two
  /// positions with the same coordinates are the same key.
  /// </summary>
  public struct Position
  {
    public int X;
    public int Y;

    public Position(int x, int y)
    {
      X = x;
      Y = y;
    }

    public static bool operator ==(Position a, Position b)
    {
      return a.X == b.X && a.Y == b.Y;
    }

    public static bool operator !=(Position a, Position b)
    {
      return !(a == b);
    }

    public override bool Equals(object obj)
    {
      return obj is Position && (Position) obj == this;
    }

    public override int GetHashCode()
    {
      return X * 397 ^ Y;
    }
  }
}
