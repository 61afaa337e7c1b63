using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Server.OwnPort and the console are shared by every server in the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RinRServer.Tests
{
    /// <summary>
    /// Lines as they come in, and a wait with a time limit for the ones a test expects.
    /// </summary>
    class LineLog
    {
        // Communication retries after 3 s and 5 s when a queue is not ready yet.
        private static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);
        private readonly BlockingCollection<string> _incoming = new BlockingCollection<string>();
        public readonly List<string> Lines = new List<string>();

        public void Add(string line)
        {
            _incoming.Add(line);
        }

        public void WaitUntil(Func<List<string>, bool> condition)
        {
            var deadline = DateTime.Now + Limit;
            string line;
            while (!condition(Lines))
            {
                var left = deadline - DateTime.Now;
                if (left <= TimeSpan.Zero || !_incoming.TryTake(out line, left))
                    throw new TimeoutException("Lines so far: " + string.Join(" | ", Lines));
                Lines.Add(line);
            }
        }

        public void WaitFor(params string[] expected)
        {
            WaitUntil(lines => expected.All(lines.Contains));
        }

        public int Count(string keyword)
        {
            return Lines.Count(line => line.StartsWith(keyword + " "));
        }
    }

    /// <summary>
    /// A bot or a spectator: a plain TCP connection, one line a message.
    /// </summary>
    class Client : LineLog
    {
        public const string Closed = "(connection closed)";
        private readonly StreamWriter _writer;
        public readonly int LocalPort;

        public Client(int port, IPEndPoint local = null)
        {
            var tcp = Connect(port, local);
            LocalPort = ((IPEndPoint) tcp.Client.LocalEndPoint).Port;
            _writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
            var reader = new StreamReader(tcp.GetStream());
            new Thread(() =>
            {
                string line;
                try
                {
                    while ((line = reader.ReadLine()) != null)
                        Add(line);
                }
                catch (IOException)
                {
                }
                Add(Closed);
            }) { IsBackground = true }.Start();
        }

        // The listener starts on a thread of its own, so the first tries may come too early.
        private static TcpClient Connect(int port, IPEndPoint local)
        {
            var deadline = DateTime.Now + TimeSpan.FromSeconds(10);
            while (true)
            {
                var tcp = local == null ? new TcpClient() : new TcpClient(local);
                try
                {
                    tcp.Connect(IPAddress.Loopback, port);
                    return tcp;
                }
                catch (SocketException) when (DateTime.Now < deadline)
                {
                    tcp.Dispose();
                    Thread.Sleep(50);
                }
            }
        }

        public void Send(string line)
        {
            _writer.WriteLine(line);
        }
    }

    /// <summary>
    /// The console as Server reads and writes it: input waits for what the test types, and output
    /// is kept.
    /// </summary>
    class TestConsole : TextReader
    {
        private readonly BlockingCollection<string> _typed = new BlockingCollection<string>();
        public readonly LineLog Output = new LineLog();

        public override string ReadLine()
        {
            return _typed.Take();
        }

        public void Type(string line)
        {
            _typed.Add(line);
        }

        public TextWriter Writer()
        {
            return new OutputWriter(Output);
        }

        private class OutputWriter : TextWriter
        {
            private readonly LineLog _log;

            public OutputWriter(LineLog log)
            {
                _log = log;
            }

            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }

            public override void WriteLine(string value)
            {
                _log.Add(value);
            }
        }
    }

    /// <summary>
    /// A server started as Program starts it, on a free loopback port, with team "red" (Leader,
    /// Soldier, Accordion) and a spectator connected to it.
    /// </summary>
    class Match
    {
        public readonly TestConsole Console = new TestConsole();
        public readonly int Port;
        public readonly Client Spectator;
        public readonly Client Leader, Soldier, Accordion;
        public readonly Client[] Bots;

        public Match()
        {
            // Older servers' console threads keep waiting on their own reader.
            System.Console.SetIn(Console);
            System.Console.SetOut(Console.Writer());
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint) free.LocalEndpoint).Port;
            free.Stop();
            new Server().Initialize(new[] { "127.0.0.1", Port.ToString() });

            Spectator = new Client(Port);
            Leader = new Client(Port);
            Soldier = new Client(Port);
            Accordion = new Client(Port);
            Bots = new[] { Leader, Soldier, Accordion };
        }

        /// <summary>
        /// Waits until the server has handled what these clients sent so far: a client's messages
        /// are handled in order, and a move before the game is dropped with a log line.
        /// </summary>
        public void WaitUntilHandled(params Client[] clients)
        {
            Func<string, bool> dropped = line => line.StartsWith("Debug: Dropped move from port ");
            var expected = Console.Output.Lines.Count(dropped) + clients.Length;
            foreach (var client in clients)
                client.Send("MOVE North 0");
            Console.Output.WaitUntil(lines => lines.Count(dropped) >= expected);
        }

        public void Join()
        {
            Spectator.Send("SPECTATE");
            WaitUntilHandled(Spectator);
            Leader.Send("PLAY red Leader");
            Soldier.Send("PLAY red Soldier");
            Accordion.Send("PLAY red Accordion");
            foreach (var bot in Bots)
                bot.WaitFor("ACK");
        }

        public void Start()
        {
            Console.Type("INPUT");
            foreach (var bot in Bots)
                bot.WaitUntil(lines => bot.Count("STARTPOS") == 40);
        }

        /// <summary>
        /// The team takes set 5: Leader (0, 5), Soldier (1, 5), Accordion (2, 5), all facing East.
        /// </summary>
        public void Place()
        {
            for (var i = 0; i < Bots.Length; i++)
                Bots[i].Send("STARTPOS 5 " + i + " 5 East");
            foreach (var bot in Bots)
                bot.WaitUntil(lines => lines.Count(line => line == "ACK") == 2);
        }
    }
}
