/*
 * Reads console commands on a thread started by the constructor; only the first space-separated
 * word is matched, and INPUT starts the game.
 */
using System.Threading;

namespace RinRServer
{
    internal class Input
    {
        private Server _server;

        public Input(Server server)
        {
            _server = server;
            new Thread(HandleInput).Start();
        }

        private void HandleInput(object obj)
        {
            while (true)
            {
                var input = System.Console.ReadLine();
                // ReadLine returns null at end of input, so the loop skips it and keeps polling.
                if (input == null)
                    continue;
                var data = input.Split(' ');
                switch (data[0])
                {
                    case "INPUT":
                        _server.StartGame();
                        break;
                    default:
                        Debug.Write("Unknown command.");
                        break;
                }
            }
        }
    }
}
