/*
 * Declares a class that has no fields, methods or state.
 */
namespace RinRServer
{
    class LoginManager
    {
    }
}
