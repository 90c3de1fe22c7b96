// Stand-in for the upper server: listens on 127.0.0.1, keeps one session per client connection and
// answers each request of the program's upper protocol (and the instrument requests it relays to
// the instrument a session has connected).
namespace Qualero.LineGene.Stubs.UpperServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Qualero.LineGene.Communications;
    using Qualero.LineGene.Communications.Protocols;
    using Qualero.LineGene.Models;

    /// <summary>
    /// The server. Users, templates, experiments, the instrument list and starting a run need a
    /// login; the link to an instrument a session already holds does not, so a lost login does not
    /// cut it. Refusals are replies with a status other than <see cref="BaseProtocol.ReplyOk"/>.
    /// </summary>
    public class UpperServer : IDisposable
    {
        /// <summary>
        /// Reply status: not logged in, or no permission.
        /// </summary>
        public const byte ReplyDenied = 3;

        /// <summary>
        /// Reply status: the session has connected no instrument.
        /// </summary>
        public const byte ReplyNoInstrument = 4;

        public const string ServiceName = "LineGene upper server stand-in";

        private readonly UpperServerSettings _settings;
        private readonly List<ServerInstrument> _instruments = new List<ServerInstrument>();
        private readonly List<ClientSession> _sessions = new List<ClientSession>();
        private readonly object _sync = new object();
        private readonly Dictionary<byte, int> _requestCounts = new Dictionary<byte, int>();
        private TcpListener _listener;
        private Thread _acceptThread;
        private volatile bool _stopping;

        public UpperServer(UpperServerSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            _settings = settings;
            Store = new UpperStore(settings.AdminPassword);
            IEnumerable<InstrumentSetting> instruments = settings.Instruments.Count > 0
                ? settings.Instruments : new[] { new InstrumentSetting("COM1", "400001", 96) };
            foreach (InstrumentSetting instrument in instruments)
                _instruments.Add(new ServerInstrument(instrument, settings, Notify));
        }

        public UpperStore Store { get; private set; }

        /// <summary>
        /// The port listened on (the one picked when the settings gave 0).
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Where progress is written (null: nowhere).
        /// </summary>
        public TextWriter Log { get; set; }

        public IList<ServerInstrument> Instruments
        {
            get { return _instruments.AsReadOnly(); }
        }

        /// <summary>
        /// Number of successful logins so far.
        /// </summary>
        public int LoginCount
        {
            get { return _loginCount; }
        }

        private int _loginCount;

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, _settings.Port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _acceptThread = new Thread(AcceptLoop);
            _acceptThread.IsBackground = true;
            _acceptThread.Name = "Upper server accept";
            _acceptThread.Start();
            Write("listening on 127.0.0.1:{0}", Port);
        }

        public void Stop()
        {
            _stopping = true;
            if (_listener != null)
                _listener.Stop();
            if (_acceptThread != null)
                _acceptThread.Join(2000);
            DropClients();
            foreach (ServerInstrument instrument in _instruments)
            {
                instrument.StopRun();
                instrument.WaitRunEnd(5000);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Closes every client connection (as a network failure would).
        /// </summary>
        public void DropClients()
        {
            ClientSession[] sessions;
            lock (_sync)
                sessions = _sessions.ToArray();
            foreach (ClientSession session in sessions)
                session.Close();
        }

        /// <summary>
        /// Forgets every session's login (as a server restart would) but keeps the connections and
        /// their instruments.
        /// </summary>
        public void ForgetLogins()
        {
            lock (_sync)
            {
                foreach (ClientSession session in _sessions)
                    session.User = null;
            }
        }

        /// <summary>
        /// Requests received so far with this command.
        /// </summary>
        public int GetRequestCount(ProtocolTypes command)
        {
            lock (_sync)
            {
                int count;
                return _requestCounts.TryGetValue((byte)command, out count) ? count : 0;
            }
        }

        internal void CountRequest(byte command)
        {
            lock (_sync)
            {
                int count;
                _requestCounts.TryGetValue(command, out count);
                _requestCounts[command] = count + 1;
            }
        }

        /// <summary>
        /// Sessions connected now.
        /// </summary>
        public int SessionCount
        {
            get
            {
                lock (_sync)
                    return _sessions.Count;
            }
        }

        private void AcceptLoop()
        {
            while (!_stopping)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    if (_stopping) return;
                    continue;
                }
                ClientSession session = new ClientSession(client, this);
                lock (_sync)
                    _sessions.Add(session);
                Write("client {0} connected", session.RemoteAddress);
                session.Start();
            }
        }

        internal void OnSessionClosed(ClientSession session)
        {
            lock (_sync)
                _sessions.Remove(session);
            Write("client {0} disconnected", session.RemoteAddress);
        }

        private void Notify(ServerInstrument instrument, Packet packet)
        {
            ClientSession[] sessions;
            lock (_sync)
                sessions = _sessions.Where(x => x.Instrument == instrument).ToArray();
            foreach (ClientSession session in sessions)
                session.Send(packet);
        }

        internal void Write(string format, params object[] args)
        {
            TextWriter log = Log;
            if (log != null)
            {
                lock (log)
                    log.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + string.Format(format, args));
            }
        }

        private Dictionary<string, InstrumentState> GetInstrumentStates()
        {
            return _instruments.ToDictionary(x => x.PortName, x => x.GetState());
        }

        /// <summary>
        /// Carries out one request: fills the protocol's reply fields and returns the reply status.
        /// </summary>
        internal byte Execute(ClientSession session, BaseProtocol request)
        {
            switch (request)
            {
                case ConfirmUpperIsConnectedProtocol p:
                    p.IsConnected = session.User != null;
                    return BaseProtocol.ReplyOk;
                case GetUpperServiceInfoProtocol p:
                    p.UpperServiceInfo = new UpperServiceInfo
                    {
                        UpperServiceName = ServiceName,
                        UpperServiceIP = IPAddress.Loopback.ToString(),
                        PortName = Port,
                        IsRunning = _instruments.Any(x => x.IsRunning),
                    };
                    return BaseProtocol.ReplyOk;
                case UserLoginProtocol p:
                    p.UserLoginResult = Store.Login(p.User, session.RemoteAddress);
                    if (p.UserLoginResult.Result == UserLoginResults.Success)
                    {
                        session.User = p.UserLoginResult.CurrentUserSet.UserInfo;
                        session.PlateWellCount = p.PlateType;
                        p.UserLoginResult.AvailableInstruments = GetInstrumentStates();
                        Interlocked.Increment(ref _loginCount);
                    }
                    Write("login {0}: {1}", p.User == null ? null : p.User.UserName, p.UserLoginResult.Result);
                    return BaseProtocol.ReplyOk;
                case UserLogoutProtocol _:
                    session.User = null;
                    return BaseProtocol.ReplyOk;
                case DisconnectNoticeProtocol _:
                    session.User = null;
                    session.Instrument = null;
                    return BaseProtocol.ReplyOk;
            }

            // the link to the instrument the session holds
            switch (request)
            {
                case ConfirmInstrumentStateProtocol p:
                    p.InstrumentState = session.Instrument != null ? session.Instrument.GetState() : new InstrumentState();
                    return BaseProtocol.ReplyOk;
                case DisconnectUpperInstrumentProtocol _:
                    session.Instrument = null;
                    return BaseProtocol.ReplyOk;
            }
            if (IsInstrumentRequest(request))
                return session.Instrument == null ? ReplyNoInstrument : ExecuteOnInstrument(session, session.Instrument, request);

            if (session.User == null)
                return ReplyDenied;
            UserInfo user = session.User;
            switch (request)
            {
                case UpdateUserProtocol p:
                    p.UserUpdateResult = Store.UpdateUser(p.User);
                    return BaseProtocol.ReplyOk;
                case ChangePasswordProtocol p:
                    p.Result = Store.ChangePassword(p.ChangePassowdSet);
                    return BaseProtocol.ReplyOk;
                case UserQueryProtocol p:
                    p.UserQueryResult = Store.QueryUsers();
                    return BaseProtocol.ReplyOk;
                case AddUserProtocol p:
                    p.UserInfoResult = Store.AddUser(p.User);
                    return BaseProtocol.ReplyOk;
                case DelUserProtocol p:
                    p.DelUserResult = Store.DeleteUser(p.UserID);
                    return BaseProtocol.ReplyOk;
                case GetPermissionsProtocol p:
                    p.PermissionResult = Store.GetPermissions(p.UserID);
                    return BaseProtocol.ReplyOk;
                case AddPermissionsProtocol p:
                    p.UserPermissionResult = Store.AddPermission(p.UserPermission);
                    return BaseProtocol.ReplyOk;
                case DelPermissionsProtocol p:
                    p.DelUserPermissionResult = Store.DeletePermissions(p.UserID);
                    return BaseProtocol.ReplyOk;
                case TemplateQueryProtocol p:
                    p.TemplateQueryResult = Store.QueryTemplates();
                    return BaseProtocol.ReplyOk;
                case TemplateSaveProtocol p:
                    p.TemplateSaveResult = Store.SaveTemplate(p.TemplateInfo, user);
                    return BaseProtocol.ReplyOk;
                case TemplateDeleteProtocol p:
                    p.TemplateDeleteResult = Store.DeleteTemplate(p.TemplateId);
                    return BaseProtocol.ReplyOk;
                case TemplateDownloadProtocol p:
                    p.TemplateDownloadResult = Store.DownloadTemplate(p.TemplateId);
                    return BaseProtocol.ReplyOk;
                case TemplateUploadProtocol p:
                    p.TemplateUploadResult = Store.UploadTemplate(p.TemplateFileBinary, p.templateInfo);
                    return BaseProtocol.ReplyOk;
                case ExperQueryProtocol p:
                    try
                    {
                        p.ExperQueryResult = Store.QueryExperiments(p.UpperExperQueryCond);
                    }
                    catch (ArgumentException ex)
                    {
                        Write("bad query: {0}", ex.Message);
                        return BaseProtocol.ReplyBadRequest;
                    }
                    return BaseProtocol.ReplyOk;
                case DelExperProtocol p:
                    p.DelExperResult = Store.DeleteExperiment(p.ExperID, p.realDelete);
                    return BaseProtocol.ReplyOk;
                case RecoverExperProtocol p:
                    p.RecoverExperResult = Store.RecoverExperiment(p.ExperID);
                    return BaseProtocol.ReplyOk;
                case ClearExperProtocol p:
                    p.ClearExperResult = Store.ClearExperiments(p.ExperIDs);
                    return BaseProtocol.ReplyOk;
                case DownloadExperProtocol p:
                    p.DownloadExperResult = Store.DownloadExperiment(p.ExperID);
                    return BaseProtocol.ReplyOk;
                case UploadProtocol p:
                    p.UploadExperResult = Store.UploadExperiment(p.Experiment, user);
                    return BaseProtocol.ReplyOk;
                case GetAvailableInstrumentsProtocol p:
                    p.AvailableInstruments = GetInstrumentStates();
                    return BaseProtocol.ReplyOk;
                case ConnectUpperInstrumentProtocol p:
                    ServerInstrument instrument = _instruments.FirstOrDefault(x => x.PortName == p.PortName);
                    session.Instrument = instrument;
                    p.InsInfo = new ConnectedInstrumentInfo { IsConnected = instrument != null };
                    if (instrument != null)
                    {
                        p.InsInfo.SerialNo = instrument.SerialNo;
                        p.InsInfo.HasRunMinutes = instrument.RunMinutes;
                        p.InsInfo.PMT = instrument.PMT;
                        p.InsInfo.InstFeature = instrument.Feature;
                    }
                    Write("{0} connects instrument {1}: {2}", user.UserName, p.PortName, instrument != null);
                    return BaseProtocol.ReplyOk;
                case StartRunUpperProtocol p:
                    if (session.Instrument == null)
                        return ReplyNoInstrument;
                    if (p.RunNeedInfo == null || p.RunNeedInfo.Exper == null)
                        return BaseProtocol.ReplyBadRequest;
                    if (!Store.HasPermission(user.UserID, "exper:run"))
                        return ReplyDenied;
                    ServerInstrument runOn = session.Instrument;
                    bool started = runOn.StartRun(p.RunNeedInfo.Exper,
                        exper => Store.AddRunningExperiment(exper, user),
                        exper =>
                        {
                            Store.UpdateRunningExperiment(int.Parse(exper.Properties.ExperID, System.Globalization.CultureInfo.InvariantCulture), exper);
                            Write("run of '{0}' on {1} ended", exper.Properties.Name, runOn.PortName);
                        });
                    if (started)
                        Write("{0} starts '{1}' on {2}", user.UserName, p.RunNeedInfo.Exper.Properties.Name, runOn.PortName);
                    return started ? BaseProtocol.ReplyOk : BaseProtocol.ReplyBusy;
                default:
                    return BaseProtocol.ReplyBadRequest;
            }
        }

        private static bool IsInstrumentRequest(BaseProtocol request)
        {
            return request is GetRunningExperInfoProtocol || request is GetInstrumentStateProtocol || request is ReadAdjustXAxisResultProtocol
                || request is ReadSerialNoProtocol || request is SetSerialNoProtocol || request is ReadRunTimeProtocol || request is ClearRunTimeProtocol
                || request is AdjustYAxisProtocol || request is AdjustXAxisProtocol || request is ReadPMTInfoProtocol || request is SetPMTInfoProtocol
                || request is SetChannelGainProtocol || request is SetChannelCoffProtocol || request is SendDryProtocol || request is StopRunProtocol
                || request is PlusAndMinusCycleProtocol || request is SkipCurrentRunStageProtocol || request is OpenOrCloseCoverProtocol;
        }

        private byte ExecuteOnInstrument(ClientSession session, ServerInstrument instrument, BaseProtocol request)
        {
            switch (request)
            {
                case GetRunningExperInfoProtocol p:
                    p.Exper = instrument.GetRunningExperiment();
                    return BaseProtocol.ReplyOk;
                case GetInstrumentStateProtocol p:
                    p.Falt = instrument.Falt;
                    return BaseProtocol.ReplyOk;
                case ReadAdjustXAxisResultProtocol p:
                    p.AdjustYAxisResult = instrument.TakeXAxisResult();
                    return BaseProtocol.ReplyOk;
                case ReadSerialNoProtocol p:
                    p.SerialNo = instrument.SerialNo;
                    return BaseProtocol.ReplyOk;
                case SetSerialNoProtocol p:
                    instrument.SerialNo = p.SerialNo;
                    return BaseProtocol.ReplyOk;
                case ReadRunTimeProtocol p:
                    p.RunMinutes = instrument.RunMinutes;
                    return BaseProtocol.ReplyOk;
                case ClearRunTimeProtocol _:
                    instrument.RunMinutes = 0;
                    return BaseProtocol.ReplyOk;
                case AdjustYAxisProtocol _:
                    return BaseProtocol.ReplyOk;
                case AdjustXAxisProtocol p:
                    instrument.StartAdjustXAxis(p.ChannelSelected);
                    return BaseProtocol.ReplyOk;
                case ReadPMTInfoProtocol p:
                    p.PMTInfo = instrument.PMT;
                    return BaseProtocol.ReplyOk;
                case SetPMTInfoProtocol p:
                    instrument.PMT = p.PMTInfo;
                    return BaseProtocol.ReplyOk;
                case SetChannelGainProtocol p:
                    instrument.Gains = p.Gains;
                    return BaseProtocol.ReplyOk;
                case SetChannelCoffProtocol p:
                    instrument.Coff = p.coff;
                    return BaseProtocol.ReplyOk;
                case SendDryProtocol _:
                    return instrument.StartDry() ? BaseProtocol.ReplyOk : BaseProtocol.ReplyBusy;
                case StopRunProtocol _:
                    instrument.StopRun();
                    return BaseProtocol.ReplyOk;
                case PlusAndMinusCycleProtocol p:
                    instrument.PlusOrMinusCycle(p.IsPlusCycle);
                    return BaseProtocol.ReplyOk;
                case SkipCurrentRunStageProtocol _:
                    instrument.SkipCurrentStage();
                    return BaseProtocol.ReplyOk;
                case OpenOrCloseCoverProtocol p:
                    instrument.IsRackOpen = p.IsOpen;
                    return BaseProtocol.ReplyOk;
                default:
                    return BaseProtocol.ReplyBadRequest;
            }
        }
    }

    /// <summary>
    /// One client connection: reads requests, answers them in order, and sends the notifications of
    /// the instrument the session has connected.
    /// </summary>
    internal class ClientSession
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly UpperServer _server;
        private readonly object _writeLock = new object();
        private readonly PacketParser _parser = new PacketParser();
        private Thread _thread;
        private volatile bool _closed;

        public ClientSession(TcpClient client, UpperServer server)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
            _server = server;
            RemoteAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
        }

        public string RemoteAddress { get; private set; }

        /// <summary>
        /// The user logged in (null: none).
        /// </summary>
        public UserInfo User { get; set; }

        public int PlateWellCount { get; set; }

        public ServerInstrument Instrument { get; set; }

        public void Start()
        {
            _thread = new Thread(ReadLoop);
            _thread.IsBackground = true;
            _thread.Name = "Upper server session " + RemoteAddress;
            _thread.Start();
        }

        public void Send(Packet packet)
        {
            byte[] bytes = packet.ToBytes();
            try
            {
                lock (_writeLock)
                    _stream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
                Close();
            }
        }

        public void Close()
        {
            if (_closed) return;
            _closed = true;
            _client.Close();
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[65536];
            try
            {
                while (!_closed)
                {
                    int count = _stream.Read(buffer, 0, buffer.Length);
                    if (count <= 0) break;
                    foreach (Packet request in _parser.Append(buffer, 0, count))
                    {
                        Packet reply = Answer(request);
                        if (reply != null)
                            Send(reply);
                    }
                }
            }
            catch (Exception)
            {
                // the connection ended
            }
            Close();
            _server.OnSessionClosed(this);
        }

        private Packet Answer(Packet request)
        {
            _server.CountRequest(request.Command);
            BaseProtocol protocol = BaseProtocol.Create(request.Command);
            if (protocol == null)
                return BaseProtocol.CreateErrorReplyPacket(request.Command, BaseProtocol.ReplyBadRequest);
            byte status;
            try
            {
                protocol.ParseRequest(request);
                status = _server.Execute(this, protocol);
            }
            catch (CommunicationException ex)
            {
                _server.Write("bad request '{0}': {1}", protocol.Command, ex.Message);
                status = BaseProtocol.ReplyBadRequest;
            }
            // notices are not answered
            if (protocol is UserLogoutProtocol || protocol is DisconnectNoticeProtocol)
                return null;
            return status == BaseProtocol.ReplyOk ? protocol.CreateReplyPacket() : BaseProtocol.CreateErrorReplyPacket(request.Command, status);
        }
    }
}
