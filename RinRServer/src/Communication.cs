/*
 * Sits between the socket layer and the game server. Connection hands each received line to
 * ReceiveMessage, which queues it by remote port and starts a thread that parses it and calls the
 * matching Server handler. The public Send methods format a command and queue it by port for a
 * thread that writes it out through Connection. The remote port is the client id throughout. A
 * port's queues exist only from OpenConnection, which Connection calls once a client is
 * registered, until CloseConnection, which runs after an invalid message; LOCK guards the queue
 * dictionaries and runs received messages one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using RidR;
using RidR.Protocol;

namespace RinRServer
{
    class Communication
    {
        /// <summary>
        /// Zero makes the Thread.Sleep at the top of ReceiveMessage give up the rest of the time
        /// slice instead of waiting.
        /// </summary>
        private const int SleepTime = 0;
        private readonly Server _server;
        private readonly Connection _connect;
        /// <summary>
        /// SendMessage starts one HandleSentMessages thread for each message it queues here, and
        /// each thread sends at most one message.
        /// </summary>
        private readonly Dictionary<int, Queue<string>> _sentMessages = new Dictionary<int, Queue<string>>();
        /// <summary>
        /// Filled by ReceiveMessage in the same pattern: one HandleReceivedMessages thread per
        /// queued line.
        /// </summary>
        private readonly Dictionary<int, Queue<string>> _receivedMessages = new Dictionary<int, Queue<string>>();
        private readonly object LOCK = new object();
        private readonly List<int> _connections = new List<int>();

        public Communication(Server server)
        {
            _server = server;
            // Connection's constructor starts its accept thread at once, listening on
            // Server.OwnPort.
            _connect = new Connection(Server.OwnPort, this);
        }

        /// <summary>
        /// Runs on Connection's reader thread for the sending client, so any wait here also delays
        /// reading that client's next line.
        /// </summary>
        public void ReceiveMessage(int sendingID, string message)
        {
            Thread.Sleep(SleepTime);

            // Connection registers a client before calling OpenConnection, so a line can arrive
            // before its queue exists. While the port is still registered, the call waits 3
            // seconds and then calls itself again.
            if (!_receivedMessages.ContainsKey(sendingID)) 
                if (_connect._connections.ContainsKey(sendingID))
                {
                    Debug.Write("Queue from " + sendingID + " not ready. Rereceiving in 3 seconds. (" + message + ")");
                    Thread.Sleep(3000);
                    ReceiveMessage(sendingID, message);
                    return;
                }
            // The lock keeps OpenConnection from adding a queue while this one is looked up.
            lock (LOCK)
            {
                _receivedMessages[sendingID].Enqueue(message);
                // The entry passed to the thread refers to the same queue object. Each thread
                // handles only the current head under LOCK, so messages are handled in arrival
                // order whatever order the threads start in.
                new Thread(HandleReceivedMessages).Start(_receivedMessages.First(x => x.Key == sendingID));
            }
        }
        void SendMessage(int receivingID, string message)
        {
            // Checks for the queue up to five times, sleeping 5 seconds after each miss; the sixth
            // pass logs and drops the message. Example: a queue created 7 seconds after the first
            // miss is missed at 5 seconds and found on the third check, after 10 seconds of sleep.
            for (int i = 1; i <= 6; i++)
            {
                if (i == 6)
                {
                    Debug.Write("Failed to send message to " + receivingID + ". (" + message + ")");
                    return;
                        
                }
                if (!_sentMessages.ContainsKey(receivingID))
                {
                    Debug.Write("Queue to " + receivingID + " not ready. Resending in 5 seconds. (" + message + ")");
                    Thread.Sleep(5000);
                    Debug.Write("Attempt " + i + " of 5.");
                }
                else break;
            }
            lock (LOCK)
            {
                var queue = _sentMessages.First(x => x.Key == receivingID);
                // HandleSentMessages dequeues holding only the queue's lock, so that same lock
                // keeps this enqueue from overlapping a dequeue.
                lock (queue.Value)
                    queue.Value.Enqueue(message);
                // The sender thread takes only the queue lock, so the actual write through
                // Connection never waits on LOCK.
                new Thread(HandleSentMessages).Start(queue);
            }
        }

        /// <summary>
        /// Opens Connection with given Port. Disconnect requires reconnect
        /// </summary>
        public void OpenConnection(IPEndPoint point)
        {
            int port = point.Port;
            // When Connection reports failure no queues are made, and ReceiveMessage and
            // SendMessage keep waiting for them.
            if (!_connect.OpenConnection(port))
                return;
            lock (LOCK)
            {
                _connections.Add(port);
                // Queues are created only if missing, so a repeated call for the same port keeps
                // any messages already queued.
                if (!_sentMessages.ContainsKey(port))
                    _sentMessages.Add(port, new Queue<string>());
                if (!_receivedMessages.ContainsKey(port))
                    _receivedMessages.Add(port, new Queue<string>());
            }
        }

        /// <summary>
        /// Only HandleReceivedMessages calls this, and it does so inside LOCK. After the queues are
        /// removed, later SendMessage calls for this port wait and then drop their message.
        /// </summary>
        void CloseConnection(int port)
        {
            _connections.Remove(port);
            if (_sentMessages.ContainsKey(port))
                _sentMessages.Remove(port);
            if (_receivedMessages.ContainsKey(port))
                _receivedMessages.Remove(port);
            // Closing the socket ends that client's read loop, and its own CloseConnection call
            // then finds the port already gone and returns.
            _connect.CloseConnection(port);
        }

        /// <summary>
        /// Sends one queued message, if there is one. A thread that finds the queue empty just
        /// exits. The queue is locked while its head is sent, so messages leave in queue order.
        /// </summary>
        private void HandleSentMessages(object obj)
        {
            var keyPair = (KeyValuePair<int, Queue<string>>) obj;
            int key = keyPair.Key;
            Queue<string> queue = keyPair.Value;

            lock (queue)
            {
                if (queue.Count == 0)
                    return;

                // Connection.SendMessage catches its own write errors, so a failed send still
                // removes the message from the queue.
                _connect.SendMessage(key, queue.Dequeue());
            }
        }

        /// <summary>
        /// Holds LOCK through parsing and the Server call, so only one received message, from any
        /// client, is handled at a time. A handler that replies on this thread through a Send
        /// method takes LOCK again in SendMessage, which C# monitors allow.
        /// </summary>
        private void HandleReceivedMessages(object obj)
        {
            lock (LOCK)
            {
                var keyPair = (KeyValuePair<int, Queue<string>>) obj;
                int key = keyPair.Key;
                Queue<string> queue = keyPair.Value;

                if (queue.Count == 0)
                    return;

                string message = queue.Dequeue();

                bool valid;
                string[] parameters;

                // valid reports whether the line parsed. parameters holds the fields that the Read
                // helpers below decode for each type.
                ClientMessageType type = ServerProtocolHelper.GetMessageType(message, out parameters, out valid);
                if (!valid)
                {
                    Debug.Write("Received invalid message: " + message);
                    // An invalid line disconnects the client rather than being skipped.
                    CloseConnection(key);
                    return;
                }

                switch (type)
                {
                    case ClientMessageType.Play:
                        {
                            string name;
                            TeamRole role;
                            ServerProtocolHelper.ReadPlayCommand(parameters, out name, out role);
                            OnReadPlay(key, name, role);
                            break;
                        }
                    case ClientMessageType.StartPosition:
                        {
                            int id;
                            Position position;
                            Orientation orientation;
                            ServerProtocolHelper.ReadStartPosCommand(parameters, out id, out position, out orientation);
                            OnReadStartPos(key, id, position, orientation);
                            break;
                        }
                    case ClientMessageType.Move:
                        {
                            Orientation move;
                            int moveCode;
                            ServerProtocolHelper.ReadMoveCommand(parameters, out move, out moveCode);
                            OnReadMove(key, move, moveCode);
                            break;
                        }
                    case ClientMessageType.Shoot:
                        {
                            int range, moveCode;
                            ServerProtocolHelper.ReadShootCommand(parameters, out range, out moveCode);
                            OnReadShoot(key, range, moveCode);
                            break;
                        }
                    case ClientMessageType.Spectate:
                        OnSpectate(key);
                        break;
                    case ClientMessageType.UnknownCommand:
                        Debug.Write("Danger! Unknown command from " + key + " got through valid check. Danger!");
                        break;
                    default:
                        // An enum value with no case throws on this handler thread after the
                        // message has been dequeued; the lock statement still releases LOCK.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// These forwarders run inside LOCK and pass the port to Server as the client id.
        /// </summary>
        void OnSpectate(int port)
        {
            _server.ReceivedSpectate(port);
        }

        void OnReadShoot(int port, int range, int moveCode)
        {
            _server.ReceivedShoot(port, range, moveCode);
        }

        void OnReadMove(int port, Orientation move, int moveCode)
        {
            _server.ReceivedMove(port, move, moveCode);
        }

        void OnReadStartPos(int port, int positionID, Position position, Orientation orientation)
        {
            _server.ReceivedStartPos(port, positionID, position, orientation);
        }

        void OnReadPlay(int port, string teamName, TeamRole role)
        {
            _server.ReceivedPlay(port, teamName, role);
        }


        /// <summary>
        /// Each Send method formats a command with ServerProtocolHelper and hands it to
        /// SendMessage. It returns once the message is queued, or after SendMessage gives up, which
        /// can be up to 25 seconds later.
        /// </summary>
        public void SendAcknowledge(int receivingID)
        {
            SendMessage(receivingID, ServerProtocolHelper.FormatAcknowledgeCommand());
        }

        public void SendNotAcknowledged(int receivingID)
        {
            SendMessage(receivingID, ServerProtocolHelper.FormatNotAcknowledgedCommand());
        }

        public void SendTeamToClient(int receivingID, int teamCount, int teamNumber)
        {
            SendMessage(receivingID, ServerProtocolHelper.FormatTeamCommand(teamCount, teamNumber));
        }
        /// <summary>
        /// Spectators get the overload of the team command that carries the team name instead of
        /// the team count.
        /// </summary>
        public void SendTeamToSpectator(int receivingID, string teamName, int teamNumber)
        {
            SendMessage(receivingID, ServerProtocolHelper.FormatTeamCommand(teamName, teamNumber));
        }

        public void SendInfo(int receivingID, int roundTime, int sightRadius, int chargeTime, int shootTime,
            int stunTime)
        {
            SendMessage(receivingID, ServerProtocolHelper.FormatInfoCommand(roundTime, sightRadius, chargeTime, shootTime, stunTime));
        }

        public void SendMap(int receivingID, TileType[,] map)
        {
            // Each command in the list is queued on its own, and queue order keeps them in
            // sequence for the client.
            var commands = ServerProtocolHelper.FormatMapCommandList(map);
            foreach (var command in commands)
                SendMessage(receivingID, command);
        }

        public void SendStartPositions(int receivingID, List<StartPositionSet> startList)
        {
            var commands = ServerProtocolHelper.FormatStartPositionCommandList(startList);
            foreach(var command in commands)
                SendMessage(receivingID, command);
        }

        public void SendFalse(int receivingID)
        {
            SendMessage(receivingID, ServerProtocolHelper.FormatFalseCommand());
        }

        public void SendDisqualifiedToClient(int receivingID)
        {
            SendMessage(receivingID, ServerProtocolHelper.FormatDisqualifiedCommand());
        }

        public void SendDisqualifiedToSpectator(int receivingID, int robotCode)
        {
            SendMessage(receivingID, ServerProtocolHelper.FormatDisqualifiedCommand(robotCode));
        }

        public void SendStart(int receivingID, int moveCode)
        {
            SendMessage(receivingID, ServerProtocolHelper.FormatStartCommand(moveCode));
        }

        public void SendGameState(int receivingID, int moveCode, IList<RobotInfo> visibleRobots,
            IList<LaserRange> visibleLasers, IList<ScoreEvent> scores, IList<HitEvent> hits, bool forSpectator = false)
        {
            // forSpectator only changes the formatting; every resulting command is queued in turn.
            var commands = ServerProtocolHelper.FormatGameStateCommandList(moveCode, visibleRobots, visibleLasers, scores, hits, forSpectator);
            foreach(var command in commands)
                SendMessage(receivingID, command);
        }

        public void SendWin(int receivingID, int winningTeam)
        {
            SendMessage(receivingID, ServerProtocolHelper.FormatWinCommand(winningTeam));
        }

        public void SendScore(int receivingID, int scoreTeam1, int scoreTeam2, int scoreTeam3, int scoreTeam4)
        {
            SendMessage(receivingID, ServerProtocolHelper.FormatScoreCommand(scoreTeam1, scoreTeam2, scoreTeam3, scoreTeam4));
        }

        public void SendGameTime(int receivingID, int gameTimeInMs)
        {
            SendMessage(receivingID, ServerProtocolHelper.FormatGameTimeCommand(gameTimeInMs));
        }

        public void SendFirstToScore(int receivingID, int teamNumber, int gameTimeInMs)
        {
            SendMessage(receivingID, ServerProtocolHelper.FormatFirstToScoreCommand(teamNumber, gameTimeInMs));
        }

        public void SendRobotStat(int receivingID, int robotCode, float msgPerMin, int distanceTravelled, int lasersFired, int botsHit, int beenHit)
        {
            SendMessage(receivingID, ServerProtocolHelper.FormatRobotStatCommand(robotCode, msgPerMin, distanceTravelled, lasersFired, botsHit, beenHit));
        }
    }
}
