/*
 * Runs a Unix-domain datagram server that answers a peer process's queries and commands about an
 * acoustics calculation. Main binds the receive socket, runs one calculation from predefined
 * messages, announces itself to the peer, and then loops: it receives a datagram, decodes it with
 * ReadMessage, dispatches it through HandleMessage, and sends back any non-empty reply. All state
 * lives in static properties shared by the handlers: status codes, status strings, the current
 * setup, the calculation object and the roundtrip timing. A setup message must come before a
 * calculation request, and a calculation must succeed before a results query returns data. Every
 * reply is a 12-byte header from BuildResponseMessage followed by a payload.
 */
using System.Net.Sockets;
using System.Reflection;
using Sir.Server;
using Sir.Server.GeneratedCode;
using Sir.Server.GeneratedCode.Enums;
using static Sir.Server.GeneratedCode.Structs;
using BA = TordeZo.BuildingAcoustics.Core;
using System.Text;

namespace Sir.Server;

class Program
{
    // class attributes
    static String _serverStatusString = "";
    static String _sirStatusString = "";

    static CDotNetSvrStatus.Enum _serverStatus;
    static CDotNetSvrSIRCalcStatus.Enum _calculationStatus;
    /// <summary>
    /// Stays null until a setup message parses successfully. CalculatePartition,
    /// GetCalculationResults and SetSIRLanguage all check it for null before using it.
    /// </summary>
    static BA.OnBoard.CalculationObject _calculationObject = null;
    /// <summary>
    /// Written into the first four header bytes of every outgoing message by BuildResponseMessage.
    /// </summary>
    static int CLIENT_ID = 65540;
    /// <summary>
    /// The path this server binds and receives on. Main deletes any leftover socket file at this
    /// path so that Bind does not fail.
    /// </summary>
    static string serverSocket = "/sockets_priv/FromMFCorePostProcToDotNetServer";
    /// <summary>
    /// The peer's socket path, which every reply is sent to.
    /// </summary>
    static string clientSocket = "/sockets_priv/FromDotNetServerToMFCorePostProc";

    /// <summary>
    /// Replaced wholesale by each setup message and cleared whenever the state returns to READY.
    /// </summary>
    static SIRCalcSetup _calculationSetup = new SIRCalcSetup();

    /// <summary>
    /// Turns the peer's language enum into a culture name for SetSIRLanguage. A language outside
    /// these six keys throws KeyNotFoundException there, and that method turns the exception into
    /// an ERROR status.
    /// </summary>
    static Dictionary<CApperanceLanguage.Enum, string> MapXL3LanguageToSirLanguage
        = new Dictionary<CApperanceLanguage.Enum, string>
    {
            { CApperanceLanguage.Enum.ENGLISH, "en" },
            { CApperanceLanguage.Enum.GERMAN, "de" },
            { CApperanceLanguage.Enum.FRENCH, "fr" },
            { CApperanceLanguage.Enum.ITALIAN, "it" },
            { CApperanceLanguage.Enum.SPANISH, "es" },
            { CApperanceLanguage.Enum.CHINESE, "zh" }
    };

    // class properties
    public static CDotNetSvrStatus.Enum ServerStatus { get => _serverStatus; set => _serverStatus = value; }
    /// <summary>
    /// GetServerStatusString truncates this to CString.Size characters before sending it.
    /// </summary>
    public static String ServerStatusString
    { 
        get => _serverStatusString; 
        private set => _serverStatusString = value;
    }
    /// <summary>
    /// Holds the calculation's warning text or the latest error message. GetSIRStatusString
    /// truncates it to CLongString.Size characters.
    /// </summary>
    public static String SIRStatusString 
    { 
        get => _sirStatusString;
        private set => _sirStatusString = value; 
    }
    public static CDotNetSvrSIRCalcStatus.Enum CalculationStatus { get => _calculationStatus; set => _calculationStatus = value; }
    public static BA.OnBoard.CalculationObject CalculationObject { get => _calculationObject; set => _calculationObject = value; }
    /// <summary>
    /// Handlers stamp arrival and response times around setup, calculation and results requests,
    /// and the peer can read them back with a ROUNDTRIP_TIMING query.
    /// </summary>
    public static RoundtripTiming RoundtripTiming { get; set; }
    
    public static SIRCalcSetup CalculationSetup { 
        get => _calculationSetup; 
        set => _calculationSetup = value; 
    }

    /// <summary>
    /// Main calls this once at startup purely to reset the static state. Without that call,
    /// RoundtripTiming would stay null and the first timed handler would throw.
    /// </summary>
    private Program() {
        RoundtripTiming = new RoundtripTiming();
        CalculationSetup = new SIRCalcSetup();
        ServerStatus = CDotNetSvrStatus.Enum.OFFLINE;
        CalculationStatus = CDotNetSvrSIRCalcStatus.Enum.OFFLINE;
        ServerStatusString = "OFFLINE";
        SIRStatusString = "";
    }

    static async Task Main(string[] args)
    {
        new Program();

        // *** Socket Code *** //
        if (File.Exists(serverSocket)) {
            File.Delete(serverSocket);
        }

        Socket? udpServer = new(AddressFamily.Unix, SocketType.Dgram, ProtocolType.IP);
        udpServer.Bind(new UnixDomainSocketEndPoint(serverSocket));

        // Replies go to this endpoint. It is set only inside the startup announcement below.
        UnixDomainSocketEndPoint? udpClient = null;

        // calculate SIR at startup at first
        CalculateAtStartup();

        //List all versions
        Console.WriteLine();
        Console.WriteLine($"{System.DateTime.Now.ToString("O")}: Sir.Server");
        Console.WriteLine($"=============================================");
        Assembly calling = Assembly.GetExecutingAssembly();
        Version? serverVersion = calling.GetName().Version;
        // Takes the version of the first referenced assembly whose name has the calculation core's
        // prefix. If none matches, an empty value is printed.
        Version? coreVersion = calling.GetReferencedAssemblies().FirstOrDefault(x => x.Name != null && x.Name.StartsWith("TordeZo"))?.Version;
        Console.WriteLine("Server version:   " + serverVersion);
        Console.WriteLine("SIR Core version: " + coreVersion);
        Console.WriteLine("Bound to:         " + serverSocket);

        // This is a hack to trigger the correct startup sequence on the MF core
        try
        {
            udpClient = new(clientSocket);
            // Announces startup with payload 0 and the force flag set. If the peer is not
            // listening yet, the SocketException is logged and startup continues.
            await udpServer.SendToAsync(BuildResponseMessage(true, CParams.Enum.DOTNETSVR_IS_STARTED, BitConverter.GetBytes(0U)), SocketFlags.None, udpClient);
        } catch (SocketException ex)
        {
            Console.WriteLine();
            Console.WriteLine($"{System.DateTime.Now.ToString("O")}: " +
                $"Sir.Server caught an exception {ex.Message} on first socket send attempt - continuing");
            Console.WriteLine(ex.Message);
        }
        
        // Overrides the READY state left by CalculateAtStartup. HandleMessage turns it back to
        // READY on the first message that arrives.
        ServerStatus = CDotNetSvrStatus.Enum.WAIT_CORE;
        while (true)
        {
            try
            {

                // A fresh buffer for each datagram. ReadMessage uses only the received length, so
                // any bytes left from the zero-filled tail are ignored.
                byte[] vBuffer = new byte[4096];
                int vBufferLength = await udpServer.ReceiveAsync(vBuffer, SocketFlags.None);
                byte[] response = HandleMessage(ReadMessage(vBuffer, vBufferLength));
                // Skip response if there is nothing to send
                if (response.Length > 0)
                {
                    await udpServer.SendToAsync(response, SocketFlags.None, udpClient);
                }

                // Trigger the crash handling in case a special file has been provided
                // This should only be used for testing purposes if you wan ENTIRE service
                // to crash and let it autorecover.
                if (File.Exists("/media/SdCard1/CrashSirServer.txt"))
                {
                    File.Delete("/media/SdCard1/CrashSirServer.txt");
                    throw new Exception("Test Sir.Server.service autorecover");
                }
                
            }
            catch (SocketException ex)
            {
                Console.WriteLine();
                Console.WriteLine($"{System.DateTime.Now.ToString("O")}: " +
                    $"Sir.Server caught an exception {ex.Message} on first socket send attempt - continuing");
                Console.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine();                
                Console.WriteLine($"{System.DateTime.Now.ToString("O")}: " +
                    $"Sir.Server caught an exception {ex.Message} in main loop - terminating");
                Console.WriteLine(ex.StackTrace);
                IncrementCrashCounter();
                break;
            }
        }
    }

    /// <summary>
    /// Adds one to the integer stored in the counter file, or creates the file containing 1. If the
    /// existing content does not parse as an integer, the file is left unchanged.
    /// </summary>
    static private void IncrementCrashCounter()
    {
        String fileName = "/unpriv_shm/Sir.Server.Crash.Counter.log";

        if (File.Exists(fileName))
        {
            int crashCount;
            if (Int32.TryParse(File.ReadAllText(fileName), out crashCount))
            {
                crashCount++;
                File.WriteAllText(fileName, crashCount.ToString());
            }
        } else
        {
            File.WriteAllText(fileName, (1).ToString());
        }
    }

    /// <summary>
    /// Replays the predefined setup and calculation messages from Const through the normal handler
    /// and discards the replies. It then clears the setup and forces READY states, whatever those
    /// handlers set.
    /// </summary>
    static private void CalculateAtStartup()
    {
        HandleMessage(Const.SetupMessage);
        HandleMessage(Const.CalcMessage);
        CalculationSetup.Clear();
        ServerStatus = CDotNetSvrStatus.Enum.READY;
        ServerStatusString = "READY";
        CalculationStatus = CDotNetSvrSIRCalcStatus.Enum.READY;
    }

    /// <summary>
    /// Layout: bytes 0–3 are the client id, byte 4 is the force flag (nonzero means true), bytes
    /// 8–11 are the parameter id, and the rest is the payload, all in host byte order. For example,
    /// a 20-byte datagram yields an 8-byte payload. A datagram shorter than 12 bytes gives an empty
    /// payload, because Take with a negative count returns nothing.
    /// </summary>
    static private Message ReadMessage(Byte[] buffer, int bufferlength)
    {
        int _clientId = BitConverter.ToInt32(buffer, 0);
        bool _forceMessage = BitConverter.ToBoolean(buffer, 4);
        CParams.Enum _messagePID = (CParams.Enum)BitConverter.ToInt32(buffer, 8);
        byte[] _messagepayload = buffer.Skip(12).Take(bufferlength-12).ToArray();
        return new Message(_clientId, _forceMessage, _messagePID, _messagepayload);
    }


    /// <summary>
    /// Only a READY value has any effect: it clears the setup and resets every status. Other values
    /// are ignored, and the caller then replies with the resulting calculation status.
    /// </summary>
    private static void HandleCalculationStatus(Byte[] payload)
    {
        CDotNetSvrSIRCalcStatus.Enum calcStatus = (CDotNetSvrSIRCalcStatus.Enum)BitConverter.ToInt32(payload, 0);

        if (calcStatus == CDotNetSvrSIRCalcStatus.Enum.READY)
        {
            CalculationSetup.Clear();
            ServerStatus = CDotNetSvrStatus.Enum.READY;
            ServerStatusString = "READY";
            SIRStatusString = "";
            CalculationStatus = calcStatus;
        }
    }

    /// <summary>
    /// Answers a query for one parameter with a reply carrying its current value. Command ids and
    /// unknown ids fall through to the default case and leave the reply empty, so nothing is sent.
    /// </summary>
    private static byte[] HandleParamRequest(CParams.Enum param)
    {
        byte[] response = new byte[0];
        switch (param)
        {
            case CParams.Enum.DOTNETSVR_STATUS:
                response = GetServerStatus();
                break;
            case CParams.Enum.DOTNETSVR_STATUS_STRING:
                response = GetServerStatusString();
                break;
            case CParams.Enum.DOTNETSVR_SIR_CALC_STATUS:
                response = GetCalculationStatus();
                break;
            case CParams.Enum.DOTNETSVR_SIR_CALC_RESULTS:
                // The two timestamps bracket the time spent building the results reply.
                RoundtripTiming.SetCalcResultsRequestArrivalTimestamp();
                response = GetCalculationResults();
                RoundtripTiming.SetCalcResultsResponseTimestamp();
                break;
            case CParams.Enum.DOTNETSVR_SIR_VERSION_STRING:
                response = GetSIRVersionString();
                break;
            case CParams.Enum.DOTNETSVR_SIR_STATUS_STRING:
                response = GetSIRStatusString();
                break;
            case CParams.Enum.ROUNDTRIP_TIMING:
                // The timing reply is the only query answer sent with the force flag set.
                response = BuildResponseMessage(true, param, RoundtripTiming.GetRoundtripTiming());
                break;
            case CParams.Enum.DOTNETSVR_SIR_CALC_SETUP:
            case CParams.Enum.DOTNETSVR_SIR_CALC_REQUEST:
            case CParams.Enum.DOTNETSVR_SIR_CALC_FOREGROUND_STATUS:
            case CParams.Enum.DOTNETSVR_SIR_CALC_FOREGROUND_REQUEST:
            default:
                break;
        }

        return response;
    }

    /// <summary>
    /// Routes a decoded message by its parameter id and returns the reply bytes, which are empty
    /// when nothing should be sent. The two checks at the top run for every message, including the
    /// predefined ones at startup.
    /// </summary>
    private static byte[] HandleMessage(Message receivedMessage)
    {
        // workaround for missing status change message
        if (ServerStatus == CDotNetSvrStatus.Enum.WAIT_CORE)
        {
            ServerStatus = CDotNetSvrStatus.Enum.READY;
        }

        // workaround for uninitialized calculation status on startup
        if (CalculationStatus.Equals(default(CDotNetSvrSIRCalcStatus.Enum)))
        {
            CalculationStatus = CDotNetSvrSIRCalcStatus.Enum.READY;
        }

        byte[] response = new byte[0];
        switch (receivedMessage.MessagePID)
        {
            case CParams.Enum.PARAM_REQUEST:
                // The payload's first four bytes name the parameter being queried.
                response = HandleParamRequest(receivedMessage.MessagePayloadAsParam);
                break;
            case CParams.Enum.ROUNDTRIP_TIMING:
                // Inbound timing data only updates RoundtripTiming, and no reply is sent.
                RoundtripTiming.HandleMessage(receivedMessage.MessagePayload);
                break;
            case CParams.Enum.DOTNETSVR_SIR_CALC_STATUS:
                HandleCalculationStatus(receivedMessage.MessagePayload);
                response = GetCalculationStatus();
                break;
            case CParams.Enum.DOTNETSVR_SIR_CALC_SETUP:
                // The timestamps bracket parsing and object creation. The reply is the resulting
                // calculation status, either SETUP_OK or ERR_SETUP.
                RoundtripTiming.SetCalcSetupArrivalTimestamp();
                SetupPartition(receivedMessage);
                response = GetCalculationStatus();
                RoundtripTiming.SetCalcSetupResponseTimestamp();
                break;
            case CParams.Enum.DOTNETSVR_SIR_CALC_REQUEST:
                RoundtripTiming.SetCalcRequestArrivalTimestamp();
                CalculatePartition(receivedMessage);
                // The reply is CALC_OK, WARNING or ERR_CALC, or the unchanged status if the
                // payload did not parse.
                response = GetCalculationStatus();
                RoundtripTiming.SetCalcRequestResponseTimestamp();
                break;
            case CParams.Enum.APPERANCE_LANGUAGE:
                SetSIRLanguage(receivedMessage.MessagePayload);
                // SetSIRLanguage sets the server status to ERROR on failure, so this reply reports
                // whether the switch worked.
                response = GetServerStatus();
                break;
            case CParams.Enum.CORE_IS_STARTED:
                response = HandleCoreIsStarted(receivedMessage.MessagePayload);
                break;
        }

        return response;
    }

    private static byte[] GetServerStatus()
    {
        return BuildResponseMessage(false, 
            CParams.Enum.DOTNETSVR_STATUS, BitConverter.GetBytes((int)ServerStatus));
    }

    /// <summary>
    /// Truncates to CString.Size characters, encodes the text as UTF-8 and copies it into a fresh
    /// struct's String buffer. The reply carries that whole buffer, not just the encoded bytes.
    /// </summary>
    private static byte[] GetServerStatusString()
    {
        var shortStatus = ServerStatusString.Substring(0, Math.Min(CString.Size, ServerStatusString.Length));
        var msg = Encoding.UTF8.GetBytes(shortStatus);
        var resp = new CString._SData();
        msg.CopyTo(resp.String);
        return BuildResponseMessage(false, CParams.Enum.DOTNETSVR_STATUS_STRING, resp.String);
    }

    private static byte[] GetCalculationStatus()
    {
        return BuildResponseMessage(false,
            CParams.Enum.DOTNETSVR_SIR_CALC_STATUS, BitConverter.GetBytes((int)CalculationStatus));
    }

    /// <summary>
    /// Each call starts from a new SIRCalcSetup, so a failed parse keeps no fields from an earlier
    /// setup. On failure the previous CalculationObject is left in place.
    /// </summary>
    private static void SetupPartition(Message receivedMessage)
    {
        // re-initialize to avoid parsing problems!
        CalculationSetup = new SIRCalcSetup();

        // put the received message into the setup
        if (CalculationSetup.FromByteArray(receivedMessage.MessagePayload))
        {
            // For the Astm family with the Facade part, the method text comes from AstmMethod. Any
            // other combination uses MeasurementMethod.
            String methodConfiguration = CalculationSetup.StandardFamily == BA.StandardFamily.Astm &&
                                      CalculationSetup.StandardPart == BA.StandardPart.Facade ?
                                      CalculationSetup.AstmMethod.ToString(): CalculationSetup.MeasurementMethod.ToString();

            CalculationObject = new TordeZo.BuildingAcoustics.Core.OnBoard.CalculationObject(
                CalculationSetup.StandardFamily.ToString(),
                CalculationSetup.StandardPart.ToString(),
                CalculationSetup.SoundSource.ToString(),
                "FullSizeTestOpening",
                methodConfiguration,
                (int)CalculationSetup.RT60Method,
                CalculationSetup.ReceivingRoomVolume,
                CalculationSetup.SourceRoomVolume,
                CalculationSetup.AreaOfCommonPartition,
                CalculationSetup.NumOfSpeakerPos
            );

            // SETUP_OK lets a later calculation request proceed.
            CalculationStatus = CDotNetSvrSIRCalcStatus.Enum.SETUP_OK;
            ServerStatus = CDotNetSvrStatus.Enum.READY;

            ServerStatusString = CDotNetSvrStatus.Enum.READY.ToString();
            SIRStatusString = "";
        }
        else
        {
            CalculationStatus = CDotNetSvrSIRCalcStatus.Enum.ERR_SETUP;
            ServerStatus = CDotNetSvrStatus.Enum.ERROR;
            ServerStatusString = "Out of memory creating SIR setup";
            SIRStatusString = ServerStatusString;
        }


    }

    /// <summary>
    /// Parses the payload into measurements and runs the calculation. If the payload does not
    /// parse, no status changes. An empty measurement list sets the localized no-data error, which
    /// SetSIRLanguage later recognises by comparing text. An empty warning gives CALC_OK, and any
    /// warning gives WARNING.
    /// </summary>
    private static void CalculatePartition(Message receivedMessage)
    {
        SIRMeasData measData = new SIRMeasData();
        if (measData.FromBuffer(receivedMessage.MessagePayload))
        {
            var list = measData.ToMeasList();
            if (list.Any())
            {
                try
                {
                    if (CalculationObject != null)
                    {
                        CalculationObject.Calculate(list);

                        string warning = CalculationObject.GetWarningMessage();
                        CalculationStatus = string.IsNullOrEmpty(warning)
                            ? CDotNetSvrSIRCalcStatus.Enum.CALC_OK
                            : CDotNetSvrSIRCalcStatus.Enum.WARNING;                           
                        ServerStatusString = CalculationStatus == CDotNetSvrSIRCalcStatus.Enum.ERR_CALC 
                            ? "CALCULATION ERROR" : "OK";
                        SIRStatusString = warning;
                    }
                    else
                    {
                        ServerStatus = CDotNetSvrStatus.Enum.ERROR;
                        CalculationStatus = CDotNetSvrSIRCalcStatus.Enum.ERR_CALC;
                        ServerStatusString = "Cannot instantiate SIR calculation core";
                        SIRStatusString = ServerStatusString;
					}
                }
                catch (Exception ex)
                {
                    ServerStatus = CDotNetSvrStatus.Enum.ERROR;
                    CalculationStatus = CDotNetSvrSIRCalcStatus.Enum.ERR_CALC;
                    ServerStatusString = ex.Message;
                    SIRStatusString = ServerStatusString;
                }
            }
            else
            {
                ServerStatus = CDotNetSvrStatus.Enum.ERROR;
                ServerStatusString = TordeZo.BuildingAcoustics.Core.Properties.Resources.Error_Parser_NoData;
                CalculationStatus = CDotNetSvrSIRCalcStatus.Enum.ERR_CALC;
                SIRStatusString = ServerStatusString;
            }
        }

        // Collect the timing response information
        if (CalculationObject != null)
        {
            RoundtripTiming.SetCalcSetupCoreArrivalTimestamp(CalculationObject.Timestamps[0]);
            RoundtripTiming.SetCalcSetupCoreResponseTimestamp(CalculationObject.Timestamps[1]);
            RoundtripTiming.SetCalcRequestCoreArrivalTimestamp(CalculationObject.Timestamps[2]);
            RoundtripTiming.SetCalcRequestCoreResponseTimestamp(CalculationObject.Timestamps[3]);
        }

        return;
    }

    /// <summary>
    /// Returns real results only when a calculation object exists, its Result is non-empty and the
    /// status is CALC_OK or WARNING. In every other case it sends an empty results buffer, or a
    /// zero array of CDotNetSvrSIRCalcResults.Size if ToBuffer returns null, so the peer always
    /// receives a results reply.
    /// </summary>
    internal static byte[] GetCalculationResults()
    {
        SIRCalcResults calcResults = new();
        if (CalculationObject != null && CalculationObject.Result.Any())
        {
            if (CalculationStatus == CDotNetSvrSIRCalcStatus.Enum.CALC_OK ||
                CalculationStatus == CDotNetSvrSIRCalcStatus.Enum.WARNING) {
                // Adaption terms are requested only for the Iso10140 family with the Impact part
                // and a tapping machine as the sound source.
                bool doAdaption = CalculationSetup.StandardFamily == BA.StandardFamily.Iso10140 &&
                    CalculationSetup.SoundSource == BA.SoundSource.TappingMachine &&
                    CalculationSetup.StandardPart == BA.StandardPart.Impact;

                if (calcResults.FromCalculationResults(CalculationObject.Result,
                    CalculationObject.ShiftedReference, CalculationObject.Rating, 
                    CalculationObject.AdaptionTerms, doAdaption))
                {
                    byte[] data = calcResults.ToBuffer();
                    if (data != null)
                    {
                        return BuildResponseMessage(false, 
                            CParams.Enum.DOTNETSVR_SIR_CALC_RESULTS, data);
                    }
                }
            }
        }

        byte[] emptyData = calcResults.ToBuffer();
        if (emptyData == null)
        {
            emptyData = new byte[CDotNetSvrSIRCalcResults.Size];
        }
        return BuildResponseMessage(false, 
            CParams.Enum.DOTNETSVR_SIR_CALC_RESULTS, emptyData);
    }

    /// <summary>
    /// Switches the culture of the core's resources, then refreshes SIRStatusString so it appears
    /// in the new language. hasNoData must be computed before the switch, because the comparison
    /// uses the no-data text in the old culture. A short payload or an unmapped language throws,
    /// and the catch sets an ERROR status.
    /// </summary>
    internal static void SetSIRLanguage(byte[] payload)
    {
        try
        {
            CApperanceLanguage.Enum language = (CApperanceLanguage.Enum)BitConverter.ToUInt32(payload, 0);
            bool hasNoData = SIRStatusString == TordeZo.BuildingAcoustics.Core.Properties.Resources.Error_Parser_NoData;

            TordeZo.BuildingAcoustics.Core.Properties.Resources.Culture =
                new System.Globalization.CultureInfo(MapXL3LanguageToSirLanguage[language]);
            
            if (hasNoData)
            {
                SIRStatusString = TordeZo.BuildingAcoustics.Core.Properties.Resources.Error_Parser_NoData;
            }
            else if (CalculationObject != null)
            {
                // The warning is fetched again so that it uses the newly set culture.
                SIRStatusString = CalculationObject.GetWarningMessage();
            }
        }
        catch (Exception ex)
        {
            ServerStatus = CDotNetSvrStatus.Enum.ERROR;
            ServerStatusString = ex.Message;
            SIRStatusString = ServerStatusString;
        }

    }

    internal static byte[] GetSIRVersionString()
    {
        Assembly calling = Assembly.GetExecutingAssembly();
        Version? serverVersion = calling.GetName().Version;
        // Uses the same assembly lookup as the startup banner.
        Version? coreVersion = calling.GetReferencedAssemblies().FirstOrDefault(x => x.Name != null && x.Name.StartsWith("TordeZo"))?.Version;
        string sirVersionString = $"Sir.Server:{serverVersion}, Sir.Core:{coreVersion}";
        var msg = Encoding.UTF8.GetBytes(sirVersionString);
        var resp = new CString._SData();
        msg.CopyTo(resp.String);
        return BuildResponseMessage(false, CParams.Enum.DOTNETSVR_SIR_VERSION_STRING, resp.String);
    }

    internal static byte[] GetSIRStatusString()
    {
        // Truncates to CLongString.Size characters before encoding, then sends the struct's whole
        // String buffer.
        var shortStatus = SIRStatusString.Substring(0, Math.Min(CLongString.Size, SIRStatusString.Length));
        var msg = Encoding.UTF8.GetBytes(shortStatus);
        var resp = new CLongString._SData();
        msg.CopyTo(resp.String);
        return BuildResponseMessage(false, CParams.Enum.DOTNETSVR_SIR_STATUS_STRING, resp.String);
    }

    /// <summary>
    /// A zero payload means the peer suspects a restart, so the reply is DOTNETSVR_IS_STARTED with
    /// payload 1 and the force flag set. The startup announcement sends 0 instead. Any other value
    /// gets an empty reply, so nothing is sent.
    /// </summary>
    internal static byte[] HandleCoreIsStarted(byte[] payload)
    {
        if (BitConverter.ToUInt32(payload, 0) == 0)
        {
            // client thinks server has restarted and sends CORE_IS_STARTED to check this
            // send required feedback to client
            return BuildResponseMessage(true, CParams.Enum.DOTNETSVR_IS_STARTED, BitConverter.GetBytes(1U));
        }

        return new byte[0];
    }

    /// <summary>
    /// Builds the 12-byte header that ReadMessage expects. The client id is at offset 0, the force
    /// flag is one byte at offset 4 with bytes 5–7 left at zero, and the parameter id is at offset
    /// 8. The payload follows, so a 4-byte payload gives a 16-byte datagram.
    /// </summary>
    internal static byte[] BuildResponseMessage(bool force, CParams.Enum messagePID, byte[] msgPayload)
    {
        byte[] msgHeader = new byte[3 * sizeof(int)];
        BitConverter.GetBytes(CLIENT_ID).CopyTo(msgHeader, 0);
        BitConverter.GetBytes(force).CopyTo(msgHeader, 1*sizeof(int));
        BitConverter.GetBytes((int)messagePID).CopyTo(msgHeader, 2*sizeof(int));
        return msgHeader.Concat(msgPayload).ToArray();
    }
}
