/*
 * Plain data types: a laser's end time and range, a bot's move or shot request, and the game's
 * timing and sight settings.
 */
using RidR;

namespace RinRServer
{
    public struct LaserData
    {
        public System.DateTime EndTime;
        public LaserRange Range;
    }

    public struct MoveData
    {
        public int BotID;
        public int Range;
        public Orientation Direction;
        public MoveType Type;
    }

    public enum MoveType
    {
        Move, Shoot
    }

    public struct GameInfo
    {
        public int RoundTime, SightRadius, ChargeTime, ShootTime, StunTime;
    }
}
