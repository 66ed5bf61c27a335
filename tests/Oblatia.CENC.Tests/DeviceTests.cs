/*
 * Exercises the device protocol against the shared daemon. Each test opens DeviceClients, sends
 * frames and checks the answers along with what the daemon left in its database, journal or live
 * sessions. Session finds the daemon's in-memory DeviceSessionContext for a system address through
 * the host's SessionsTable. That lets a test send from the server side or read session state
 * directly. Work the daemon stores after answering, such as tags and statistics, is awaited with
 * Daemon.Until rather than read once. Code reads a NAK's error byte after the two leading payload
 * bytes.
 */
using System.Numerics;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Crypto;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Logger;
using Xunit;

namespace Oblatia.CENC.Tests;

[Collection(nameof(Daemon))]
public class DeviceTests
{
    private readonly Daemon _daemon;

    public DeviceTests(Daemon daemon) => _daemon = daemon;

    /// <summary>
    /// Only a connected session matches, so a session with the same address that is no longer
    /// connected is skipped.
    /// </summary>
    private DeviceSessionContext Session(uint systemAddress) =>
        _daemon.Host.Services.GetRequiredService<SessionsTable<DeviceSessionContext>>().Sessions
            .First(x => x.SystemAddress == systemAddress && x.IsConnected);

    private static byte Code(Application.Messages.DeviceMessage nak) => nak.AppLevelPayload.Span[2];

    [Fact]
    public async Task Inf_registers_the_device_and_answers_its_system_address()
    {
        using var device = await DeviceClient.Connect();
        var inf = await device.Send(DeviceMessageType.INF, DeviceClient.Inf5Payload("SerialNumber=SN-INF5,DeviceAddress=Meter5,Version=1.1"));
        var ack = await device.Receive(30000);
        Assert.Equal(DeviceMessageType.ACK, ack!.Type);
        // The ACK starts with the request's CRC16 in the byte order CRC16Util gives, followed by
        // the four-byte system address.
        Assert.Equal(CRC16Util.GetBytesCeOrder(inf.Crc16), ack.AppLevelPayload[..2].ToArray());
        var systemAddress = BitConverter.ToUInt32(ack.AppLevelPayload.Span[2..]);

        await using var db = _daemon.NewContext();
        var row = await db.Devices.Include(d => d.DeviceType).SingleAsync(d => d.SerialNumber == "SN-INF5");
        Assert.Equal(systemAddress, row.SystemAddress);
        Assert.NotEqual(0u, row.SystemAddress);
        Assert.NotEqual(0u, row.ATID);
        Assert.Equal("Meter5", row.DeviceType!.TypeName);
        // Tags are stored after the ACK is sent, so the version tag is polled for.
        Assert.True(await Daemon.Until(() => _daemon.NewContext().DeviceTags.Count(t => t.DeviceId == row.ID && t.TagValue == "1.1") == 1));

        using var again = await DeviceClient.Connect();
        // Registering the same serial and type again yields the same system address.
        Assert.Equal(systemAddress, BitConverter.ToUInt32((await again.Register("SN-INF5", "Meter5")).AppLevelPayload.Span[2..]));

        // INF2 carries this nine-byte header, then a comma-separated ASCII list.
        var clock = new byte[] { 5, 0, 0, 30, 12, 13, 12, 26, 0 };
        using var old = await DeviceClient.Connect();
        await old.Send(DeviceMessageType.INF2, clock.Concat(Encoding.ASCII.GetBytes("ACME,SN-INF2,Meter2")).ToArray());
        Assert.Equal(DeviceMessageType.ACK, (await old.Receive(30000))!.Type);

        // Time zone: bias, standard date 25.10 03:00:05 (second, minute, hour, day, month), the rest zero.
        var zone = new byte[] { 0, 0, 5, 0, 3, 25, 10 }.Concat(new byte[10]).Concat(new byte[] { 0, 30, 12, 13, 12, 26 }).Concat(BitConverter.GetBytes((ushort)300));
        // The zone block is followed by a comma-separated ASCII list.
        var inf3Payload = zone.Concat(Encoding.ASCII.GetBytes("ACME,SN-INF3,Meter3,1.1")).ToArray();
        using var inf3 = await DeviceClient.Connect();
        // This registration goes out under the NAK3 type and is answered by ACK3, with the system
        // address after two bytes.
        await inf3.Send(DeviceMessageType.NAK3, inf3Payload);
        var ack3 = await inf3.Receive(30000);
        Assert.Equal(DeviceMessageType.ACK3, ack3!.Type);
        Assert.Equal(db.Devices.Single(d => d.SerialNumber == "SN-INF3").SystemAddress, BitConverter.ToUInt32(ack3.AppLevelPayload.Span[2..]));
        // Parsing the same payload locally checks byte order: zone bytes 2 to 6 (5, 0, 3, 25, 10)
        // must come out as 03:00:05 on day 25 of month 10.
        var standard = new InfParser().ParseRequestInf(DeviceMessageType.NAK3, inf3Payload).TimeZone.StandardDate;
        Assert.Equal((3, 0, 5, 25, 10), (standard.Hour, standard.Minute, standard.Second, standard.Day, standard.Month));

        using var shortInf = await DeviceClient.Connect();
        // Three bytes are too short for an INF, so the answer is a NAK with DATA_LENGTH_FAIL.
        await shortInf.Send(DeviceMessageType.INF, new byte[] { 5, 0, 0 });
        var nak = await shortInf.Receive();
        Assert.Equal(DeviceMessageType.NAK, nak!.Type);
        Assert.Equal((byte)DeviceErrorCode.DATA_LENGTH_FAIL, Code(nak));
    }

    [Fact]
    public async Task Inf4_answers_the_secret_encrypted_under_the_auth_key()
    {
        using var device = await DeviceClient.Connect();
        // Nine zero header bytes, then a hex challenge and a list of NUL-terminated tags.
        // SecretCalc=1 asks for the secret.
        await device.Send(DeviceMessageType.INF4, new byte[9].Concat(Encoding.ASCII.GetBytes("0011223344556677\0SecretCalc=1\0")).ToArray());
        var ack = await device.Receive();
        var key = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray(); // appsettings.json
        // The expected answer is the challenge encrypted with XTEA under that key, as uppercase
        // hex, followed by a NUL.
        var expected = Convert.ToHexString(new XTEA(key).Encrypt(Convert.FromHexString("0011223344556677"))) + "\0";
        Assert.Equal(DeviceMessageType.ACK, ack!.Type);
        Assert.Equal(expected, Encoding.ASCII.GetString(ack.AppLevelPayload.Span[2..]));

        // Without SecretCalc, the same request is answered as a syntax error.
        await device.Send(DeviceMessageType.INF4, new byte[9].Concat(Encoding.ASCII.GetBytes("0011223344556677\0Version=1\0")).ToArray());
        var nak = await device.Receive();
        Assert.Equal(DeviceMessageType.NAK, nak!.Type);
        Assert.Equal((byte)DeviceErrorCode.WRONG_SYNTAX, Code(nak));
    }

    [Fact]
    public async Task Enq_is_answered_with_ack_and_enq2_with_ack4()
    {
        using var device = await DeviceClient.Connect();
        var enq = await device.Send(DeviceMessageType.ENQ);
        var ack = await device.Receive();
        Assert.Equal(DeviceMessageType.ACK, ack!.Type);
        // The ACK to an ENQ carries only the echoed CRC and no address.
        Assert.Equal(CRC16Util.GetBytesCeOrder(enq.Crc16), ack.AppLevelPayload.ToArray());

        // ENQ2 is sent as a short frame from CreateShort, not the full frame that Send builds.
        await device.Send(Application.Messages.DeviceMessage.CreateShort((byte)DeviceMessageType.ENQ2));
        Assert.Equal(DeviceMessageType.ACK4, (await device.Receive())!.Type);
    }

    [Fact]
    public async Task Ack_of_dc2_and_dc1_switches_the_dac_state_and_a_nak_is_journalled()
    {
        using var device = await DeviceClient.Connect();
        await device.Register("SN-DAC");
        var session = Session(device.SystemAddress);

        foreach (var (type, active) in new[] { (DeviceMessageType.DCDataEnabled, true), (DeviceMessageType.DCDataDisabled, false) })
        {
            // The server side sends the DC through the session. The device's ACK, echoing that
            // frame's CRC, is what switches IsDacActive.
            await session.Send(DeviceMessageCreator.CreateDC(session.SystemAddress, session.CryptoInfo, type));
            var dc = await device.Receive();
            Assert.Equal(type, dc!.Type);
            await device.Send(DeviceMessageType.ACK, CRC16Util.GetBytesCeOrder(dc.Crc16));
            Assert.True(await Daemon.Until(() => session.IsDacActive == active));
        }

        // The NAK payload is a ushort 1 followed by the uint 4242. The journal line written for it
        // must show 4242 in brackets.
        await device.Send(DeviceMessageType.NAK, BitConverter.GetBytes((ushort)1).Concat(BitConverter.GetBytes(4242u)).ToArray());
        Assert.True(await Daemon.Until(() =>
        {
            using var journal = new LogDbContext();
            return journal.Logs.Any(l => l.Logger == "CENC.Device" && l.Message.Contains("[4242]"));
        }));
    }

    [Fact]
    public async Task Lst_stamps_the_last_gap_and_answers_ack4_when_configured()
    {
        using var device = await DeviceClient.Connect();
        await device.Register("LST123456789012345");
        await using var db = _daemon.NewContext();
        var id = db.Devices.Single(d => d.SerialNumber == "LST123456789012345").ID;
        // The LST payload is a length byte followed by the serial's big-endian unsigned bytes;
        // 123456789012345 takes six bytes.
        var serial = new BigInteger(123456789012345).ToByteArray(isUnsigned: true, isBigEndian: true);
        var lst = new[] { (byte)serial.Length }.Concat(serial).ToArray();
        // The INF's own update of the row (which clears LastGap) comes first.
        Assert.True(await Daemon.Until(() => _daemon.NewContext().DeviceTags.Any(t => t.DeviceId == id)));

        await device.Send(DeviceMessageType.LST, lst);
        Assert.Equal(DeviceMessageType.ACK4, (await device.Receive())!.Type);
        // LastGap must end up with a non-empty value.
        Assert.True(await Daemon.Until(() => _daemon.NewContext().DeviceTags.Any(t => t.DeviceId == id && t.Tag.TagName == "LastGap" && t.TagValue != "")));

        // The setting is changed live on the host and restored in finally, so later tests get ACK4
        // again. While it is false, no answer comes within 1.5 seconds.
        _daemon.Configuration["CENC:Device:SendACKOnLastGap"] = "false";
        try
        {
            await device.Send(DeviceMessageType.LST, lst);
            Assert.Null(await device.Receive(1500));
        }
        finally
        {
            _daemon.Configuration["CENC:Device:SendACKOnLastGap"] = "true";
        }
    }

    [Fact]
    public async Task Reports_join_the_tags_wrd_is_acked_and_an_unknown_type_is_refused()
    {
        using var device = await DeviceClient.Connect();
        await device.Register("SN-RSP");
        var session = Session(device.SystemAddress);
        await using var db = _daemon.NewContext();
        var id = db.Devices.Single(d => d.SerialNumber == "SN-RSP").ID;

        await device.Send(DeviceMessageType.RSP, Encoding.ASCII.GetBytes("DeviceMode=7"));
        Assert.Equal(DeviceMessageType.ACK, (await device.Receive())!.Type);
        // RSP tags are in the session's DeviceTags by the time the ACK has been read.
        Assert.Equal("7", session.DeviceTags[InfTags.DeviceMode]);

        await device.Send(DeviceMessageType.E204, Encoding.ASCII.GetBytes("ManufacturerIdentificator=ACME"));
        Assert.Equal(DeviceMessageType.ACK, (await device.Receive())!.Type);
        // E204 tags reach the database later, so they are polled for.
        Assert.True(await Daemon.Until(() => _daemon.NewContext().DeviceTags.Any(t => t.DeviceId == id && t.TagValue == "ACME")));

        await device.Send(DeviceMessageType.WRD, Encoding.ASCII.GetBytes("report"));
        Assert.Equal(DeviceMessageType.ACK, (await device.Receive())!.Type);

        // The daemon answers type 0x7F with IllegalCommandCode.
        await device.Send((DeviceMessageType)0x7F);
        var nak = await device.Receive();
        Assert.Equal(DeviceMessageType.NAK, nak!.Type);
        Assert.Equal((byte)DeviceErrorCode.IllegalCommandCode, Code(nak));
    }

    [Fact]
    public async Task A_second_connection_of_the_same_system_address_closes_the_first_on_its_first_report()
    {
        using var first = await DeviceClient.Connect();
        await first.Register("SN-TWICE");
        using var second = await DeviceClient.Connect();
        await second.Register("SN-TWICE");
        // Registering a second time does not by itself close the first connection.
        Assert.False(first.IsClosedByServer());

        // The second connection's first report is what makes the daemon close the first.
        await second.Send(DeviceMessageType.SSM, Encoding.ASCII.GetBytes("Version=1.1"));
        Assert.Equal(DeviceMessageType.ACK, (await second.Receive())!.Type);
        Assert.True(await Daemon.Until(first.IsClosedByServer));
        Assert.False(second.IsClosedByServer());
    }

    [Fact]
    public async Task Disconnection_stores_its_time_and_the_traffic()
    {
        // Each device connects, registers and disconnects when its using block ends, and the
        // helper returns the device's row ID.
        async Task<int> Goodbye(string serialNumber)
        {
            using var device = await DeviceClient.Connect();
            await device.Register(serialNumber);
            await using var db = _daemon.NewContext();
            return db.Devices.Single(d => d.SerialNumber == serialNumber).ID;
        }
        bool Stored(int id)
        {
            var row = _daemon.NewContext().Devices.Single(d => d.ID == id);
            // Stored means the disconnection time and both traffic counters have been written.
            return row.LastDisconnectionTime != null && row.TotalReceived > 0 && row.TotalSend > 0;
        }
        var id = await Goodbye("SN-BYE");
        Assert.True(await Daemon.Until(() => Stored(id)));

        // The server drops the daemon's database connections: the statistics batch that meets the
        // dropped connection is lost, the next ones are stored.
        await using (var admin = _daemon.NewContext())
            await admin.Database.ExecuteSqlRawAsync(
                "SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = current_database() AND pid <> pg_backend_pid()");
        // Clears this process's Npgsql pools, which the in-process daemon also draws connections
        // from.
        Npgsql.NpgsqlConnection.ClearAllPools();
        var lost = await Goodbye("SN-LOST");
        // Only the disconnection time of SN-LOST is awaited, since its statistics batch may be
        // lost.
        await Daemon.Until(() => _daemon.NewContext().Devices.Single(d => d.ID == lost).LastDisconnectionTime != null);
        await Task.Delay(1500); // the statistics service takes its queue every 500 ms
        id = await Goodbye("SN-BACK");
        Assert.True(await Daemon.Until(() => Stored(id)));
    }
}
