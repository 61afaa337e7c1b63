/*
 * Names each kind of client command, with UnknownCommand as the last member.
 */
namespace RidR.Protocol
{
  public enum ClientMessageType
  {
    Play,
    StartPosition,
    Move,
    Shoot,
    Spectate,
    UnknownCommand,
  }
}
