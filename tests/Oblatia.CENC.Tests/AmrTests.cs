/*
 * Runs the AMR protocol against the shared daemon fixture. Each test opens its own AMR client and,
 * where a device is needed, a DeviceClient that registers first, so the daemon has a row and a
 * session to act on. Body requires an ACK and strips its first two payload bytes. Error, from
 * AmrClient, requires a NAK and reads its code. Seconds turns a time into the uint count from
 * Epoch that RDJOURNAL and RDPOOLCONFIG take as period bounds. All tests share one database, so
 * each test uses its own serial numbers and register keys.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Registers;
using Xunit;
using static Oblatia.CENC.Tests.AmrClient;

namespace Oblatia.CENC.Tests;

[Collection(nameof(Daemon))]
public class AmrTests
{
    /// <summary>
    /// Zero point of Seconds: Epoch itself gives 0, and one hour after it gives 3600.
    /// </summary>
    private static readonly DateTime Epoch = new(2001, 1, 1);
    private readonly Daemon _daemon;

    public AmrTests(Daemon daemon) => _daemon = daemon;

    /// <summary>
    /// The cast drops fractions, so 90.7 seconds after Epoch gives 90.
    /// </summary>
    public static uint Seconds(DateTime time) => (uint)(time - Epoch).TotalSeconds;

    public static byte[] Body(Application.Messages.AmrMessage ack)
    {
        Assert.Equal(AmrMessageType.ACK, ack.Type);
        // Slicing keeps everything after the two leading bytes, so an ACK that carries only those
        // two bytes gives an empty body.
        return ack.AppLevelPayload[2..].ToArray();
    }

    [Fact]
    public async Task Info_is_answered_before_login()
    {
        using var amr = await Connect();
        Assert.Equal(AdminToolsInfo.Instance.GetInfoStringForAdminTools(), Body(await amr.Request(AmrMessageType.INFO)));
    }

    [Fact]
    public async Task Logon_checks_the_password_and_logoff_ends_the_login()
    {
        using var amr = await Connect();
        // Before LOGON, a request that needs a login is refused with INVALID_CREDENTIALS, and a
        // wrong password is refused with ACCESS_DENIED.
        Assert.Equal(AmrErrorCode.INVALID_CREDENTIALS, Error(await amr.Request(AmrMessageType.RDSTATE, (byte)0, 1u)));
        Assert.Equal(AmrErrorCode.ACCESS_DENIED, Error(await amr.Request(AmrMessageType.LOGON, "admin\0wrong")));
        Body(await amr.Request(AmrMessageType.LOGON, "admin\0admin"));
        Body(await amr.Request(AmrMessageType.RDSTATE, (byte)0, 1u));
        Body(await amr.Request(AmrMessageType.LOGOFF));
        // LOGOFF puts the connection back in its state before LOGON, so the same RDSTATE is
        // refused again.
        Assert.Equal(AmrErrorCode.INVALID_CREDENTIALS, Error(await amr.Request(AmrMessageType.RDSTATE, (byte)0, 1u)));
    }

    [Fact]
    public async Task Rdstate_tells_the_system_address_and_the_connection()
    {
        using var device = await DeviceClient.Connect();
        await device.Register("SN-STATE");
        // The ATID is read from the database because RDSTATE addresses a device by ATID, while its
        // answer carries the SystemAddress.
        var atid = _daemon.NewContext().Devices.Single(d => d.SerialNumber == "SN-STATE").ATID;
        using var amr = await LogOn();
        var state = Body(await amr.Request(AmrMessageType.RDSTATE, (byte)0, atid));
        Assert.Equal(device.SystemAddress, BitConverter.ToUInt32(state));
        // Byte 4, after the four-byte address, is 1 while the device's connection is open.
        Assert.Equal(1, state[4]);
    }

    [Fact]
    public async Task Registers_are_written_and_read()
    {
        using var amr = await LogOn();
        // A user record is the key followed by a NUL-terminated name and password. The read-back
        // returns an empty password, yet the LOGON further down shows the password was stored.
        Body(await amr.Request(AmrMessageType.WRREG, (byte)ServerRegisters.USER_REGISTERS, 500u, "operator\0", "secret\0"));
        var user = UserRegisterRecord.BytesToUserDTO(Body(await amr.Request(AmrMessageType.RDREG, (byte)ServerRegisters.USER_REGISTERS, 500u)));
        Assert.Equal(("operator", ""), (user.UserName, user.Password));

        Body(await amr.Request(AmrMessageType.WRREG, (byte)ServerRegisters.DEVICE_TYPE_REGISTERS, 600u, "Meter\0", "driver\0"));
        var type = DeviceTypeRegisterRecord.BytesToDeviceTypeDTO(Body(await amr.Request(AmrMessageType.RDREG, (byte)ServerRegisters.DEVICE_TYPE_REGISTERS, 600u)));
        Assert.Equal(("Meter", "driver"), (type.TypeName, type.DriverName));

        using (var device = await DeviceClient.Connect())
            await device.Register("SN-REG");
        var atid = _daemon.NewContext().Devices.Single(d => d.SerialNumber == "SN-REG").ATID;
        // The session's own update of the row (its INF tags) comes first.
        Assert.True(await Daemon.Until(() => _daemon.NewContext().DeviceTags.Any(t => t.Device!.ATID == atid)));
        // A device record is the ATID, a uint 0, a ushort 0, then the serial and an empty string,
        // each NUL-terminated. An ATID of 99999, which the test expects no device to hold, is
        // refused with INVALID_INPUT_PARAMETERS.
        Body(await amr.Request(AmrMessageType.WRREG, (byte)ServerRegisters.DEVICE_REGISTERS, atid, 0u, (ushort)0, "SN-REG2\0", "\0"));
        var device2 = DeviceRegisterRecord.BytesToDevice(Body(await amr.Request(AmrMessageType.RDREG, (byte)ServerRegisters.DEVICE_REGISTERS, atid)));
        Assert.Equal("SN-REG2", device2.SerialNumber);
        Assert.Equal(AmrErrorCode.INVALID_INPUT_PARAMETERS,
            Error(await amr.Request(AmrMessageType.WRREG, (byte)ServerRegisters.DEVICE_REGISTERS, 99999u, 0u, (ushort)0, "X\0", "\0")));

        // The debug journal register is keyed by a single journal-code byte rather than a uint.
        Assert.Equal(new byte[] { 1 }, Body(await amr.Request(AmrMessageType.RDREG, (byte)ServerRegisters.DEBUG_JOURNAL_REGISTERS, (byte)JournalCode.AMR)));
        var depth = Body(await amr.Request(AmrMessageType.RDREG, (byte)ServerRegisters.JSONRNAL_DEPTH_REGISTERS, (byte)JournalCode.START));
        Assert.Equal((byte)JournalCode.START, depth[0]);
        // The depth answer echoes the journal code in byte 0 and carries a uint from byte 1. The
        // test only requires that value to be at least 4.
        Assert.True(BitConverter.ToUInt32(depth, 1) >= 4);
        // An unknown register number counts as a request error, not an input error.
        Assert.Equal(AmrErrorCode.INVALID_REQUEST, Error(await amr.Request(AmrMessageType.RDREG, (byte)99, 1u)));

        // The operator user written above can log on, but it is refused further user writes with
        // ACCESS_DENIED.
        using var other = await LogOn("operator", "secret");
        Assert.Equal(AmrErrorCode.ACCESS_DENIED,
            Error(await other.Request(AmrMessageType.WRREG, (byte)ServerRegisters.USER_REGISTERS, 501u, "x\0", "y\0")));
    }

    [Fact]
    public async Task Rdjournal_reads_back_the_journal_of_a_period()
    {
        // Starting two seconds before now keeps this test's own LOGON inside the period.
        var from = Seconds(DateTime.UtcNow) - 2; // the daemon adds the local offset
        using var amr = await LogOn();
        var lines = Encoding.ASCII.GetString(Body(await amr.Request(AmrMessageType.RDJOURNAL, (byte)JournalCode.AMR, from, from + 3600)));
        Assert.Contains("Received message : LOGON", lines);
        // A period with no entries is answered with the single byte 1, not an empty body. The 0 to
        // 100 window lies right at Epoch, long before the daemon started.
        Assert.Equal(new byte[] { 1 }, Body(await amr.Request(AmrMessageType.RDJOURNAL, (byte)JournalCode.AMR, 0u, 100u)));
        // Journal code 9 is refused as INVALID_REQUEST.
        Assert.Equal(AmrErrorCode.INVALID_REQUEST, Error(await amr.Request(AmrMessageType.RDJOURNAL, (byte)9, from, from + 3600)));
    }

    [Fact]
    public async Task Rdpoolconfig_lists_the_devices_changed_in_a_period()
    {
        // Unlike the journal test, this one uses local time, with one second of margin before the
        // device registers.
        var from = Seconds(DateTime.Now) - 1;
        using (var device = await DeviceClient.Connect())
            await device.Register("SN-POOLCONFIG");
        // Waiting for DirectAccessPort to be set ensures the device's change is stored before the
        // period is queried. The fixture's settings turn direct access on.
        await Daemon.Until(() => _daemon.NewContext().Devices.Single(d => d.SerialNumber == "SN-POOLCONFIG").DirectAccessPort != null);
        using var amr = await LogOn();
        var list = Body(await amr.Request(AmrMessageType.RDPOOLCONFIG, (byte)0, from, from + 3600));
        Assert.Contains("SN-POOLCONFIG", Encoding.ASCII.GetString(list));
        // A period in which no device changed gives a body of exactly 19 bytes.
        Assert.Equal(19, Body(await amr.Request(AmrMessageType.RDPOOLCONFIG, (byte)0, 0u, 100u)).Length);
    }

    [Fact]
    public async Task Dac_reaches_the_device_and_its_answer_comes_back_until_logoff()
    {
        using var device = await DeviceClient.Connect();
        await device.Register("SN-AMRDAC");
        using var amr = await LogOn();
        // DACSTART makes the daemon send DCDataEnabled to the device.
        Body(await amr.Request(AmrMessageType.DACSTART, (byte)DeviceMessageType.DCSTART, device.SystemAddress));
        Assert.Equal(DeviceMessageType.DCDataEnabled, (await device.Receive())!.Type);

        // DAC carries the four-byte address followed by raw ASCII. The device sees DCDataEnabled
        // again first, then the data in a TypeDAC_DAK.
        Body(await amr.Request(AmrMessageType.DAC, device.SystemAddress, "hello"));
        Assert.Equal(DeviceMessageType.DCDataEnabled, (await device.Receive())!.Type);
        var toDevice = await device.Receive();
        Assert.Equal(DeviceMessageType.TypeDAC_DAK, toDevice!.Type);
        Assert.Equal("hello", Encoding.ASCII.GetString(toDevice.AppLevelPayload.Span));

        // Device data comes back to the AMR client unasked, as a DAC whose payload is the
        // four-byte address followed by the data.
        await device.Send(DeviceMessageType.TypeDAC_DAK, Encoding.ASCII.GetBytes("world"));
        var answer = await amr.Receive();
        Assert.Equal(AmrMessageType.DAC, answer!.Type);
        Assert.Equal(BitConverter.GetBytes(device.SystemAddress).Concat(Encoding.ASCII.GetBytes("world")), answer.AppLevelPayload.ToArray());

        // LOGOFF ends direct access, and the device receives DCDataDisabled.
        Body(await amr.Request(AmrMessageType.LOGOFF));
        Assert.Equal(DeviceMessageType.DCDataDisabled, (await device.Receive())!.Type);

        Body(await amr.Request(AmrMessageType.LOGON, "admin\0admin"));
        // After a fresh login, this address is refused with DEVICE_NOT_ALLOWED_BY_IP for DAC and
        // DEVICE_NOT_CONNECTED for DACSTART.
        Assert.Equal(AmrErrorCode.DEVICE_NOT_ALLOWED_BY_IP, Error(await amr.Request(AmrMessageType.DAC, 0xFFFFFFF0u, "x")));
        Assert.Equal(AmrErrorCode.DEVICE_NOT_CONNECTED,
            Error(await amr.Request(AmrMessageType.DACSTART, (byte)DeviceMessageType.DCSTART, 0xFFFFFFF0u)));

        // A DAC without a DACSTART before it still enables the device first.
        Body(await amr.Request(AmrMessageType.DAC, device.SystemAddress, "again"));
        Assert.Equal(DeviceMessageType.DCDataEnabled, (await device.Receive())!.Type);
        Assert.Equal(DeviceMessageType.TypeDAC_DAK, (await device.Receive())!.Type);
        // Closing the AMR socket without LOGOFF disables the device in the same way.
        amr.Dispose();
        Assert.Equal(DeviceMessageType.DCDataDisabled, (await device.Receive())!.Type);
    }
}
