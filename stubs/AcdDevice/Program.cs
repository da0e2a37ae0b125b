// Stand-in for an ACD device's statistics interface, so that the ACD service can run and be tested
// without a device. It is not a device: it answers the service's requests from a plain text data file
// (format in README.md) and sends that file's events to a subscribed client.
// Usage: mono AcdDevice.exe PORT DATAFILE (listens on 127.0.0.1:PORT, one client at a time).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ACDService.Enums;
using ACDService.Messages;

namespace AcdDevice
{
    class Program
    {
        static readonly object dataLock = new object();
        static List<string> groups = new List<string>();
        static Dictionary<string, string> agentFullNames = new Dictionary<string, string>();
        // group, agent and status of each agent in a group
        static List<string[]> members = new List<string[]>();
        static List<string[]> events = new List<string[]>();
        static int nextEvent = 0;

        static void Main(string[] args)
        {
            foreach (string line in File.ReadAllLines(args[1]))
            {
                string[] fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0 || fields[0].StartsWith("#"))
                    continue;
                switch (fields[0])
                {
                    case "group": groups.Add(fields[1]); break;
                    case "agent": agentFullNames[fields[1]] = string.Join(" ", fields.Skip(2)); break;
                    case "member": members.Add(new[] { fields[1], fields[2], fields[3] }); break;
                    case "event": events.Add(fields.Skip(1).ToArray()); break;
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("Client connected");
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (IOException)
                    {
                    }
                    Console.WriteLine("Client link closed");
                }
            }
        }

        /// <summary>
        /// Answers requests until the client closes the link. Once all four subscriptions are made,
        /// the events are sent on another thread.
        /// </summary>
        static void Serve(NetworkStream stream)
        {
            var subscriptions = new HashSet<ACDMethodID>();
            byte[] headerBytes;
            while ((headerBytes = Read(stream, Wire.HeaderSize)) != null)
            {
                ACDStatMsgHeader header;
                AcdStatMsgHelper.ByteArrayToMsgHeader(headerBytes, out header);
                byte[] body = Read(stream, header.mSize - Wire.HeaderSize);
                if (body == null)
                    return;
                var method = (ACDMethodID)header.mCommandID;
                lock (dataLock)
                {
                    switch (method)
                    {
                        case ACDMethodID.ACD_GROUPS_GET:
                            body = Concat(AcdStatMsgHelper.StructureToByteArray(new ACDGroupsMsg { mGroupCount = IPAddress.HostToNetworkOrder(groups.Count) }),
                                Concat(groups.Select(Wire.Name).ToArray()));
                            break;
                        case ACDMethodID.ACD_AGENTS_GET:
                            ACDAgentsMsg agentsRequest;
                            AcdStatMsgHelper.ByteArrayToACDAgentsMsg(body, out agentsRequest);
                            string[] agents = members.Where(m => m[0] == agentsRequest.mGroupName).Select(m => m[1]).ToArray();
                            body = Concat(AcdStatMsgHelper.StructureToByteArray(new ACDAgentsMsg { mGroupName = agentsRequest.mGroupName, mAgentCount = IPAddress.HostToNetworkOrder(agents.Length) }),
                                Concat(agents.Select(Wire.Name).ToArray()));
                            break;
                        case ACDMethodID.ACD_OVERALL_AGENTS_GET:
                            body = Concat(AcdStatMsgHelper.StructureToByteArray(new ACDAgentsMsg { mGroupName = "", mAgentCount = IPAddress.HostToNetworkOrder(agentFullNames.Count) }),
                                Concat(agentFullNames.Select(a => Concat(Wire.Name(a.Key), Wire.Name(a.Value))).ToArray()));
                            break;
                        case ACDMethodID.ACD_STATUS_GET:
                            ACDStatusMsg statusRequest;
                            AcdStatMsgHelper.ByteArrayToACDStatusMsg(body, out statusRequest);
                            string[] member = members.FirstOrDefault(m => m[0] == statusRequest.mGroup && m[1] == statusRequest.mAgent);
                            statusRequest.mStatus = IPAddress.HostToNetworkOrder(member == null ? 0 : int.Parse(member[2]));
                            body = AcdStatMsgHelper.StructureToByteArray(statusRequest);
                            break;
                        default:
                            // a subscription is confirmed with the request's own body
                            subscriptions.Add(method);
                            if (subscriptions.Count == 4)
                                new Thread(() => SendEvents(stream)) { IsBackground = true }.Start();
                            break;
                    }
                }
                Send(stream, ACDMessageType.ACD_STAT_MSG_RESPONSE, header.mCommandID, header.mTransactionID, body);
            }
        }

        /// <summary>
        /// Sends the events that are not sent yet, each after its pause, and keeps the data in step.
        /// </summary>
        static void SendEvents(NetworkStream stream)
        {
            while (nextEvent < events.Count)
            {
                string[] e = events[nextEvent];
                Thread.Sleep(int.Parse(e[0]));
                ACDEventID eventID;
                byte[] body;
                lock (dataLock)
                {
                    switch (e[1])
                    {
                        case "status":
                            eventID = ACDEventID.ACD_STATUS_NOTIFY;
                            body = AcdStatMsgHelper.StructureToByteArray(new ACDStatNotifyMsg { mGroup = e[2], mAgent = e[3], mStatus = Number(e[4]) });
                            members.RemoveAll(m => m[0] == e[2] && m[1] == e[3]);
                            members.Add(new[] { e[2], e[3], e[4] });
                            break;
                        case "cdr":
                            eventID = ACDEventID.ACD_CDR_NOTIFY;
                            body = AcdStatMsgHelper.StructureToByteArray(new ACDCDRNotifyMsg { mGroup = e[2], mAgentName = e[3], mStartTime = Number(e[4]), mQueueDuration = Number(e[5]),
                                mCallDuration = Number(e[6]), mCaller = e[7], mCallGUID = e[8], mCallState = Number(e[9]), mReason = Number(e[10]) });
                            break;
                        case "call":
                            eventID = ACDEventID.ACD_CALL_NOTIFY;
                            body = AcdStatMsgHelper.StructureToByteArray(new ACDCallNotifyMsg { mGroup = e[2], mAgentName = e[3], mCallID = e[4], mCallState = Number(e[5]),
                                mReason = Number(e[6]), mQueueSize = Number(e[7]) });
                            break;
                        case "groupupdate":
                            eventID = ACDEventID.ACD_GROUP_UPDATE;
                            body = AcdStatMsgHelper.StructureToByteArray(new ACDConfigUpdateMsg { mGroupName = e[2], mAgentName = "", mStatus = Number(e[3]), mAgentFullName = "" });
                            groups.Remove(e[2]);
                            if (e[3] != "0")
                                groups.Add(e[2]);
                            break;
                        case "agentupdate":
                            eventID = ACDEventID.ACD_AGENT_UPDATE;
                            body = AcdStatMsgHelper.StructureToByteArray(new ACDConfigUpdateMsg { mGroupName = e[2], mAgentName = e[3], mStatus = Number(e[4]), mAgentFullName = "" });
                            if (e[4] == "0")
                                members.RemoveAll(m => m[0] == e[2] && m[1] == e[3]);
                            else if (!members.Any(m => m[0] == e[2] && m[1] == e[3]))
                                members.Add(new[] { e[2], e[3], "0" });
                            break;
                        default:
                            eventID = ACDEventID.ACD_OVERALL_AGENT_UPDATE;
                            string fullName = string.Join(" ", e.Skip(4));
                            body = AcdStatMsgHelper.StructureToByteArray(new ACDConfigUpdateMsg { mGroupName = "", mAgentName = e[2], mStatus = Number(e[3]), mAgentFullName = fullName });
                            agentFullNames[e[2]] = fullName;
                            break;
                    }
                }
                try
                {
                    Send(stream, ACDMessageType.ACD_STAT_MSG_EVENT, (short)eventID, 0, body);
                }
                catch (Exception)
                {
                    return;
                }
                Console.WriteLine("Sent event " + string.Join(" ", e.Skip(1)));
                nextEvent++;
            }
        }

        static int Number(string text)
        {
            return IPAddress.HostToNetworkOrder(int.Parse(text));
        }

        static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        /// <summary>
        /// Reads exactly count bytes, or gives null when the link is closed first.
        /// </summary>
        static byte[] Read(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
            }
            return buffer;
        }

        /// <summary>
        /// Writes a header and its body in one piece, all integers big-endian.
        /// </summary>
        static void Send(NetworkStream stream, ACDMessageType type, short command, int transactionID, byte[] body)
        {
            var header = new ACDStatMsgHeader
            {
                mVersion = IPAddress.HostToNetworkOrder(AcdStatMsgHelper.ACD_STAT_VERSION),
                mType = IPAddress.HostToNetworkOrder((short)type),
                mCommandID = IPAddress.HostToNetworkOrder(command),
                mReasonID = IPAddress.HostToNetworkOrder((short)ACDReasonType.ACD_OK),
                mTransactionID = IPAddress.HostToNetworkOrder(transactionID),
                mSize = IPAddress.HostToNetworkOrder(Wire.HeaderSize + body.Length),
                mTimestamp = IPAddress.HostToNetworkOrder((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            };
            byte[] message = Concat(AcdStatMsgHelper.StructureToByteArray(header), body);
            lock (stream)
            {
                stream.Write(message, 0, message.Length);
            }
        }
    }

    static class Wire
    {
        public static readonly int HeaderSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(ACDStatMsgHeader));

        /// <summary>
        /// A name as the device sends it in lists: 16 bytes of NUL-padded ASCII.
        /// </summary>
        public static byte[] Name(string name)
        {
            var bytes = new byte[AcdStatMsgHelper.MAX_AGENT_NAME_LENGTH];
            Encoding.ASCII.GetBytes(name, 0, Math.Min(name.Length, bytes.Length), bytes, 0);
            return bytes;
        }
    }
}
