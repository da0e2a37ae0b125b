/*
 * Keeps one TCP link per ACD endpoint, asks it for its groups, agents and statuses, subscribes to
 * its events, and writes each parsed reply into MySQL tables keyed by the endpoint's address. A
 * collector thread runs CollectDataProc, which starts non-blocking connects, retries after a drop
 * and checks the database; OnConnected sends the requests and posts the first receive. Receives
 * alternate between header and body in one shared buffer: OnRecievedData gathers the bytes,
 * ProcessHeader picks the body size and kind, and ProcessInfo hands the body to a parser that
 * calls the Db methods. Database writes from all instances pass one static writer lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using NLog;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using MySql.Data.MySqlClient;
using System.Data;
using Microsoft.Win32;
using ACDService.Enums;
using ACDService.Messages;

namespace ACDService
{
    /// <summary>
    /// One client per ACD endpoint: it owns a TCP link to the statistics interface and writes what
    /// arrives into MySQL tables keyed by this client's host address.
    /// </summary>
    class AcdClient
    {
        /// <summary>
        /// Shared by every instance and also the object the logging helpers lock on, so log lines
        /// from all clients are written one at a time.
        /// </summary>
        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by every client instance, so all database writes from all clients run one at a
        /// time. A lock that is not acquired within 500 ms throws, and the outer catch blocks log
        /// it and skip that write.
        /// </summary>
        private static ReaderWriterLock queryWriteLock = new ReaderWriterLock();

        /// <summary>
        /// Single receive buffer: every header or body is read in from index 0, so it must be
        /// fully parsed before the next receive is posted. Bodies larger than 4096 bytes are
        /// refused in ProcessHeader.
        /// </summary>
        byte[] dataBuffer = new byte[AcdStatMsgHelper.MAX_ACD_MESSAGE_SIZE];
        
        /// <summary>
        /// connectionState moves from Disconnected to Connecting in ConnectToQuadro, then to
        /// Connected or back to Disconnected in OnConnected. A closed link, a bad body size or
        /// DisconnectFromQuadro set Disconnected again. The collector loop reconnects only on
        /// Disconnected.
        /// </summary>
        internal enum ClientState
        {
            Disconnected,
            Disconnecting, 
            Connecting,
            Connected
        }
        
        /// <summary>
        /// Written from socket callback threads and read by the collector loop without a lock.
        /// </summary>
        public ClientState connectionState = ClientState.Disconnected;

        /// <summary>
        /// Endpoint address as text. It is parsed on each connect and is also the Host value
        /// written as Serv_Name in every row, so rows of different endpoints stay apart and
        /// DbCleanTables removes only this endpoint's data.
        /// </summary>
        string _address;
        /// <summary>
        /// Replaced by each ConnectToQuadro after the previous one is closed. Receives and sends go
        /// through _userState.tcpSocket, which is pointed at the same socket.
        /// </summary>
        Socket _clientsocket;
        /// <summary>
        /// Server, port, user and password are kept only to build connection strings:
        /// CreateDatabase uses them without a database name, CheckDatabaseForFirstTime with acd_db.
        /// </summary>
        string _dbaddress;
        string _dbpassword;
       
        int _dbport;
        string _dbuser;
        int _msgHeaderSize;
       
        int _port;
        /// <summary>
        /// One state object reused for the whole life of the client, across reconnects. It carries
        /// the socket, which part comes next (header, body or bytes to skip), the requested and
        /// received byte counts, and the command, reason, type and timestamp of the last header, so
        /// the body parser can use them.
        /// </summary>
        ReceiverState _userState;
     
        bool isAlive;

        public event EventHandler<EventArgs> Connected;       
        public event EventHandler<DisconnectEventArgs> Disconnected;        

        /// <summary>
        /// Also the registry value name in SetConnectionStatus, so each endpoint keeps its own
        /// entry; for example address A and port 5000 give "ACD (A : 5000)".
        /// </summary>
        public string ConfigurationID
        {
            get
            {
                return string.Format("ACD ({0} : {1})", _address, _port);
            }
        }
        /// <summary>
        /// Static, so clearing it stops the collector loop of every client.
        /// </summary>
        public static bool CollectData { get; set; }        
        /// <summary>
        /// Read by every table and row method when it opens its connection;
        /// CheckDatabaseForFirstTime fills it in with database=acd_db.
        /// </summary>
        public string ConnectionString { get; set; }
        /// <summary>
        /// Last status written to the registry. It starts empty, which no composed status such as
        /// "Y-N" equals, so the first call of SetConnectionStatus goes on to write.
        /// </summary>
        public string ClientStatus { get; set; }
        /// <summary>
        /// "Y" after CheckConnection opens and pings the database, "N" after it fails. It also
        /// gates the first-time setup: only a pass that finds "N" prepares tables and reloads the
        /// data.
        /// </summary>
        public string DbStatus { get; set; }        
        /// <summary>
        /// "Y" while the TCP link is up, "N" otherwise. Combined with DbStatus into the registry
        /// value, for example "Y-N".
        /// </summary>
        public string QuadroStatus { get; set; }        
        internal ClientState NetworkState { get { return connectionState; } }
        public string Host { get { return _address; } }
        public bool IsConnected { get { return connectionState == ClientState.Connected; } }
        public int m_ThreadID { get; set; }
        public Thread CurrentThread { get; set; }

        /// <summary>
        /// Only stores settings and initial statuses; no socket or database connection is opened
        /// until CollectDataProc starts connecting.
        /// </summary>
        public AcdClient(string ipaddress, int port, string dbServer, int dbPort, string dbUser, string dbPassword)
        {
            _address = ipaddress;
            _port = port;
            
            _dbaddress = dbServer;
            _dbport = dbPort;
            _dbuser = dbUser;
            _dbpassword = dbPassword;

            // Starting at "N" means the first successful CheckConnection runs the table setup,
            // clears this host's rows and reloads them from the device.
            DbStatus = "N";
            QuadroStatus = "N";
            ClientStatus = "";
            // Byte size of the marshalled header. It is the receive size for every header read and
            // the offset at which a body starts.
            _msgHeaderSize = Marshal.SizeOf(typeof(ACDStatMsgHeader));
            // Created once here and never replaced by ConnectToQuadro, which only repoints its
            // socket.
            _userState = new ReceiverState();
            connectionState = ClientState.Disconnected;
        }

        
        /// <summary>
        /// Writes the status under HKLM in a value named after ConfigurationID. An unchanged status
        /// returns early, so the registry is only touched on a change. Opening for write needs
        /// rights to HKLM; if opening and creating both fail, the error is only logged.
        /// </summary>
        public static void SetConnectionStatus(AcdClient client, string status)
        {
            // Equal statuses return before any registry access, so the collector loop can call
            // this on every one-second pass.
            if (status == client.ClientStatus)
                return;
            client.LogMessage("Setting client status to " + status);
            client.ClientStatus = status;
            // All clients share this key; only the value inside it is named per endpoint.
            string keyname = @"Software\Daldator Technologies\ACD Service\Configs";
            RegistryKey newsetting = null;
            try
            {
                // Opening for write can throw when the process lacks rights; the outer catch then
                // tries CreateSubKey instead. A null result means the key does not exist yet, and
                // the inner block creates it.
                newsetting = Registry.LocalMachine.OpenSubKey(keyname, true);
                if (newsetting == null)
                {
                    try
                    {
                        newsetting = Registry.LocalMachine.CreateSubKey(keyname);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        client.LogError("SetConnectionStatus1", ex);
                    }
                    catch (Exception ex)
                    {
                        client.LogError("SetConnectionStatus2", ex);
                    }
                }
            }
            catch (Exception)
            {
                try
                {
                    newsetting = Registry.LocalMachine.CreateSubKey(keyname);
                }
                catch (Exception ex)
                {
                    client.LogError("SetConnectionStatus3", ex);
                }
            }

            // Null here when neither opening nor creating worked; the status is then only kept in
            // ClientStatus.
            if (newsetting != null)
            {
                try
                {
                    newsetting.SetValue(client.ConfigurationID, status);
                    newsetting.Close();

                }
                catch (Exception ex)
                {
                    client.LogError("SetConnectionStatus3", ex);
                }

            }
        }
        
        #region -- Network communications -- 

        /// <summary>
        /// Starts a non-blocking connect and returns at once. True means only that the connect was
        /// started; the result arrives in OnConnected.
        /// </summary>
        public bool ConnectToQuadro()
        {                          
            try
            {
                
                // Any previous socket is shut down first so that two live links to the same
                // endpoint never coexist. One that never connected is only closed.
                if ( _clientsocket != null && _clientsocket.Connected)
                {
                    _clientsocket.Shutdown(SocketShutdown.Both);
                    Thread.Sleep(10);
                    _clientsocket.Close();
                }
                else if (_clientsocket != null)
                {
                    _clientsocket.Close();
                }
                // Setting Connecting before the attempt keeps the collector loop from starting a
                // second connect while this one is pending.
                connectionState = ClientState.Connecting;
                // A new socket each time, since a closed Socket object cannot be connected again.
                _clientsocket = new Socket(AddressFamily.InterNetwork,
                    SocketType.Stream, ProtocolType.Tcp);


                // IPAddress.Parse throws on text that is not an IP address; the catch logs it and
                // the method returns false.
                var ipEndPoint = new IPEndPoint(System.Net.IPAddress.Parse(_address), _port);

                // The socket is put in non-blocking mode before BeginConnect; connect completion
                // and receives come back on callbacks rather than on the collector thread.
                _clientsocket.Blocking = false;
                
                // OnConnected gets this state object and checks this socket, so it has to point at
                // the new socket before BeginConnect.
                _userState.tcpSocket = _clientsocket;
                // Bytes that arrive before the connect completes are treated as noise.
                _userState.expectedMsgType = ReceiveMessageType.Ignore;
                // Returns at once; OnConnected runs whether the attempt succeeds or fails.
                _clientsocket.BeginConnect(ipEndPoint, OnConnected, _userState);
                
            }
            catch (Exception ex)
            {
                LogError("ConnectToQuadro", ex);
                return false;            
            }
            return true;
        }

        /// <summary>
        /// Runs on a thread-pool thread. The requests are sent before the first receive is posted,
        /// so the responses wait in the socket buffer until reading starts.
        /// </summary>
        private void OnConnected(IAsyncResult ar)
        {
            // Every connect is started with _userState, so this is the same object the receive
            // path uses.
            ReceiverState state = (ReceiverState)ar.AsyncState;
            try
            {
                
                // A failed connect still completes here; Connected false is how the failure is
                // seen.
                if (state.tcpSocket.Connected)
                {
                    // Connected keeps the collector loop from reconnecting; QuadroStatus "Y" shows
                    // up in the next registry status.
                    connectionState = ClientState.Connected;
                    QuadroStatus = "Y";

                    // Requests go out in this order: group list, full agent list, then config,
                    // CDR, status and call subscriptions. Send results are not checked here; a
                    // failed send is only logged by Send.
                    GetAllGroups();
                    GetAllAgents();
                    
                    SubscribeConfig();
                    SubscribeAllGroupsCDR();
                    // "*" subscribes to every group, and for status to every agent.
                    SubscribeAllGroupsStatus();
                    SubscribeAllGroupsCall();

                    LogMessage("Connected successfully");
                    _clientsocket = state.tcpSocket;
                    _userState.tcpSocket = state.tcpSocket;
                    // The first receive expects a header; the replies to the requests above are
                    // read from this point on.
                    _userState.expectedMsgType = ReceiveMessageType.AcdMessageHeader;
                    // Every message is read in two steps: first exactly one header, then the body
                    // whose size that header gives.
                    SetupRecieveCallback(_userState, _msgHeaderSize, 0);
                }
                else
                {
                    // Only the Disconnected state is set here. The collector loop sees it and
                    // reconnects on its next pass.
                    LOG.Debug("Unable to connect to remote machine", "Connect Failed!");
                    connectionState = ClientState.Disconnected;
                    QuadroStatus = "N";
                }
            }
            catch (Exception ex)
            {
                LogError("OnConnect", ex);
            }                     
        }

        /// <summary>
        /// Completion for every receive. expectedMsgType decides whether the bytes are a header, a
        /// body, or something to skip.
        /// </summary>
        void OnRecievedData(IAsyncResult ar)
        {
            // Every receive is posted with _userState, so this reassigns the same object.
            _userState = (ReceiverState)ar.AsyncState;
            try
            {
                SocketError errorCode;
                // This overload reports socket errors through errorCode instead of throwing and
                // returns 0, so a failed receive takes the same path as a link closed by the peer.
                int nBytesReceived = _userState.tcpSocket.EndReceive(ar, out errorCode);

                // Zero bytes means the peer closed the link. Disconnected then makes the collector
                // loop reconnect.
                if (nBytesReceived > 0)
                {
                    // A receive can return fewer bytes than were asked for. The rest is read in
                    // after them, so the parsers see the whole header or body.
                    _userState.receivedByteCount += nBytesReceived;
                    // Example: a 20-byte header arrives as 12 bytes; receivedByteCount is 12,
                    // below 20, so the next receive asks for 8 bytes at index 12. When both counts
                    // match, the part is complete.
                    if (_userState.receivedByteCount < _userState.expectedByteCount)
                    {
                        _userState.tcpSocket.BeginReceive(dataBuffer, _userState.receivedByteCount,
                            _userState.expectedByteCount - _userState.receivedByteCount, SocketFlags.None,
                            OnRecievedData, _userState);
                        return;
                    }
                    // Once complete, the part is dispatched by what was expected, which the
                    // previous header or the connect decided.
                    if (_userState.expectedMsgType == ReceiveMessageType.AcdMessageHeader)
                    {
                        // ProcessHeader posts the next receive itself, either for the body or for
                        // another header.
                        ProcessHeader(nBytesReceived);
                    }
                    else if (_userState.expectedMsgType == ReceiveMessageType.AcdMessageInfo)
                    {
                        // ProcessInfo parses the body and then posts a receive for the next
                        // header.
                        ProcessInfo();
                    }
                    else
                    {
                        // Reached for Ignore, which marks bytes read only to be dropped, such as a
                        // refused body or bytes that came before the connect completed.
                        if (_userState.expectedMsgType == ReceiveMessageType.Ignore )
                        {
                            LOG.Warn(string.Format("WARNING: IGNORING {0} bytes ", nBytesReceived));                           
                        }
                        // After skipping unknown bytes, parsing starts again from a header
                        // boundary.
                        _userState.expectedMsgType = ReceiveMessageType.AcdMessageHeader;
                        SetupRecieveCallback(_userState, _msgHeaderSize, 0);
                    }
                }
                else //Connection closed
                {
                    LogMessage("*********** Quadro OnDisconnected *************");

                    // The status fields are set before Shutdown and Close, so the link counts as
                    // down even if those calls throw into the catch below.
                    QuadroStatus = "N";               
                    connectionState = ClientState.Disconnected;
                    _userState.tcpSocket.Shutdown(SocketShutdown.Both);
                    _userState.tcpSocket.Close();
                }

            }
            catch (Exception ex)
            {
                LogError("OnRecievedData", ex);
            }
        }

        /// <summary>
        /// Parses the header at the start of dataBuffer, remembers its command, reason, type and
        /// timestamp for the body, and posts the next receive. A body that is not parsed, such as
        /// one with a failure reason or an unknown ID, is read and skipped, so the next read starts
        /// at the following header.
        /// </summary>
        void ProcessHeader(int nBytesReceived)
        {
            ACDStatMsgHeader hdrMsg;
            // The header is read from the start of the buffer, where SetupRecieveCallback placed
            // it.
            AcdStatMsgHelper.ByteArrayToMsgHeader(dataBuffer, out hdrMsg);
            // Default body size when neither message handler changes it; such a body is then read
            // and skipped. Example: mSize 100 and a 20-byte header give 80 bytes to skip.
            int nextExpectedSize = hdrMsg.mSize - _msgHeaderSize;
            int dataOffset = 0;
            // Stored because the body arrives in a later callback, and by then the header bytes in
            // dataBuffer have been overwritten.
            _userState.acdCommand = hdrMsg.mCommandID;
            _userState.acdReason = (ACDReasonType)hdrMsg.mReasonID;
            _userState.acdMsgType = (ACDMessageType)hdrMsg.mType;
            _userState.acdDate = hdrMsg.mTimestamp;
            // Ignore by default; only a branch that accepts the body sets AcdMessageInfo, so any
            // other body is read and dropped.
            _userState.expectedMsgType = ReceiveMessageType.Ignore;
            switch ((ACDMessageType)hdrMsg.mType)
            {
                case ACDMessageType.ACD_STAT_MSG_RESPONSE:
                    nextExpectedSize = ProcessResponseMsg(hdrMsg, nextExpectedSize, ref dataOffset);        
                    break;
                case ACDMessageType.ACD_STAT_MSG_EVENT:
                    nextExpectedSize = ProcessEventMsg(hdrMsg, nextExpectedSize, ref dataOffset);                    
                    break;
                // An unknown type keeps the default size and Ignore, so its body is skipped and
                // the stream stays on a header boundary.
                default:
                    LogError("Invalid message type : " + hdrMsg.mType);
                    break;
            }

            // A body size outside 0..4096, for example from a corrupt or negative mSize, drops the
            // link rather than overrun the buffer.
            if (nextExpectedSize < 0 || nextExpectedSize > dataBuffer.Length)
            {
                LogError("Invalid message size : " + hdrMsg.mSize);
                DisconnectFromQuadro();
                return;
            }
            // A message without a body is followed at once by the next header.
            if (nextExpectedSize == 0)
            {
                _userState.expectedMsgType = ReceiveMessageType.AcdMessageHeader;
                nextExpectedSize = _msgHeaderSize;
            }

            // offset is passed along, but the receive still starts at index 0.
            SetupRecieveCallback(_userState, nextExpectedSize, dataOffset);
        }

        /// <summary>
        /// The body is parsed from dataBuffer while it still holds the data; the next header read
        /// overwrites it.
        /// </summary>
        private void ProcessInfo()
        {
            // The message type saved from the header chooses the parser; a type matching neither
            // case only leads to the next header read.
            switch (_userState.acdMsgType)
            {
                case ACDMessageType.ACD_STAT_MSG_RESPONSE:
                    ProcessResponseInfo();
                    break;
                case ACDMessageType.ACD_STAT_MSG_EVENT:
                    ProcessEventInfo();
                    break;
            }
            // The body has to be parsed before this point, because the header read posted here
            // overwrites the buffer.
            _userState.expectedMsgType = ReceiveMessageType.AcdMessageHeader;
            SetupRecieveCallback(_userState, _msgHeaderSize, 0);
        }

        /// <summary>
        /// Handles the bodies of subscribed events. The timestamp comes from the header, not from
        /// the body.
        /// </summary>
        private void ProcessEventInfo()
        {
            // For event messages the command saved from the header is the event ID.
            ACDEventID eventID = (ACDEventID)_userState.acdCommand;
           
            ACDConfigUpdateMsg configUpdate;
            ACDStatNotifyMsg statNotifyMsg;
            ACDCDRNotifyMsg cdrNotifyMsg;
            ACDCallNotifyMsg callNotifyMsg;

            switch (eventID)
            {
                //subscribed events
                case ACDEventID.ACD_GROUP_UPDATE:
                case ACDEventID.ACD_AGENT_UPDATE:
                case ACDEventID.ACD_OVERALL_AGENT_UPDATE:
                    // The three configuration events share one body layout; which fields are used
                    // depends on the event.
                    AcdStatMsgHelper.ByteArrayToACDConfigUpdateMsg(dataBuffer, out configUpdate);
                    if (eventID == ACDEventID.ACD_GROUP_UPDATE)
                    {
                        // Modifier true overwrites State and counts up Modified on an existing
                        // group. Calls_inQueue is also written, here as 0.
                        DbInsertGroup(this, configUpdate.mGroupName, _userState.acdDate, configUpdate.mStatus, true, 0);                        
                        // Status 0 disables the group. An empty agent name makes the relation
                        // update apply to every agent of that group.
                        if (configUpdate.mStatus == 0)//Groups State is disable
                        {                        
                            DbAgentOnGroupRelation(this, configUpdate.mGroupName, "", _userState.acdDate, configUpdate.mStatus, true);
                        }
                    }
                    else if (eventID == ACDEventID.ACD_OVERALL_AGENT_UPDATE)
                    {
                        // Agent rows keep the full name; modifier true counts each change in
                        // Modified.
                        DbInsertAgent(this, configUpdate.mAgentName, configUpdate.mAgentFullName, 
                            _userState.acdDate, configUpdate.mStatus, true);
                    }
                    else
                    {
                        // The remaining case, ACD_AGENT_UPDATE, upserts one relation row for that
                        // agent and group with the reported status.
                        DbAgentOnGroupRelation(this, configUpdate.mGroupName, configUpdate.mAgentName, _userState.acdDate, configUpdate.mStatus, true);                        
                    }
                    break;

                case ACDEventID.ACD_STATUS_NOTIFY:
                    AcdStatMsgHelper.ByteArrayToACDStatNotifyMsg(dataBuffer, out statNotifyMsg);                    
                    // The finished status interval is logged from the stored row before
                    // DbInsertStatus overwrites that row with the new status.
                    DbRelationStatus(this, statNotifyMsg.mGroup, statNotifyMsg.mAgent, _userState.acdDate, statNotifyMsg.mStatus);
                    // The relation row now holds the new status and time, which the next status
                    // event uses as the start of its interval.
                    if(!DbInsertStatus(this, statNotifyMsg.mGroup, statNotifyMsg.mAgent, _userState.acdDate, statNotifyMsg.mStatus))
                    {
                        break;
                    }
                    
                    break;

                case ACDEventID.ACD_CDR_NOTIFY:
                    AcdStatMsgHelper.ByteArrayToACDCDRNotifyMsg(dataBuffer, out cdrNotifyMsg);
                    // The CDR row takes its time from mStartTime in the body, not the header
                    // timestamp, and does not touch stock_time.
                    if(!DbInsertCDR(this, cdrNotifyMsg.mGroup, cdrNotifyMsg.mAgentName, cdrNotifyMsg.mCaller, 
                        cdrNotifyMsg.mCallGUID, cdrNotifyMsg.mStartTime, cdrNotifyMsg.mCallDuration, 
                        cdrNotifyMsg.mCallState, cdrNotifyMsg.mReason, cdrNotifyMsg.mQueueDuration))
                    {
                        LogError("Failed to write CDR event");
                        break;
                    }
                    
                    break;

                case ACDEventID.ACD_CALL_NOTIFY:
                    AcdStatMsgHelper.ByteArrayToACDCallNotifyMsg(dataBuffer, out callNotifyMsg);
                    // A failed call insert is only logged; the group update below still runs.
                    if(!DbInsertCall(this, callNotifyMsg.mGroup, callNotifyMsg.mAgentName, callNotifyMsg.mCallID, 
                        _userState.acdDate, callNotifyMsg.mCallState, callNotifyMsg.mReason))
                    {
                        LogError(string.Format("Fialed to insert call. Group: {0} Agent: {1}",
                            callNotifyMsg.mGroup, callNotifyMsg.mAgentName));                        
                    }
                    // A call event also refreshes the group's queue length. Without the modifier a
                    // queue update never changes a group's enabled flag or its change counter; State
                    // 1 is used only for a group that is new.
                    if(!DbInsertGroup(this, callNotifyMsg.mGroup, _userState.acdDate, 1, false, callNotifyMsg.mQueueSize))
                    {
                        LogError(string.Format("Fialed to update group. Group: {0} Agent: {1}",
                            callNotifyMsg.mGroup, callNotifyMsg.mAgentName));
                        break;
                    }
                    

                    break;
                
                default:
                    // Any other ID is only logged; its body was already read, so the next header
                    // read stays aligned.
                    LogError("Unusual event ID. " + eventID);
                    break;
            }
        }

        /// <summary>
        /// Decides the body size for an event header. A nonzero reason leaves the body to be
        /// skipped.
        /// </summary>
        private int ProcessEventMsg(ACDStatMsgHeader hdrMsg, int dataSize, ref int offset)
        {
            // Only these six event IDs are accepted; the body size and the Info state are set only
            // when the reason is 0.
            switch ((ACDEventID) hdrMsg.mCommandID)
            {               
                //Subscribed events
                case ACDEventID.ACD_STATUS_NOTIFY:
                case ACDEventID.ACD_CDR_NOTIFY:
                case ACDEventID.ACD_CALL_NOTIFY:
                case ACDEventID.ACD_GROUP_UPDATE:
                case ACDEventID.ACD_AGENT_UPDATE:
                case ACDEventID.ACD_OVERALL_AGENT_UPDATE:
                    if (hdrMsg.mReasonID == 0)
                    {
                        // mSize counts the header too. Example: mSize 100 with a 20-byte header
                        // leaves an 80-byte body.
                        dataSize = hdrMsg.mSize - _msgHeaderSize;
                        // Only stored by the receive setup; the body is always received at index
                        // 0.
                        offset = _msgHeaderSize;
                        _userState.expectedMsgType = ReceiveMessageType.AcdMessageInfo;
                    }
                    else
                    {
                        // The caller's default size and Ignore stay in place, so the failed
                        // event's body is read and dropped.
                        LogMessage(string.Format("ERROR Event {0} failed. Reason. {1}",
                                                 (ACDEventID) hdrMsg.mCommandID,
                                                 (ACDReasonType) hdrMsg.mReasonID));
                    }
                    break;
                default:
                    LogMessage("ERROR Unknown Event. " + hdrMsg.mCommandID);
                    // The body of an unknown event is skipped using the default size.
                    _userState.expectedMsgType = ReceiveMessageType.Ignore;
                    break;
            }
            return dataSize;
        }

        /// <summary>
        /// Bodies of get responses. Lists are laid out as a fixed struct followed by packed 16-byte
        /// NUL-padded ASCII names.
        /// </summary>
        void ProcessResponseInfo()
        {
            // The command saved from the header selects the response layout.
            switch ((ACDMethodID)_userState.acdCommand)
            {
                //status CB
                case ACDMethodID.ACD_STATUS_GET:
                    ACDStatusMsg statusMsg;                    
                    AcdStatMsgHelper.ByteArrayToACDStatusMsg(dataBuffer, out statusMsg);
                    // Unlike a status event, a status response writes no stock_status interval; it
                    // only sets the relation's current status.
                    DbInsertStatus(this, statusMsg.mGroup, statusMsg.mAgent, _userState.acdDate, statusMsg.mStatus);                    
                    break;

                //group CB
                case ACDMethodID.ACD_GROUPS_GET:
                    ACDGroupsMsg groupsMsg;
                    AcdStatMsgHelper.ByteArrayToACDGroupsMsg(dataBuffer, out groupsMsg);
                    // Names start right after the fixed part of the body.
                    int currentOffset = Marshal.SizeOf(groupsMsg);
                    // The buffer length bounds the count, so a large mGroupCount cannot read past
                    // 4096 bytes. Example: 8-byte struct and 4096 bytes allow at most 255 names.
                    for (int i = 0; i < groupsMsg.mGroupCount && currentOffset + AcdStatMsgHelper.MAX_GROUP_NAME_LENGTH <= dataBuffer.Length; i++)
                    {
                        // Each name field has a fixed width; TrimEnd drops only the NUL padding,
                        // so a name that fills the field is kept whole.
                        string group = Encoding.ASCII.GetString(dataBuffer, currentOffset, AcdStatMsgHelper.MAX_GROUP_NAME_LENGTH).TrimEnd(new char[] { '\0' });
                        currentOffset += AcdStatMsgHelper.MAX_GROUP_NAME_LENGTH;
                        // Listed groups are stored as enabled, with modifier true and a queue
                        // length of 0.
                        DbInsertGroup(this, group, _userState.acdDate, 1, true, 0);
                        // Each group found asks for its agents, and each agent response asks for
                        // that agent's status.
                        if (!GetAgentsOfGroup(group))
                        {
                            LogError("Failed to send GetAgentsOfGroup message");
                        }
                    }
                    break;

                //agents CB
                case ACDMethodID.ACD_AGENTS_GET:
                    ACDAgentsMsg agentsMsg;
                    AcdStatMsgHelper.ByteArrayToACDAgentsMsg(dataBuffer, out agentsMsg);
                    int currentPosition = Marshal.SizeOf(agentsMsg);
                    for (int i = 0; i < agentsMsg.mAgentCount && currentPosition + AcdStatMsgHelper.MAX_AGENT_NAME_LENGTH <= dataBuffer.Length; i++)
                    {
                        string agent = Encoding.ASCII.GetString(dataBuffer, currentPosition, AcdStatMsgHelper.MAX_AGENT_NAME_LENGTH).TrimEnd(new char[] { '\0' });
                        currentPosition += AcdStatMsgHelper.MAX_AGENT_NAME_LENGTH;
                        // The status request is sent from this receive callback; its reply is read
                        // only after this body is finished, because the next receive is posted
                        // afterwards.
                        GetAgentStatusInGroup(agentsMsg.mGroupName, agent);
                        // Each listed agent gets an enabled relation row for this group.
                        DbAgentOnGroupRelation(this, agentsMsg.mGroupName, agent, _userState.acdDate, 1, true);
                    }
                    break;

                case ACDMethodID.ACD_OVERALL_AGENTS_GET:
                    ACDAgentsMsg agents_full_names_msg;
                    AcdStatMsgHelper.ByteArrayToACDAgentsMsg(dataBuffer, out agents_full_names_msg);
                    int agent_position = Marshal.SizeOf(agents_full_names_msg);
                    // Each entry is a 16-byte name followed by a 16-byte full name, 32 bytes in
                    // all.
                    for (int i = 0; i < agents_full_names_msg.mAgentCount && agent_position + 32 <= dataBuffer.Length; i++)
                    {
                        string agent = Encoding.ASCII.GetString(dataBuffer, agent_position, AcdStatMsgHelper.MAX_AGENT_NAME_LENGTH).TrimEnd(new char[] { '\0' });
                        agent_position += AcdStatMsgHelper.MAX_AGENT_NAME_LENGTH;

                        string agentsFullName = Encoding.ASCII.GetString(dataBuffer, agent_position, 16).TrimEnd(new char[] { '\0' });
                        agent_position += 16;

                        // Agents from the full list are stored as enabled, with their full names.
                        DbInsertAgent(this, agent, agentsFullName, _userState.acdDate, 1, true);
                    }
                    break;



                
                 //message confirmations
                 case ACDMethodID.ACD_STATUS_SUBSCRIBE:
                 case ACDMethodID.ACD_CONFIG_SUBSCRIBE:
                 case ACDMethodID.ACD_CALL_SUBSCRIBE:
                    break;
                
                case ACDMethodID.ACD_CDR_SUBSCRIBE:
                    break;
                
                // Any other command is only logged; ProcessInfo still posts the next header read.
                default:

                    LogError("Unusual command ID. " + _userState.acdCommand);
                    break;
            }
        }

        /// <summary>
        /// Subscribe responses always take mSize minus header as the body size, even when the
        /// reason is nonzero. A zero-length body sets Ignore, and ProcessHeader then reads the next
        /// header.
        /// </summary>
        private int ProcessResponseMsg(ACDStatMsgHeader hdrMsg, int dataSize, ref int offset)
        {
            ACDMethodID methodID = (ACDMethodID)hdrMsg.mCommandID;
            switch (methodID)
            {                
                //Subscribe response
                case ACDMethodID.ACD_STATUS_SUBSCRIBE:
                case ACDMethodID.ACD_CALL_SUBSCRIBE:
                case ACDMethodID.ACD_CDR_SUBSCRIBE:
                case ACDMethodID.ACD_CONFIG_SUBSCRIBE:
                    // A failed subscribe is only logged.
                    if (hdrMsg.mReasonID != 0)
                    {
                        LogMessage(string.Format("{0} ID={1}. {2}",
                            methodID,
                            hdrMsg.mTransactionID,
                            (ACDReasonType)hdrMsg.mReasonID));
                    }
                    
                        // Example: mSize equal to the header size gives dataSize 0, so no body is
                        // read.
                        dataSize = hdrMsg.mSize - _msgHeaderSize;
                        offset = _msgHeaderSize;
                        _userState.expectedMsgType = dataSize == 0 ? ReceiveMessageType.Ignore : ReceiveMessageType.AcdMessageInfo;
      
                    break;

                //get status response
                case ACDMethodID.ACD_STATUS_GET:
                case ACDMethodID.ACD_GROUPS_GET:
                case ACDMethodID.ACD_AGENTS_GET:
                case ACDMethodID.ACD_OVERALL_AGENTS_GET:
                    // A failed get logs the reason; the default size and Ignore then skip its
                    // body.
                    if (hdrMsg.mReasonID != 0)
                    {
                        LogMessage(string.Format("{0} ID={1}. {2}",
                            methodID,
                            hdrMsg.mTransactionID,
                            (ACDReasonType)hdrMsg.mReasonID));
                    }
                    else
                    {
                        dataSize = hdrMsg.mSize - _msgHeaderSize;
                        offset = _msgHeaderSize;
                        _userState.expectedMsgType = ReceiveMessageType.AcdMessageInfo;
                    }
                    break;

                // An unknown command keeps Ignore and the default size, so its body is skipped.
                default:
                    LogError("Unknown command ID. " + hdrMsg.mCommandID + " Msg: " + (ACDMessageType)hdrMsg.mType);
                    break;
            }
            return dataSize;
        }

        /// <summary>
        /// Marks the link down even if the socket was already closed, so the collector loop
        /// reconnects.
        /// </summary>
        internal void DisconnectFromQuadro()
        {
            try
            {
                // Only a connected socket is shut down and closed; a socket that never connected
                // is left as it is.
                if (_userState.tcpSocket != null && _userState.tcpSocket.Connected)
                {
                    _userState.tcpSocket.Shutdown(SocketShutdown.Both);
                    Thread.Sleep(10);
                    _userState.tcpSocket.Close();
                }
                QuadroStatus = "N";
                connectionState = ClientState.Disconnected;


            }
            catch (Exception ex)
            {
                LogError("DisconnectFromQuadro", ex);
            }
        }

        /// <summary>
        /// offset is not used: data always lands at the start of dataBuffer.
        /// </summary>
        void SetupRecieveCallback(ReceiverState state, int receiveSize, int offset)
        {
            try
            {        
                // Counts start over for each part, so OnRecievedData can tell when exactly
                // receiveSize bytes have arrived.
                state.expectedByteCount = receiveSize;
                state.receivedByteCount = 0;
                // If posting fails, for example on a closed socket, the error is only logged and
                // no receive stays pending on this socket.
                state.tcpSocket.BeginReceive(dataBuffer, 0,
                                             receiveSize, SocketFlags.None,
                                             OnRecievedData, state);
               
                           
            }
            catch (Exception ex)
            {              
                LogError("SetupRecieveCallback", ex);

            }
        }

        /// <summary>
        /// Synchronous send on the socket shared with the receive path. Returns 0 when there is no
        /// connected socket or the send throws.
        /// </summary>
        private int Send(byte[] buffer, int bufSize)
        {
            int sentCount = 0;
            try
            {
                if ( _userState.tcpSocket == null)
                {
                    LogError("Client Socket is null");
                    return 0;
                }
                if (!_userState.tcpSocket.Connected)
                {
                    LogError("Client docket is not connected");
                    return 0;
                }

                // The result is the byte count the socket reports; callers treat any positive
                // count as sent.
                sentCount = _userState.tcpSocket.Send(buffer, 0, 
                    bufSize, SocketFlags.None);                
            }
            catch (Exception ex)
            {
                LogError("SetupRecieveCallback", ex);
            }
            return sentCount;
        }

        #endregion

        #region -- Database -- 

        /// <summary>
        /// Header fields are converted to network byte order. mSize is left in host order here;
        /// callers add the body length and then convert it. The transaction ID is random in 0..999
        /// and is not matched against responses.
        /// </summary>
        private static void InitACDMessage(out ACDStatMsgHeader header, ACDMessageType msgType, ACDMethodID methodID)
        {
            // These fields go out in network byte order; mTimestamp 0 is the same in either order.
            header = new ACDStatMsgHeader
                         {
                             mVersion = IPAddress.HostToNetworkOrder(AcdStatMsgHelper.ACD_STAT_VERSION),
                             mType = IPAddress.HostToNetworkOrder((short)msgType),
                             mCommandID = IPAddress.HostToNetworkOrder((short)methodID),
                             mReasonID = IPAddress.HostToNetworkOrder((short)ACDReasonType.ACD_OK),
                             mTransactionID = IPAddress.HostToNetworkOrder(AcdStatMsgHelper.randObj.Next() % 1000),                             
                             mTimestamp = 0
                         };
            // Starts as the header length alone. Example: a 20-byte header plus a 16-byte body
            // gives 36, then byte-swapped.
            header.mSize = Marshal.SizeOf(header);
        }

        /// <summary>
        /// Adds Agent_FullName to a stock_agents table that lacks it. The writer lock is held so no
        /// insert runs during the ALTER.
        /// </summary>
        private static bool TablesNormalization(AcdClient client)
        {
            client.LogMessage("TablesNormalization");
            bool isNormalizationSucceede = false;
            bool isColumnFound = false;
            try
            {

                // A lock not granted within 500 ms throws straight to the outer catch, so the
                // inner finally, which releases the lock, runs only when the lock is held. The Db
                // methods below follow the same pattern.
                queryWriteLock.AcquireWriterLock(500);
                var connection = new MySqlConnection(client.ConnectionString);
                try
                {

                    // If stock_agents does not exist this throws; the error is logged and false is
                    // returned with nothing changed.
                    var query = new StringBuilder("SHOW COLUMNS FROM stock_agents");                                         
                    var command = new MySqlCommand(query.ToString(), connection);
                    command.CommandTimeout = 10;
                    command.Connection.Open();

                    if (command.Connection.Ping())
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // The first column of SHOW COLUMNS is the column name; the compare
                                // is exact and case sensitive.
                                if (reader.GetString(0) == "Agent_FullName")
                                {
                                    isColumnFound = true;
                                    break;
                                }
                            }
                            reader.Close();
                        }
                    }

                    // True for the found case; when the column is missing it becomes true again
                    // only after the ALTER runs.
                    isNormalizationSucceede = true;

                    //not found. Add new column                    
                    if (!isColumnFound)
                    {
                        isNormalizationSucceede = false;
                        query.Remove(0, query.Length);
                        // The default '' gives existing rows an empty full name, so NOT NULL holds
                        // for them.
                        query.Append("alter table stock_agents add Agent_FullName varchar(64) NOT NULL default ''"
                        + " after Agent_Name");
                        command.CommandText = query.ToString();

                        if (command.Connection.Ping())
                        {
                            command.ExecuteScalar();
                            isNormalizationSucceede = true;
                        }                        
                        
                    }

                }
                catch (MySqlException ex)
                {
                    client.LogError("TablesNormalization", ex);
                }
                catch (Exception ex)
                {
                    client.LogError("TablesNormalization", ex);
                }
                finally
                {
                    // The connection is closed before the lock is released.
                    if (connection.State != ConnectionState.Closed)
                    {
                        connection.Close();
                    }
                    queryWriteLock.ReleaseWriterLock();
                }
            }
            catch (Exception ex)
            {
                client.LogError("Global TablesNormalization", ex);
            }
            return isNormalizationSucceede;
        }

        /// <summary>
        /// Deletes only this host's groups, agents and relations, whether or not the tables before
        /// held rows. A thrown exception is the only path that returns false.
        /// </summary>
        public static bool DbCleanTables(AcdClient client)
        {            
            // Runs without taking the writer lock; CheckConnection calls it while holding that
            // lock.
            var connection = new MySqlConnection(client.ConnectionString);
            bool isCleaningSucceeded = true;
            try
            {
                // Deletes run in order groups, agents, relations with no transaction, so a failure
                // keeps the earlier deletes and skips the rest. stock_status, stock_cdr,
                // stock_calls and stock_time are not cleared.
                string sqlQuery = "DELETE FROM stock_groups WHERE Serv_Name=@host";
                connection.Open();                
                var command = new MySqlCommand(sqlQuery, connection);                
                command.Parameters.AddWithValue("@host", client.Host);
                command.ExecuteNonQuery();
                sqlQuery = "DELETE FROM stock_agents WHERE Serv_Name=@host";
                command.CommandText = sqlQuery;
                command.ExecuteNonQuery();
                sqlQuery = "DELETE FROM stock_relations WHERE Serv_Name=@host";
                command.CommandText = sqlQuery;
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LOG.Error("DbCleanTables: " + ex.Message);
                isCleaningSucceeded = false;
            }
            finally
            {
                if (connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }
            }
            return isCleaningSucceeded;
        }

        /// <summary>
        /// Creates the database, then the tables in order. A failed step drops only the table it
        /// was building and stops. ConnectionString is first set here, before acd_db is created, so
        /// that CheckConnection can reach acd_db once the server is up even if this call fails.
        /// </summary>
        internal static bool CheckDatabaseForFirstTime(AcdClient client)
        {
            // Every later table step connects through this string, so it is set before any of
            // them.
            client.ConnectionString = string.Format("server={0};port={1};uid={2};pwd={3};database=acd_db",
                client._dbaddress, client._dbport, client._dbuser, client._dbpassword);

            //  1) database
            if (!CreateDatabase(client))
            {
                client.LogError("Failed to create database");
                return false;
            }

            

            // 2) groups table
            if (!TableGroups(client))
            {
                // Tables built by earlier steps are kept.
                DeleteTable(client, "stock_groups");
                client.LogError("Failed to create group table");
                return false;
            }
            // 3) agents table
            if (!TableAgents(client))
            {
                DeleteTable(client, "stock_agents");
                client.LogError("Failed to create agents table");
                return false;
            }
            // 4) realtions table
            if (!TableRelations(client))
            {
                DeleteTable(client, "stock_relations");
                client.LogError("Failed to create realtion table");
                return false;
            }
            // 5) status table
            if (!TableStatus(client))
            {
                DeleteTable(client, "stock_status");
                client.LogError("Failed to create status table");
                return false;
            }
            // 6) cdr table
            if (!TableCDR(client))
            {
                DeleteTable(client, "stock_cdr");
                client.LogError("Failed to create cdr table");
                return false;
            }
            // 7) calls table
            if (!TableCalls(client))
            {
                DeleteTable(client, "stock_calls");
                client.LogError("Failed to create calls table");
                return false;
            }
            // 8) time table
            if (!TableTime(client))
            {
                DeleteTable(client, "stock_time");
                client.LogError("Failed to create time table");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the CREATE statement ran without error; an existing acd_db counts
        /// as success.
        /// </summary>
        static bool CreateDatabase(AcdClient client)
        {
            // No database is named, because acd_db may not exist yet.
            var conString = string.Format("server={0};port={1};uid={2};pwd={3}", client._dbaddress, client._dbport, client._dbuser, client._dbpassword);
            var connection = new MySqlConnection(conString);
            bool retVal = false;
            try
            {
                var query = new StringBuilder("CREATE DATABASE IF NOT EXISTS acd_db");
                connection.Open();
                var command = new MySqlCommand(query.ToString(), connection);
                command.ExecuteNonQuery();
                retVal = true;
            }
            catch (Exception ex)
            {
                LOG.Error("CreateDatabase: " + ex.Message);
            }
            finally
            {
                if (connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }
            }
            return retVal;
        }

        /// <summary>
        /// An empty agentname updates every relation row of the group. Otherwise it upserts one row
        /// keyed on host, group and agent. The time difference is then written, and that result
        /// replaces the query's result.
        /// </summary>
        static bool DbAgentOnGroupRelation(AcdClient client ,string groupname, string agentname, int timestamp, int status, bool modifier)
        {
            bool isQuerySucceed = false;
            try
            {
                queryWriteLock.AcquireWriterLock(500);
                try
                {

                    var query = new StringBuilder();

                    // Empty name: every relation row of the group gets the new time and State, and
                    // Modified is counted up in the same statement.
                    if (string.IsNullOrEmpty(agentname))
                    {
                        // Timestamp and status are ints, so formatting them into the SQL cannot
                        // inject text; the names go in as parameters.
                        query.AppendFormat("UPDATE stock_relations SET Timestamp={0}, ", timestamp);
                        query.AppendFormat("State={0}, Modified=Modified+1 WHERE ", status);
                        query.Append("Serv_Name=@host AND Group_Name=@group;");
                    }
                    else
                    {
                        // A new row starts with Modified 1; a duplicate key keeps the row and
                        // overwrites only Timestamp and State.
                        query.Append("insert into stock_relations ( Serv_Name, Group_Name, Agent_Name, Timestamp, State, Modified ) values ( ");
                        query.Append("@host, ");
                        query.Append("@group, ");
                        query.Append("@agent, ");
                        query.AppendFormat("{0}, ", timestamp);
                        query.AppendFormat("{0}, 1 ", status);
                        query.AppendFormat(") ON DUPLICATE KEY UPDATE Timestamp={0}, State={1}", timestamp, status);
                    }

                    //modify?
                    if (modifier && !string.IsNullOrEmpty(agentname))
                    {
                        // Appended to the upsert's duplicate-key clause only: the UPDATE's SET list
                        // already counts the change.
                        query.Append(", Modified=Modified+1");
                    }

                    using (var connection = new MySqlConnection(client.ConnectionString))
                    {
                        var command = new MySqlCommand(query.ToString(), connection);
                        command.Parameters.AddWithValue("@host", client.Host);
                        command.Parameters.AddWithValue("@group", groupname);
                        command.Parameters.AddWithValue("@agent", agentname);
                        command.CommandTimeout = 10;
                        command.Connection.Open();
                        // A failed ping leaves the result false without running the query.
                        if (command.Connection.Ping())
                        {
                            // MySQL counts an upserted update as 2 affected rows and an unchanged
                            // one as 0, so a duplicate with identical values reports false.
                            isQuerySucceed = command.ExecuteNonQuery() > 0;
                        }
                    }

                }
                catch (MySqlException ex)
                {
                    client.LogError("DbAgentOnGroupRelation", ex);
                }
                catch (Exception ex)
                {
                    client.LogError("DbAgentOnGroupRelation", ex);
                }
                finally
                {
                    queryWriteLock.ReleaseWriterLock();
                }
            }
            catch (Exception ex)
            {
                client.LogError("Global DbAgentOnGroupRelation", ex);
            }

            // A zero timestamp, as in startup lists without a time, skips the clock-offset update.
            if (timestamp != 0)
            {
                isQuerySucceed = DbInsertUpdateTime(client, timestamp);
            }

            return isQuerySucceed;

        }        

        /// <summary>
        /// Upsert keyed on host and agent name. A new row starts with Modified 1; a duplicate
        /// overwrites Timestamp, Agent_FullName and State and, with modifier, counts up Modified. A
        /// nonzero timestamp then replaces the result with that of DbInsertUpdateTime.
        /// </summary>
        static bool DbInsertAgent(AcdClient client, string agentName, string agentFullname, int timestamp, int state, bool modifier)
        {
            bool isQuerySucceed = false;
            try
            {
                queryWriteLock.AcquireWriterLock(500);
                try
                {

                    var query = new StringBuilder("insert into stock_agents ( Serv_Name, Agent_Name, Agent_FullName, Timestamp, State, Modified ) values ( ");
                    query.Append("@host, ");
                    query.Append("@agent, ");
                    query.Append("@fullName, ");
                    query.AppendFormat("{0}, ", timestamp);
                    // Example: state 1 and timestamp 500 append "1, 1 ) ON DUPLICATE KEY UPDATE
                    // Timestamp=500".
                    query.AppendFormat("{0}, 1 ) ON DUPLICATE KEY UPDATE Timestamp={1}", state, timestamp);
                    query.Append(", Agent_FullName=@fullName");
                    query.AppendFormat(", State={0}", state);
                    if (modifier)
                    {
                        query.Append(", Modified=Modified+1");
                    }

                    using (var connection = new MySqlConnection(client.ConnectionString))
                    {
                        var command = new MySqlCommand(query.ToString(), connection);
                        command.Parameters.AddWithValue("@host", client.Host);
                        command.Parameters.AddWithValue("@agent", agentName);
                        command.Parameters.AddWithValue("@fullName", agentFullname);
                        command.CommandTimeout = 10;
                        command.Connection.Open();

                        if (command.Connection.Ping())
                        {
                            isQuerySucceed = command.ExecuteNonQuery() > 0;
                        }
                    }


                }
                catch (MySqlException ex)
                {
                    client.LogError("DbInsertAgent", ex);
                }
                catch (Exception ex)
                {
                    client.LogError("DbInsertAgent", ex);
                }
                finally
                {
                    queryWriteLock.ReleaseWriterLock();
                }
            }
            catch (Exception ex)
            {
                client.LogError("Global DbInsertAgent", ex);
            }

            if (timestamp != 0)
            {
                isQuerySucceed = DbInsertUpdateTime(client, timestamp);
            }

            return isQuerySucceed;
        }

        /// <summary>
        /// Plain insert with no unique key: every call event adds a new row.
        /// </summary>
        static bool DbInsertCall(AcdClient client, string  groupname, string  agentname, string callid, 
            int  timestamp, int  state, int  reason)
        {
            bool isQuerySucceed = false;
            try
            {
                queryWriteLock.AcquireWriterLock(500);
                try
                {

                    // Text values go in as parameters; the numeric time, state and reason are
                    // formatted into the SQL.
                    var query = new StringBuilder("insert into stock_calls ( Serv_Name, Group_Name, Agent_Name, Timestamp, Call_ID, Call_State, Close_Reason ) values (");
                    query.Append("@host, ");
                    query.Append("@group, ");
                    query.Append("@agent, ");
                    query.AppendFormat("{0}, ", timestamp);
                    query.Append("@callid, ");
                    query.AppendFormat("{0}, ", state );
                    query.AppendFormat("{0}) ", reason );

                    using (var connection = new MySqlConnection(client.ConnectionString))
                    {
                        var command = new MySqlCommand(query.ToString(), connection);
                        command.Parameters.AddWithValue("@host", client.Host);
                        command.Parameters.AddWithValue("@group", groupname);
                        command.Parameters.AddWithValue("@agent", agentname);
                        command.Parameters.AddWithValue("@callid", callid);
                        command.CommandTimeout = 10;
                        command.Connection.Open();

                        if (command.Connection.Ping())
                        {
                            isQuerySucceed = command.ExecuteNonQuery() > 0;
                        }
                    }


                }
                catch (MySqlException ex)
                {
                    client.LogError("DbInsertCall", ex);
                }
                catch (Exception ex)
                {
                    client.LogError("DbInsertCall", ex);
                }                
                finally
                {
                    queryWriteLock.ReleaseWriterLock();
                }
            }
            catch (Exception ex)
            {
                client.LogError("Global DbInsertCall", ex);
            }

            // No stock_time update is made here, unlike the group, agent and relation writers.
            return isQuerySucceed;
        }

        /// <summary>
        /// Plain insert: each CDR event adds one row, with the start time stored in Timestamp.
        /// </summary>
        static bool DbInsertCDR(AcdClient client, string mGroup, string mAgentName, string mCaller, 
            string mCallGuid, int mStartTime, int mCallDuration, int mCallState, int mReason, int mQueueDuration)
        {
            bool isQuerySucceed = false;
            try 
            {
                queryWriteLock.AcquireWriterLock(500);
                try
                {

                    // Caller_Usur receives the caller field and Timestamp the call start time;
                    // queue and call durations are stored as given.
                    var query = new StringBuilder("insert into stock_cdr ( Serv_Name, Group_Name, Agent_Name, Timestamp, Call_Dur, Caller_Usur, Call_GUID, Call_State, Close_Reason, Queue_Dur ) values (");
                    query.Append("@host, ");
                    query.Append("@group, ");
                    query.Append("@agent, ");
                    query.AppendFormat("{0}, ", mStartTime);
                    query.AppendFormat("{0}, ", mCallDuration);
                    query.Append("@caller, ");
                    query.Append("@guid, ");
                    query.AppendFormat("{0}, ", mCallState );
                    query.AppendFormat("{0}, ", mReason );
                    query.AppendFormat("{0} ) ", mQueueDuration );

                    using (var connection = new MySqlConnection(client.ConnectionString))
                    {
                        var command = new MySqlCommand(query.ToString(), connection);
                        command.Parameters.AddWithValue("@host", client.Host);
                        command.Parameters.AddWithValue("@group", mGroup);
                        command.Parameters.AddWithValue("@agent", mAgentName);
                        command.Parameters.AddWithValue("@caller", mCaller);
                        command.Parameters.AddWithValue("@guid", mCallGuid);
                        command.CommandTimeout = 10;
                        command.Connection.Open();

                        if (command.Connection.Ping())
                        {
                            isQuerySucceed = command.ExecuteNonQuery() > 0;
                        }
                    }

                }
                catch (MySqlException ex)
                {
                    client.LogError("DbInsertCDR", ex);
                }
                catch (Exception ex)
                {
                    client.LogError("DbInsertCDR", ex);
                }                
                finally
                {
                    queryWriteLock.ReleaseWriterLock();
                }
            }
            catch (Exception ex)
            {
                client.LogError("Global DbInsertCDR", ex);
            }

            return isQuerySucceed;
        }
        
        /// <summary>
        /// Upsert keyed on host and group. Calls_inQueue is overwritten on every update.
        /// </summary>
        static bool DbInsertGroup(AcdClient client, string groupName, int timestamp, int state, bool modifier, int callsInQueue)
        {
            bool isQuerySucceed = false;
            try
            {
                queryWriteLock.AcquireWriterLock(500);
                try
                {

                    // A new group stores the given state and starts with Modified 1.
                    var query = new StringBuilder("insert into stock_groups ( Serv_Name, Group_Name, Timestamp, State, Modified, Calls_inQueue ) values ( ");

                    query.Append("@host, ");
                    query.Append("@group, ");
                    query.AppendFormat("{0}, ", timestamp);
                    query.AppendFormat("{0}, ", state);
                    query.Append("1, ");
                    // Example: state 1, timestamp 700, queue 3 and no modifier give values (host,
                    // group, 700, 1, 1, 3) and an update of Timestamp=700, Calls_inQueue=3.
                    query.AppendFormat("{0} ) ON DUPLICATE KEY UPDATE Timestamp=", callsInQueue);
                    query.AppendFormat("{0}", timestamp);

                    //modify? Only a change sets the State of an existing group.
                    if (modifier)
                    {
                        // Modifier true also overwrites State and counts the change.
                        query.AppendFormat(", State={0}, Modified=Modified+1", state);
                    }

                    query.AppendFormat(", Calls_inQueue={0}", callsInQueue);

                    using (var connection = new MySqlConnection(client.ConnectionString))
                    {
                        var command = new MySqlCommand(query.ToString(), connection);
                        command.Parameters.AddWithValue("@host", client.Host);
                        command.Parameters.AddWithValue("@group", groupName);
                        command.CommandTimeout = 10;
                        command.Connection.Open();

                        if (command.Connection.Ping())
                        {
                            isQuerySucceed = command.ExecuteNonQuery() > 0;
                        }
                    }


                }
                catch (MySqlException ex)
                {
                    client.LogError("DbInsertGroup",  ex);
                }
                catch (Exception ex)
                {
                    client.LogError("DbInsertGroup",  ex);
                }                
                finally
                {
                    queryWriteLock.ReleaseWriterLock();
                }
            }
            catch (Exception ex)
            {
                client.LogError("Global DbInsertGroup", ex);
            }

            // A nonzero timestamp makes the result that of DbInsertUpdateTime instead of the
            // upsert.
            if (timestamp != 0)
            {
                isQuerySucceed = DbInsertUpdateTime(client, timestamp);
            }

            return isQuerySucceed;
        }

        /// <summary>
        /// Writes only Status and Timestamp, so State and Modified of an existing row are kept. A
        /// new row leaves them NULL.
        /// </summary>
        static bool DbInsertStatus(AcdClient client, string groupname, string agentname, int timestamp, int status)
        {
            bool isQuerySucceed = false;
            try
            {
                queryWriteLock.AcquireWriterLock(500);
                try
                {
                    // A row created here has no State, so DbRelationStatus, which reads only
                    // State=1 rows, does not see it until a relation upsert sets State.
                    var query = new StringBuilder("insert into stock_relations ( Serv_Name, Group_Name, Agent_Name, Timestamp, Status ) values ( ");

                    query.Append("@host, ");
                    query.Append("@group, ");
                    query.Append("@agent, ");
                    query.AppendFormat("{0}, ", timestamp);
                    query.AppendFormat("{0} ", status);
                    query.AppendFormat(") ON DUPLICATE KEY UPDATE Status={0}", status);
                    query.AppendFormat(", Timestamp={0}", timestamp);


                    using (var connection = new MySqlConnection(client.ConnectionString))
                    {
                        var command = new MySqlCommand(query.ToString(), connection);
                        command.Parameters.AddWithValue("@host", client.Host);
                        command.Parameters.AddWithValue("@group", groupname);
                        command.Parameters.AddWithValue("@agent", agentname);

                        command.CommandTimeout = 10;
                        command.Connection.Open();

                        if (command.Connection.Ping())
                        {
                            isQuerySucceed = command.ExecuteNonQuery() > 0;
                        }
                    }

                }
                catch (MySqlException ex)
                {
                    client.LogError("DbInsertStatus",  ex);
                }
                catch (Exception ex)
                {
                    client.LogError("DbInsertStatus",  ex);
                }                
                finally
                {
                    queryWriteLock.ReleaseWriterLock();
                }
            }
            catch (Exception ex)
            {
                client.LogError("Global DbInsertStatus", ex);
            }

            // No stock_time update is made here; the status event path updates it through
            // DbRelationStatus.
            return isQuerySucceed;
        }

        /// <summary>
        /// Stores the server clock minus the device timestamp for this host. Example: server 1000,
        /// device 990 gives 10.
        /// </summary>
        static bool DbInsertUpdateTime(AcdClient client, int timestamp)
        {
            bool isQuerySucceed = false;
            try
            {
            queryWriteLock.AcquireWriterLock(500);
                try
                {
                    var query = new StringBuilder("insert into stock_time ( Serv_Name, TimeDiff ) values ( ");

                    query.Append("@host, ");
                    // Both the insert and the update use the database server's clock, so the
                    // stored difference does not depend on this machine's clock.
                    query.AppendFormat("Unix_timestamp(Now())-{0}) ON DUPLICATE KEY UPDATE TimeDiff=Unix_timestamp(Now())-{0}", timestamp);

                    using (var connection = new MySqlConnection(client.ConnectionString))
                    {
                        var command = new MySqlCommand(query.ToString(), connection);
                        command.Parameters.AddWithValue("@host", client.Host);

                        command.CommandTimeout = 10;
                        command.Connection.Open();

                        if (command.Connection.Ping())
                        {
                            isQuerySucceed = command.ExecuteNonQuery() > 0;
                        }
                    }

                }
                catch (MySqlException ex)
                {
                    client.LogError("DbInsertUpdateTime",  ex);
                }
                catch (Exception ex)
                {
                    client.LogError("DbInsertUpdateTime",  ex);
                }                
                finally
                {
                    queryWriteLock.ReleaseWriterLock();
                }
            }
            catch (Exception ex)
            {
                client.LogError("Global DbInsertUpdateTime", ex);
            }

            return isQuerySucceed;
        }

        /// <summary>
        /// Closes the previous status interval into stock_status. It reads the current enabled
        /// relation and logs the old status from the stored time to the new one. It does not change
        /// stock_relations.
        /// </summary>
        static bool DbRelationStatus(AcdClient client, string groupname, string agentname, int timestamp, int status)
        {
            bool isQuerySucceed = false;
            bool foundRow = false;
            // When no row exists these defaults make the logged interval zero-length, carrying the
            // new status.
            int prevTimestamp = timestamp;
            int prevStatus = status;
            try
            {
                queryWriteLock.AcquireWriterLock(500);
                try
                {

                    var query = new StringBuilder();

                    //fetch data
                    query.Append("SELECT Timestamp, Status FROM stock_relations WHERE ");
                    query.Append("Serv_Name=@host AND ");
                    query.Append("Group_Name=@group AND ");
                    // Only an enabled relation (State 1) is read; a disabled or never-enabled row
                    // behaves as not found.
                    query.Append("Agent_Name=@agent AND State=1");

                    using (var connection = new MySqlConnection(client.ConnectionString))
                    {
                        var command = new MySqlCommand(query.ToString(), connection);
                        command.Parameters.AddWithValue("@host", client.Host);
                        command.Parameters.AddWithValue("@group", groupname);
                        command.Parameters.AddWithValue("@agent", agentname);

                        command.CommandTimeout = 10;
                        command.Connection.Open();

                        if (command.Connection.Ping())
                        {
                            using (var reader = command.ExecuteReader())
                            {
                                // The unique key allows at most one matching row, so only the
                                // first is read.
                                if (reader.HasRows)
                                {
                                    reader.Read();
                                    // A row whose Timestamp or Status is NULL is treated as not
                                    // found, so the defaults stay.
                                    if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                                    {
                                        prevTimestamp = reader.GetInt32(0);
                                        prevStatus = reader.GetInt32(1);
                                        foundRow = true;
                                    }
                                }
                            }

                            //found status or timestamp differ, update
                            if ((prevStatus != status && prevTimestamp < timestamp && foundRow) || !foundRow)
                            {
                                client.LogMessage(string.Format("Updateing status {0} {1} {2}", groupname, agentname, prevStatus));
                                query.Remove(0, query.Length);
                                query.Append("insert into stock_status ( Serv_Name, Group_Name, Agent_Name, TimeStart, TimeEnd, Status ) values ( ");
                                query.Append("@host, ");
                                query.Append("@group, ");
                                query.Append("@agent, ");
                                // The numbers are quoted; MySQL converts the strings for the
                                // integer columns.
                                query.AppendFormat("'{0}', ", prevTimestamp);
                                query.AppendFormat("'{0}', ", timestamp);
                                query.AppendFormat("'{0}') ", prevStatus); 
                                command.CommandText = query.ToString();
                                // Runs on the same open connection after the reader has been
                                // disposed.
                                command.ExecuteScalar();
                                isQuerySucceed = true;
                            }
                        }
                    }
                }
                catch (MySqlException ex)
                {
                    client.LogError("DbRelationStatus",  ex);
                }
                catch (Exception ex)
                {
                    client.LogError("DbRelationStatus",  ex);
                }
                finally
                {
                    queryWriteLock.ReleaseWriterLock();
                }
            }
            catch (Exception ex)
            {
                client.LogError("Global DbRelationStatus", ex);
            }

            // The time update runs only when an interval was written.
            return isQuerySucceed && DbInsertUpdateTime(client, timestamp);
        }        

        private static void DeleteTable(AcdClient client, string tablename)
        {
            var connection = new MySqlConnection(client.ConnectionString);
            
            try
            {
                // The name is concatenated into the SQL; the callers pass only fixed table names.
                string sqlQuery = "drop table " + tablename;
                connection.Open();                
                var command = new MySqlCommand(sqlQuery, connection);                
                command.ExecuteNonQuery();
                                                   
            }
            catch (Exception ex)
            {
                LOG.Error("DeleteTable: " + ex.Message);
            }
            finally
            {
                if (connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }
            }

            return;
        }


        /// <summary>
        /// The unique key on host and agent is what makes ON DUPLICATE KEY updates work in
        /// DbInsertAgent.
        /// </summary>
        static bool TableAgents(AcdClient client)
        {            
            var connection = new MySqlConnection(client.ConnectionString);
            bool retVal = false;
            try
            {
                string sqlQuery = @"create table IF NOT EXISTS stock_agents (
                UNIQUE KEY `UN_KEY` (`Serv_Name`,`Agent_Name`),
                ID int(11) auto_increment NOT NULL primary key,
                Serv_Name varchar(64),
                Agent_Name varchar(64),
                Agent_FullName varchar(64),
                Timestamp int(32) UNSIGNED,
                State tinyint(1) NULL,
                Modified int(32) UNSIGNED NULL)";

                connection.Open();
                var command = new MySqlCommand(sqlQuery, connection);
                command.ExecuteNonQuery();
                retVal = true;
            }
            catch (Exception ex)
            {
                LOG.Error("TableAgents: " + ex.Message);
            }
            finally
            {
                if (connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }
            }
            return retVal;
        }

        static bool TableCalls(AcdClient client)
        {            
            var connection = new MySqlConnection(client.ConnectionString);
            bool retVal = false;
            try
            {

                // No unique key: each call event becomes a new row.
                string sqlQuery = @"create table IF NOT EXISTS stock_calls (
                ID int(11) auto_increment NOT NULL primary key,
                Serv_Name varchar(64),
                Group_Name varchar(64),
                Agent_Name varchar(64),
                Timestamp int(32) UNSIGNED,
                Call_ID varchar(64),
                Call_State int(32),
                Close_Reason int(32) )";
                
                connection.Open();
                var command = new MySqlCommand(sqlQuery, connection);
                command.ExecuteNonQuery();
                retVal = true;
            }
            catch (Exception ex)
            {
                LOG.Error("TableCalls: " + ex.Message);
            }
            finally
            {
                if (connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }
            }
            return retVal;
        }

        static bool TableCDR(AcdClient client)
        {            
            var connection = new MySqlConnection(client.ConnectionString);
            bool retVal = false;
            try
            {
                // No unique key: each CDR is appended.
                string sqlQuery = @"create table IF NOT EXISTS stock_cdr (
	                    ID int(11) auto_increment NOT NULL primary key,
	                    Serv_Name varchar(64),
	                    Group_Name varchar(64),
	                    Agent_Name varchar(64),
	                    Timestamp int(32) UNSIGNED,
	                    Call_Dur int(32),
	                    Caller_Usur varchar(64),
	                    Call_GUID varchar(64),
	                    Call_State int(32),
	                    Close_Reason int(32),
	                    Queue_Dur int(32) )";

                
                connection.Open();
                var command = new MySqlCommand(sqlQuery, connection);
                command.ExecuteNonQuery();
                retVal = true;
            }
            catch (Exception ex)
            {
                LOG.Error("TableCDR: " + ex.Message);
            }
            finally
            {
                if (connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }
            }
            return retVal;
        }

        static bool TableGroups(AcdClient client)
        {            
            var connection = new MySqlConnection(client.ConnectionString);
            bool retVal = false;
            try
            {
                // The unique key on host and group lets DbInsertGroup upsert one row per group.
                string sqlQuery = @"CREATE TABLE IF NOT EXISTS stock_groups (
                UNIQUE KEY `UN_KEY` (`Serv_Name`,`Group_Name`),
                ID int(11) auto_increment NOT NULL primary key,
                Serv_Name varchar(64),
                Group_Name varchar(64),
                Timestamp int(32) UNSIGNED,
                State tinyint(1) NULL,
                Modified int(32) UNSIGNED NULL,
                Calls_inQueue int(32) NULL )";


                connection.Open();
                var command = new MySqlCommand(sqlQuery, connection);
                command.ExecuteNonQuery();
                retVal = true;
            }
            catch (Exception ex)
            {
                LOG.Error("TableGroups: " + ex.Message);
            }
            finally
            {
                if (connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }
            }
            return retVal;
        }
        
        static bool TableRelations(AcdClient client)
        {            
            var connection = new MySqlConnection(client.ConnectionString);
            bool retVal = false;
            try
            {
                // The unique key covers host, group and agent, so each agent has one row per
                // group.
                string sqlQuery = @"create table IF NOT EXISTS stock_relations (
                    UNIQUE KEY `UN_KEY` (`Serv_Name`,`Group_Name`,`Agent_Name`),
                    ID int(11) auto_increment NOT NULL primary key,
                    Serv_Name varchar(64),
                    Group_Name varchar(64),
                    Agent_Name varchar(64),
                    Timestamp int(32) UNSIGNED,
                    State tinyint(1) NULL,
                    Modified int(32) UNSIGNED NULL,
                    Status int(32) )";

                
                connection.Open();
                var command = new MySqlCommand(sqlQuery, connection);
                command.ExecuteNonQuery();
                retVal = true;
            }
            catch (Exception ex)
            {
                LOG.Error("TableRelations: " + ex.Message);
            }
            finally
            {
                if (connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }
            }
            return retVal;
        }

        static bool TableStatus(AcdClient client)
        {           
            var connection = new MySqlConnection(client.ConnectionString);
            bool retVal = false;
            try
            {
                // No unique key: each closed interval is appended, told apart only by the auto ID.
                string sqlQuery = @"create table IF NOT EXISTS stock_status (
                    ID int(11) auto_increment NOT NULL primary key,
                    Serv_Name varchar(64),
                    Group_Name varchar(64),
                    Agent_Name varchar(64),
                    TimeStart int(32) UNSIGNED,
                    TimeEnd int(32) UNSIGNED,
                    Status int(32) )";

                connection.Open();
                var command = new MySqlCommand(sqlQuery, connection);
                command.ExecuteNonQuery();
                retVal = true;
            }
            catch (Exception ex)
            {
                LOG.Error("TableStatus: " + ex.Message);
            }
            finally
            {
                if (connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }
            }
            return retVal;
        }

        static bool TableTime(AcdClient client)
        {           
            var connection = new MySqlConnection(client.ConnectionString);
            bool retVal = false;
            try
            {
                // One row per host, so the time difference is overwritten, not appended.
                string sqlQuery = @"create table IF NOT EXISTS stock_time (UNIQUE KEY `UN_KEY` 
                    (`Serv_Name`), ID int(11) auto_increment NOT NULL primary key, 
                    Serv_Name varchar(64), TimeDiff int(32) )";

                connection.Open();
                var command = new MySqlCommand(sqlQuery, connection);
                command.ExecuteNonQuery();
                retVal = true;
            }
            catch (Exception ex)
            {
                LOG.Error("TableTime: " + ex.Message);
            }
            finally
            {
                if (connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }
            }
            return retVal;
        }
        #endregion

        #region -- Operations --

        /// <summary>
        /// Collector thread body, one per client. It runs until CollectData is cleared and handles
        /// reconnects, periodic database checks and the registry status.
        /// </summary>
        internal static void CollectDataProc(Object obj)
        {            
            // Started with the client as its parameter; anything else ends the thread at once.
            var client = obj as AcdClient;
            if (client == null)
            {
                return;
            }

           

            client.LogMessage("Thread started: ");

            // The first connect happens before the loop; its Connecting state keeps the loop from
            // starting another until OnConnected reports the result.
            if (!client.ConnectToQuadro())
            {
                client.LogError("Failed to connect to device");
            }            
                       
            // mSec is the sleep after each pass; rconCounter counts passes toward the next
            // database check.
            int mSec = 1000;
            int rconCounter = 0;

            // CollectData is static and read without a lock, so clearing it stops each thread
            // after its current sleep.
            while (CollectData)
            {
                //reconnect if peer is down
                if (client.connectionState == ClientState.Disconnected)
                {
                    LOG.Debug("--------------- Reconnecting -----------------");
                    client.ConnectToQuadro();
                    // After starting a reconnect, wait 30 s. Setting the counter to 20, which is
                    // above 12, also forces a database check on this pass.
                    mSec = 30 * 1000;
                    rconCounter = 20;
                }
                else
                {
                    mSec = 1 * 1000;
                    rconCounter++;
                }

                // While connected, the database is checked about every 13 one-second passes.
                if (rconCounter > 12)
                {
                    // Example: from 0 the counter reaches 13 on the thirteenth pass without a
                    // reconnect, so the database is checked about every 13 seconds; after a
                    // reconnect the check runs on the same pass.
                    client.CheckConnection(client);
                    rconCounter = 0;
                }

                // Runs every pass; SetConnectionStatus skips the registry when nothing changed.
                SetConnectionStatus(client, string.Format("{0}-{1}", client.QuadroStatus, client.DbStatus));
                Thread.Sleep(mSec);
            }
        }
                        
        /// <summary>
        /// Takes the writer lock and, if it gets one, holds it. The first time the database is
        /// reachable after DbStatus was "N", the schema is prepared, this host's rows are cleared
        /// and the device link is restarted so the data is reloaded.
        /// </summary>
        private void CheckConnection(AcdClient client)
        {
            try
            {
                // The writer lock is held for the whole check, including any first-time setup, so
                // writes from all clients wait, and any that wait over 500 ms are skipped.
                queryWriteLock.AcquireWriterLock(500);

                var connection = new MySqlConnection(client.ConnectionString);
                try
                {


                    var query = new StringBuilder("SHOW COLUMNS FROM stock_agents");

                    var command = new MySqlCommand(query.ToString(), connection);
                    // Only opening and pinging test the database; the SHOW COLUMNS text is never
                    // executed here. Opening fails while the server is down or acd_db is missing,
                    // which sets DbStatus to "N".
                    command.Connection.Open();
                    if (command.Connection.Ping())
                    {
                        // CheckDatabaseForFirstTime sets ConnectionString even when the server
                        // is down, so this is reached once acd_db can be opened.
                        if (DbStatus == "N")
                        {
                            // ReaderWriterLock lets the thread that holds the writer lock take it
                            // again, so the nested acquire in TablesNormalization does not wait.
                            TablesNormalization(client);
                            CheckDatabaseForFirstTime(client);

                            // This host's rows are cleared and the link restarted, so OnConnected
                            // asks for the groups and agents again and refills the tables.
                            DbCleanTables(client);
                            client.DisconnectFromQuadro();
                            client.ConnectToQuadro();

                        }
                        // Set even if table setup failed; the setup results are not checked.
                        DbStatus = "Y";
                    }

                    

                   
                }
                catch (MySqlException ex)
                {
                    client.LogError("CheckConnection",  ex);
                    DbStatus = "N";
                }
                catch (Exception ex)
                {
                    client.LogError("CheckConnection",  ex);
                    DbStatus = "N";
                }
                
                finally
                {
                    if (connection.State != ConnectionState.Closed)
                    {
                        connection.Close();
                    }
                    queryWriteLock.ReleaseWriterLock();
                }
            }
            catch (Exception ex)
            {
                client.LogError("Global CheckConnection", ex);
            }
        }

        /// <summary>
        /// Asks for the members of one group; the reply comes back as an ACD_AGENTS_GET response,
        /// which requests each agent's status and stores the relations.
        /// </summary>
        private bool GetAgentsOfGroup(string group)
        {
            LogMessage("GetAgentsOfgroup: " + group);
            ACDStatMsgHeader hdrMsg;
            InitACDMessage(out hdrMsg, ACDMessageType.ACD_STAT_MSG_REQUEST, ACDMethodID.ACD_AGENTS_GET);

            ACDAgentsMsg reqMsg = new ACDAgentsMsg();
            // The count field is not read by the device in requests; only the group name matters.
            reqMsg.mAgentCount = 0;//ignored
            reqMsg.mGroupName = group;

            var reqBuf = AcdStatMsgHelper.StructureToByteArray(reqMsg);

            // mSize is the header size plus the body, converted to network order only after the
            // addition. Example: a 20-byte header and a 36-byte body give 56 before the swap.
            hdrMsg.mSize += reqBuf.Length;
            hdrMsg.mSize = IPAddress.HostToNetworkOrder(hdrMsg.mSize);

            var hdrBuf = AcdStatMsgHelper.StructureToByteArray(hdrMsg);

            var buffer = new byte[hdrBuf.Length + reqBuf.Length];
            Buffer.BlockCopy(hdrBuf, 0, buffer, 0, hdrBuf.Length);
            Buffer.BlockCopy(reqBuf, 0, buffer, hdrBuf.Length, reqBuf.Length);

            // True when the socket reported any bytes sent.
            return Send(buffer, buffer.Length) > 0;
        }

        /// <summary>
        /// Asks for one agent's status in one group; the ACD_STATUS_GET reply is stored by
        /// DbInsertStatus.
        /// </summary>
        private bool GetAgentStatusInGroup(string group, string agent)
        {
            ACDStatMsgHeader hdrMsg;
            InitACDMessage(out hdrMsg, ACDMessageType.ACD_STAT_MSG_REQUEST, ACDMethodID.ACD_STATUS_GET);
            ACDStatusMsg reqMsg = new ACDStatusMsg();
            reqMsg.mStatus = 0;//ignored
            reqMsg.mAgent = agent;
            reqMsg.mGroup = group;

            var reqBuf = AcdStatMsgHelper.StructureToByteArray(reqMsg);

            hdrMsg.mSize += reqBuf.Length;
            hdrMsg.mSize = IPAddress.HostToNetworkOrder(hdrMsg.mSize);

            var hdrBuf = AcdStatMsgHelper.StructureToByteArray(hdrMsg);

            var buffer = new byte[hdrBuf.Length + reqBuf.Length];
            Buffer.BlockCopy(hdrBuf, 0, buffer, 0, hdrBuf.Length);
            Buffer.BlockCopy(reqBuf, 0, buffer, hdrBuf.Length, reqBuf.Length);

            return Send(buffer, buffer.Length) > 0;
        }

        /// <summary>
        /// Asks for every agent with its full name; the reply is parsed as name and full-name pairs
        /// in the ACD_OVERALL_AGENTS_GET branch.
        /// </summary>
        private bool GetAllAgents()
        {
            LogMessage("GetAllAgents");
            ACDStatMsgHeader hdrMsg;
            InitACDMessage(out hdrMsg, ACDMessageType.ACD_STAT_MSG_REQUEST, ACDMethodID.ACD_OVERALL_AGENTS_GET);

            ACDAgentsMsg reqMsg = new ACDAgentsMsg();
            reqMsg.mAgentCount = 0;//ignored

            var reqBuf = AcdStatMsgHelper.StructureToByteArray(reqMsg);

            hdrMsg.mSize += reqBuf.Length;
            hdrMsg.mSize = IPAddress.HostToNetworkOrder(hdrMsg.mSize);

            var hdrBuf = AcdStatMsgHelper.StructureToByteArray(hdrMsg);

            var buffer = new byte[hdrBuf.Length + reqBuf.Length];
            Buffer.BlockCopy(hdrBuf, 0, buffer, 0, hdrBuf.Length);
            Buffer.BlockCopy(reqBuf, 0, buffer, hdrBuf.Length, reqBuf.Length);

            return Send(buffer, buffer.Length) > 0;
        }

        /// <summary>
        /// Asks for the group list; each listed group is stored and then queried for its agents.
        /// </summary>
        private bool GetAllGroups()
        {
            LogMessage("GetAllGrous");
            ACDStatMsgHeader hdrMsg;
            InitACDMessage(out hdrMsg, ACDMessageType.ACD_STAT_MSG_REQUEST, ACDMethodID.ACD_GROUPS_GET);

            ACDGroupsMsg reqMsg;
            // In a request this field is ignored, so its byte order has no effect.
            reqMsg.mGroupCount = IPAddress.HostToNetworkOrder(0);//ignored
            var reqBuf = AcdStatMsgHelper.StructureToByteArray(reqMsg);

            hdrMsg.mSize += reqBuf.Length;
            hdrMsg.mSize = IPAddress.HostToNetworkOrder(hdrMsg.mSize);

            var hdrBuf = AcdStatMsgHelper.StructureToByteArray(hdrMsg);

            var buffer = new byte[hdrBuf.Length + reqBuf.Length];
            Buffer.BlockCopy(hdrBuf, 0, buffer, 0, hdrBuf.Length);
            Buffer.BlockCopy(reqBuf, 0, buffer, hdrBuf.Length, reqBuf.Length);

            return Send(buffer, buffer.Length) > 0;
        }

        private void LogError(string func, Exception ex)
        {
            // NLog loggers are thread-safe. The lock only serializes logging across the socket and
            // collector threads.
            lock (LOG)
            {
                LOG.Error(string.Format("{0} Error on {1}. {2}", ToString(), func, ex.Message));
            }
        }

        /// <summary>
        /// Prefixes the message with the address and port from ToString.
        /// </summary>
        private void LogError(string message)
        {
            
            lock (LOG)
            {
                LOG.Error(string.Format("{0} {1}", ToString(), message));
            }
        }

        private void LogMessage(string message)
        {
           
           lock (LOG)
                LOG.Info(string.Format("{0} {1}", ToString(), message));
        }

        /// <summary>
        /// Used as the prefix of every log line from this client.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}:{1}", _address, _port);
        }

        /// <summary>
        /// Builds a call subscription for one group; mSubscription 1 asks to be subscribed. Its
        /// confirmation is handled as ACD_CALL_SUBSCRIBE and its events as ACD_CALL_NOTIFY.
        /// </summary>
        private bool SubscribeCall(string group)
        {
            ACDStatMsgHeader hdrMsg;
            InitACDMessage(out hdrMsg, ACDMessageType.ACD_STAT_MSG_REQUEST, ACDMethodID.ACD_CALL_SUBSCRIBE);

                ACDCallSubscribeMsg reqMsg = new ACDCallSubscribeMsg();
                reqMsg.mSubscription = 1;
                reqMsg.mGroup = group;

                var reqBuf = AcdStatMsgHelper.StructureToByteArray(reqMsg);

                hdrMsg.mSize += reqBuf.Length;
                hdrMsg.mSize = IPAddress.HostToNetworkOrder(hdrMsg.mSize);

                var hdrBuf = AcdStatMsgHelper.StructureToByteArray(hdrMsg);

                var buffer = new byte[hdrBuf.Length + reqBuf.Length];
                Buffer.BlockCopy(hdrBuf, 0, buffer, 0, hdrBuf.Length);
                Buffer.BlockCopy(reqBuf, 0, buffer, hdrBuf.Length, reqBuf.Length);

                return Send(buffer, buffer.Length) > 0;
        }

        /// <summary>
        /// Subscribes to call events of every group in one request.
        /// </summary>
        private void SubscribeAllGroupsCall()
        {
            SubscribeCall( "*");
        }

        /// <summary>
        /// CDR subscription for one group; its events arrive as ACD_CDR_NOTIFY and become stock_cdr
        /// rows.
        /// </summary>
        private bool SubscribeCDR(string group)
        {
            ACDStatMsgHeader hdrMsg;
            InitACDMessage(out hdrMsg, ACDMessageType.ACD_STAT_MSG_REQUEST, ACDMethodID.ACD_CDR_SUBSCRIBE);

                ACDCDRSubscribeMsg reqMsg = new ACDCDRSubscribeMsg();
                reqMsg.mGroup = group;
                reqMsg.mSubscription = 1;

                var reqBuf = AcdStatMsgHelper.StructureToByteArray(reqMsg);

                hdrMsg.mSize += reqBuf.Length;
                hdrMsg.mSize = IPAddress.HostToNetworkOrder(hdrMsg.mSize);

                var hdrBuf = AcdStatMsgHelper.StructureToByteArray(hdrMsg);

                var buffer = new byte[hdrBuf.Length + reqBuf.Length];
                Buffer.BlockCopy(hdrBuf, 0, buffer, 0, hdrBuf.Length);
                Buffer.BlockCopy(reqBuf, 0, buffer, hdrBuf.Length, reqBuf.Length);

            return Send(buffer, buffer.Length) > 0;
        }

        private void SubscribeAllGroupsCDR()
        {            
            SubscribeCDR("*");
        }

        /// <summary>
        /// Configuration subscription with no group or agent filter; its events are the group,
        /// agent and overall-agent updates.
        /// </summary>
        private bool SubscribeConfig()
        {
            ACDStatMsgHeader hdrMsg;
            InitACDMessage(out hdrMsg, ACDMessageType.ACD_STAT_MSG_REQUEST, ACDMethodID.ACD_CONFIG_SUBSCRIBE);

            ACDConfigSubscribeMsg reqMsg = new ACDConfigSubscribeMsg();
            reqMsg.mSubscription = 1;

            var reqBuf = AcdStatMsgHelper.StructureToByteArray(reqMsg);

            hdrMsg.mSize += reqBuf.Length;
            hdrMsg.mSize = IPAddress.HostToNetworkOrder(hdrMsg.mSize);

            var hdrBuf = AcdStatMsgHelper.StructureToByteArray(hdrMsg);

            var buffer = new byte[hdrBuf.Length + reqBuf.Length];
            Buffer.BlockCopy(hdrBuf, 0, buffer, 0, hdrBuf.Length);
            Buffer.BlockCopy(reqBuf, 0, buffer, hdrBuf.Length, reqBuf.Length);

            return Send(buffer, buffer.Length) > 0;
        }
        
        /// <summary>
        /// Status subscription for a group and agent pair; its events arrive as ACD_STATUS_NOTIFY.
        /// </summary>
        private bool SubscribeStatus(string group, string agent)
        {
            ACDStatMsgHeader hdrMsg;
            InitACDMessage(out hdrMsg, ACDMessageType.ACD_STAT_MSG_REQUEST, ACDMethodID.ACD_STATUS_SUBSCRIBE);

            ACDStatSubscribeMsg reqMsg = new ACDStatSubscribeMsg();
            reqMsg.mSubscription = 1;

            reqMsg.mAgent = agent;
            reqMsg.mGroup = group;

            var reqBuf = AcdStatMsgHelper.StructureToByteArray(reqMsg);

            hdrMsg.mSize += reqBuf.Length;
            hdrMsg.mSize = IPAddress.HostToNetworkOrder(hdrMsg.mSize);

            var hdrBuf = AcdStatMsgHelper.StructureToByteArray(hdrMsg);

            var buffer = new byte[hdrBuf.Length + reqBuf.Length];
            Buffer.BlockCopy(hdrBuf, 0, buffer, 0, hdrBuf.Length);
            Buffer.BlockCopy(reqBuf, 0, buffer, hdrBuf.Length, reqBuf.Length);

            return Send(buffer, buffer.Length) > 0;
        }

        private void SubscribeAllGroupsStatus()
        {            
            SubscribeStatus("*", "*");
        }

        #endregion

    }
}
