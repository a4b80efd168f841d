/*
 * Runs the built server as a separate process and checks each request and answer over the Unix
 * datagram socket paths it fixes. ServerProcess binds the client socket, starts the server and
 * waits for its start announcement. It then frames messages with a 12-byte header, with the
 * message id at byte 8. Ask and Request pair one sent message with one received answer. The tests
 * feed a setup and then measurement data, and compare the packed results with what the library's
 * CalculationObject computes in-process. Other tests cover status, version and language requests,
 * and the error texts. They also cover the crash-file path, in which the server ends and a counter
 * file is bumped.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Sir.Server.GeneratedCode.Enums;
using TordeZo.BuildingAcoustics.Core;
using TordeZo.BuildingAcoustics.Core.OnBoard;
using Xunit;

namespace Sir.Server.Tests;

/// <summary>
/// Starts the built Sir.Server as a process and talks to it over its fixed Unix datagram sockets.
/// </summary>
internal sealed class ServerProcess : IDisposable
{
    /// <summary>
    /// The server reads on this path and answers on the client path below. Both are fixed, so only
    /// one test may use them at a time.
    /// </summary>
    const string ServerPath = "/sockets_priv/FromMFCorePostProcToDotNetServer";
    const string ClientPath = "/sockets_priv/FromDotNetServerToMFCorePostProc";
    /// <summary>
    /// The last test creates this crash file and then expects it to be gone and the counter to have
    /// risen by one.
    /// </summary>
    internal const string CrashFile = "/media/SdCard1/CrashSirServer.txt";
    internal const string CrashCounter = "/unpriv_shm/Sir.Server.Crash.Counter.log";

    readonly Socket _socket = new(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);
    internal readonly Process Process;

    internal ServerProcess()
    {
        // The directories are created first so that the socket bind and the file writes do not
        // fail when they are missing.
        foreach (var dir in new[] { "/sockets_priv", "/unpriv_shm", "/media/SdCard1" })
            Directory.CreateDirectory(dir);
        File.Delete(CrashFile);
        // A Unix socket cannot bind to a path whose file is still there from an earlier run, so
        // the file is deleted before binding.
        File.Delete(ClientPath);
        _socket.Bind(new UnixDomainSocketEndPoint(ClientPath));
        // With a 20 s timeout, a server that never answers makes Receive throw rather than hang
        // the test.
        _socket.ReceiveTimeout = 20000;

        // The project reference copies the built server beside this test assembly.
        string dll = Path.Combine(AppContext.BaseDirectory, "Sir.Server.dll");
        // Standard output is redirected and read asynchronously with an empty handler. This drains
        // it, so the server cannot block on a full pipe.
        Process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\"") { RedirectStandardOutput = true })!;
        Process.OutputDataReceived += (_, _) => { };
        Process.BeginOutputReadLine();

        // The server tells the core once that it has started.
        try
        {
            // The first datagram must be DOTNETSVR_IS_STARTED, with the flag byte set and payload
            // 0. If it does not arrive or differs, the constructor throws. Its caller's using then
            // never runs, so Dispose is called here to kill the process and release the socket.
            var (pid, force, payload) = Receive();
            Assert.Equal((CParams.Enum.DOTNETSVR_IS_STARTED, true, 0u), (pid, force, BitConverter.ToUInt32(payload)));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    internal void Send(CParams.Enum pid, byte[] payload)
    {
        // The header is a word 1 at byte 0, zeros at bytes 4–7 (byte 4 is where Receive reads the
        // flag), and the message id at byte 8. The payload follows from byte 12.
        byte[] msg = new byte[12 + payload.Length];
        BitConverter.GetBytes(1).CopyTo(msg, 0);
        BitConverter.GetBytes((int)pid).CopyTo(msg, 8);
        payload.CopyTo(msg, 12);
        _socket.SendTo(msg, new UnixDomainSocketEndPoint(ServerPath));
    }

    internal (CParams.Enum, bool, byte[]) Receive()
    {
        byte[] buffer = new byte[4096];
        // The returned payload is cut to the received length. The largest answer these tests read,
        // 976 bytes of results, fits in the 4096-byte buffer.
        int n = _socket.Receive(buffer);
        return ((CParams.Enum)BitConverter.ToInt32(buffer, 8), buffer[4] != 0, buffer[12..n]);
    }

    /// <summary>
    /// Sends one message and takes the very next datagram as its answer. It fails if that answer's
    /// id is not the expected one.
    /// </summary>
    internal byte[] Ask(CParams.Enum pid, byte[] payload, CParams.Enum expected)
    {
        Send(pid, payload);
        var (answer, _, data) = Receive();
        Assert.Equal(expected, answer);
        return data;
    }

    /// <summary>
    /// The id wanted goes as a 4-byte payload of PARAM_REQUEST, and the answer comes back under
    /// that same id.
    /// </summary>
    internal byte[] Request(CParams.Enum param) => Ask(CParams.Enum.PARAM_REQUEST, BitConverter.GetBytes((uint)param), param);

    /// <summary>
    /// Text answers are padded with NUL bytes, so these are trimmed off before comparing.
    /// </summary>
    internal static string Text(byte[] payload) => Encoding.UTF8.GetString(payload).TrimEnd('\0');

    public void Dispose()
    {
        // The process tree is killed only if it is still running. The crash-file test ends the
        // server by itself.
        if (!Process.HasExited)
            Process.Kill(true);
        Process.WaitForExit(10000);
        _socket.Dispose();
        // Deleting the socket file lets the next ServerProcess bind the same path.
        File.Delete(ClientPath);
    }
}

/// <summary>
/// Every test starts its own server on the same socket paths and files, so the collection runs its
/// tests one after another.
/// </summary>
[CollectionDefinition("server", DisableParallelization = true)]
public class ServerCollection { }

[Collection("server")]
public class ServerEndToEndTests
{
    /// <summary>
    /// The twelve fields, 48 bytes in all, are: standard, partition, tapping machine, element
    /// loudspeaker, third-octave resolution, source volume, receiving volume, area, T20, 0, 20, and
    /// one speaker position.
    /// </summary>
    static byte[] Setup(CSiStandard.Enum standard, CSiPartitionType.Enum part, float source, float receiving, float area)
    {
        var fields = new List<byte[]> {
            BitConverter.GetBytes((int)standard), BitConverter.GetBytes((int)part),
            BitConverter.GetBytes((int)CSiImpactSource.Enum.TAPPING_MACHINE), BitConverter.GetBytes((int)CSiFacadeMethod.Enum.ELEMENT_LOUDSPEAKER),
            BitConverter.GetBytes((int)CTwelfthSpectrumOctRes.Enum.THIRD_OCTAVE), BitConverter.GetBytes(source),
            BitConverter.GetBytes(receiving), BitConverter.GetBytes(area), BitConverter.GetBytes((int)CRT60TMeas.Enum.T20),
            BitConverter.GetBytes(0u), BitConverter.GetBytes(20u), BitConverter.GetBytes((int)CNumOfSpeakerPositions.Enum.ONE) };
        return fields.SelectMany(x => x).ToArray();
    }

    /// <summary>
    /// Each average fills one 88-byte record with its type word and 21 float bands. Records past
    /// the given averages stay zero, so Data() with no arguments has every record zero.
    /// </summary>
    static byte[] Data(params (CSiBaseMeasurement.Enum Type, float[] Values)[] averages)
    {
        var data = new byte[6 * 88];
        for (int i = 0; i < averages.Length; i++)
        {
            BitConverter.GetBytes((int)averages[i].Type).CopyTo(data, i * 88);
            for (int k = 0; k < 21; k++)
                BitConverter.GetBytes(averages[i].Values[k]).CopyTo(data, i * 88 + 4 + k * 4);
        }
        return data;
    }

    static float[] Bands(Func<int, double> f) => Enumerable.Range(0, 21).Select(i => (float)f(i)).ToArray();

    /// <summary>
    /// The last string lists the result types expected in slots 0, 1 and so on, in the order
    /// CalculationObject yields its results.
    /// </summary>
    public static TheoryData<CSiStandard.Enum, CSiPartitionType.Enum, string, string, string> Standards => new()
    {
        { CSiStandard.Enum.ISO_16283, CSiPartitionType.Enum.AIRBORNE, "Iso16283", "Airborne", "D,DNT,DN,R_PR" },
        // A tapping-machine test of ISO 140 takes the tapping-machine result types, not the rubber-ball ones.
        { CSiStandard.Enum.ISO_140, CSiPartitionType.Enum.IMPACT, "Iso140", "Impact", "TM_L_PR_NT,TM_L_PR_N" },
    };

    [Theory]
    [MemberData(nameof(Standards))]
    public void Calculation_answers_the_ratings_the_library_computes(CSiStandard.Enum standard, CSiPartitionType.Enum part, string family, string libraryPart, string resultTypes)
    {
        var l1 = Bands(i => 92 + 4 * Math.Sin(i / 3.0));
        var l2 = Bands(i => 66 - 1.6 * i + (i % 3));
        var b2 = Bands(i => 28 - 0.7 * i);
        var t2 = Bands(i => 0.9 - 0.02 * i);
        var averages = new List<(CSiBaseMeasurement.Enum, float[])> { (CSiBaseMeasurement.Enum.L2_POS1, l2), (CSiBaseMeasurement.Enum.B2, b2), (CSiBaseMeasurement.Enum.T2, t2) };
        // Only the airborne case needs source-room levels. The impact case sends L2, B2 and T2
        // alone.
        if (part == CSiPartitionType.Enum.AIRBORNE)
            averages.Insert(0, (CSiBaseMeasurement.Enum.L1_POS1, l1));

        // The reference is computed by the library in-process, with the same volumes and area that
        // Setup sends below.
        var expected = new CalculationObject(family, libraryPart, "TappingMachine", "FullSizeTestOpening", "ElementLoudspeaker", 0, 48.5f, 61.0f, 11.5f, 1);
        // Device types become library blocks: the POS1 types become position 1, while B2 and T2
        // carry position 0.
        var blocks = new Dictionary<CSiBaseMeasurement.Enum, Block> {
            { CSiBaseMeasurement.Enum.L1_POS1, new Block(Group.L1, 1) }, { CSiBaseMeasurement.Enum.L2_POS1, new Block(Group.L2, 1) },
            { CSiBaseMeasurement.Enum.B2, new Block(Group.B2, 0) }, { CSiBaseMeasurement.Enum.T2, new Block(Group.T2, 0) } };
        expected.Calculate(averages.Select(a => (blocks[a.Item1], a.Item2)).ToList());
        Assert.NotEmpty(expected.Result);

        using var server = new ServerProcess();
        // The setup and the calculation request are both answered with a DOTNETSVR_SIR_CALC_STATUS
        // message, whose payload is the status word. Results are then fetched with a separate
        // request.
        Assert.Equal((int)CDotNetSvrSIRCalcStatus.Enum.SETUP_OK, BitConverter.ToInt32(server.Ask(CParams.Enum.DOTNETSVR_SIR_CALC_SETUP,
            Setup(standard, part, 61.0f, 48.5f, 11.5f), CParams.Enum.DOTNETSVR_SIR_CALC_STATUS)));
        Assert.Equal((int)CDotNetSvrSIRCalcStatus.Enum.CALC_OK, BitConverter.ToInt32(server.Ask(CParams.Enum.DOTNETSVR_SIR_CALC_REQUEST,
            Data(averages.ToArray()), CParams.Enum.DOTNETSVR_SIR_CALC_STATUS)));
        byte[] results = server.Request(CParams.Enum.DOTNETSVR_SIR_CALC_RESULTS);

        Assert.Equal(4 * 244, results.Length);
        // The result type sits at byte 240 of each slot, which is word 60.
        Assert.Equal(resultTypes, string.Join(",", Enumerable.Range(0, expected.Result.Count)
            .Select(slot => (CSiTopMenuSelect.Enum)BitConverter.ToInt32(results, slot * 244 + 240))));
        int slot = 0;
        foreach (var (group, values) in expected.Result)
        {
            int offset = slot++ * 244;
            // The server rounds ratings to whole decibels and bands to 0.1 dB, so the reference is
            // rounded the same way before comparing.
            Assert.Equal((float)Math.Round(expected.Rating[group], 0), BitConverter.ToSingle(results, offset + 42 * 4));
            for (int k = 0; k < 21; k++)
                Assert.Equal((float)Math.Round(values[k], 1), BitConverter.ToSingle(results, offset + k * 4));
        }
    }

    [Fact]
    public void Status_version_language_and_roundtrip_requests_are_answered()
    {
        using var server = new ServerProcess();
        Assert.Equal((int)CDotNetSvrStatus.Enum.READY, BitConverter.ToInt32(server.Request(CParams.Enum.DOTNETSVR_STATUS)));
        Assert.Equal("READY", ServerProcess.Text(server.Request(CParams.Enum.DOTNETSVR_STATUS_STRING)));
        Assert.Equal((int)CDotNetSvrSIRCalcStatus.Enum.READY, BitConverter.ToInt32(server.Request(CParams.Enum.DOTNETSVR_SIR_CALC_STATUS)));
        Assert.Equal($"Sir.Server:1.0.0.0, Sir.Core:{typeof(Block).Assembly.GetName().Version}",
            ServerProcess.Text(server.Request(CParams.Enum.DOTNETSVR_SIR_VERSION_STRING)));
        // The SIR status text is a fixed 500-byte field, even when there is no error to report.
        Assert.Equal(500, server.Request(CParams.Enum.DOTNETSVR_SIR_STATUS_STRING).Length);
        // A language change is answered with the general server status.
        Assert.Equal((int)CDotNetSvrStatus.Enum.READY, BitConverter.ToInt32(server.Ask(CParams.Enum.APPERANCE_LANGUAGE,
            BitConverter.GetBytes((uint)CApperanceLanguage.Enum.GERMAN), CParams.Enum.DOTNETSVR_STATUS)));

        // The payload is an int 7, four padding bytes, then the 64-bit value 1234 at byte 8. The
        // reply keeps both, and adds at byte 16 a 64-bit value that must exceed 1234.
        server.Send(CParams.Enum.ROUNDTRIP_TIMING, BitConverter.GetBytes(7).Concat(new byte[4]).Concat(BitConverter.GetBytes(1234L)).ToArray());
        byte[] timing = server.Request(CParams.Enum.ROUNDTRIP_TIMING);
        Assert.Equal((7, 1234L), (BitConverter.ToInt32(timing, 0), BitConverter.ToInt64(timing, 8)));
        Assert.True(BitConverter.ToInt64(timing, 16) > 1234L);
    }

    [Fact]
    public void Unreadable_setup_gives_ERR_SETUP_and_its_status_text()
    {
        using var server = new ServerProcess();
        // 20 bytes is shorter than the 48-byte setup. This sets the calculation status to
        // ERR_SETUP and the general status to ERROR.
        Assert.Equal((int)CDotNetSvrSIRCalcStatus.Enum.ERR_SETUP, BitConverter.ToInt32(server.Ask(CParams.Enum.DOTNETSVR_SIR_CALC_SETUP,
            new byte[20], CParams.Enum.DOTNETSVR_SIR_CALC_STATUS)));
        Assert.Equal((int)CDotNetSvrStatus.Enum.ERROR, BitConverter.ToInt32(server.Request(CParams.Enum.DOTNETSVR_STATUS)));
        Assert.Equal("Out of memory creating SIR setup", ServerProcess.Text(server.Request(CParams.Enum.DOTNETSVR_STATUS_STRING)));
    }

    [Fact]
    public void Data_with_every_average_OFF_gives_ERR_CALC_and_the_no_data_text()
    {
        using var server = new ServerProcess();
        // Only a valid setup is needed here, so its answer is read and ignored.
        server.Ask(CParams.Enum.DOTNETSVR_SIR_CALC_SETUP, Setup(CSiStandard.Enum.ISO_16283, CSiPartitionType.Enum.AIRBORNE, 50, 50, 10),
            CParams.Enum.DOTNETSVR_SIR_CALC_STATUS);
        // Every record is zero, so no average is turned into a block. The resulting text is the
        // library's no-data message.
        Assert.Equal((int)CDotNetSvrSIRCalcStatus.Enum.ERR_CALC, BitConverter.ToInt32(server.Ask(CParams.Enum.DOTNETSVR_SIR_CALC_REQUEST,
            Data(), CParams.Enum.DOTNETSVR_SIR_CALC_STATUS)));
        Assert.Equal(TordeZo.BuildingAcoustics.Core.Properties.Resources.Error_Parser_NoData,
            ServerProcess.Text(server.Request(CParams.Enum.DOTNETSVR_SIR_STATUS_STRING)));
    }

    [Fact]
    public void Core_is_started_with_0_is_answered_and_the_crash_file_ends_the_server()
    {
        using var server = new ServerProcess();
        // The counter file may be left over from earlier runs, so the expected value is taken
        // relative to its current content.
        int before = File.Exists(ServerProcess.CrashCounter) ? int.Parse(File.ReadAllText(ServerProcess.CrashCounter)) : 0;
        File.WriteAllText(ServerProcess.CrashFile, "");

        // When the core reports it started with 0, the server announces itself again with the flag
        // byte set and payload 1. With the crash file present, it then exits within 20 s, deletes
        // the file and raises the counter.
        server.Send(CParams.Enum.CORE_IS_STARTED, BitConverter.GetBytes(0u));
        var (pid, force, payload) = server.Receive();
        Assert.Equal((CParams.Enum.DOTNETSVR_IS_STARTED, true, 1u), (pid, force, BitConverter.ToUInt32(payload)));

        Assert.True(server.Process.WaitForExit(20000));
        Assert.False(File.Exists(ServerProcess.CrashFile));
        Assert.Equal((before + 1).ToString(), File.ReadAllText(ServerProcess.CrashCounter));
    }
}
