/*
 * With no arguments, a loopback address and port 1234 are supplied before the array goes to
 * Server.Initialize.
 */
namespace RinRServer
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                args = new string[2];
                args[0] = "127.0.0.1";
                args[1] = "1234";
            }
            var server = new Server();
            server.Initialize(args);
        }
    }
}
