/*
 * Holds a team's name and number as two public, mutable fields.
 */
namespace RinRServer
{
    public class Team
    {
        public string Name;
        public int Number;
    }
}
