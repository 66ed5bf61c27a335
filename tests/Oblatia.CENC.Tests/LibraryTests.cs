/*
 * Tests library code directly against its own database, "cenc_libtest", without a daemon. It
 * covers web login and passwords, device registration from the address pools, embedded resources,
 * CRC16 byte order and XTEA block handling.
 */
using System.Text;
using CENC.Data;
using Microsoft.EntityFrameworkCore;
using Oblatia.CENC.Crypto;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Infrastructure.Time;
using Oblatia.CENC.Infrastructure.WebAuth;
using Oblatia.CENC.SharedResources.Properties;
using Xunit;

namespace Oblatia.CENC.Tests;

public class LibraryTests
{
    /// <summary>
    /// The options are shared by every test here. Each NewContext builds a fresh context on them
    /// with the default clock.
    /// </summary>
    private static readonly DbContextOptions<ApplicationDbContext> Options = Database.Create("cenc_libtest");

    private static ApplicationDbContext NewContext() => new(Options, new DefaultClock());

    [Fact]
    public async Task WebAuthService_registers_logs_in_and_changes_password()
    {
        // The signing key is the host's to set; HS256 wants at least 256 bits.
        AuthOptions.Key = "test-signing-key-of-at-least-32-bytes";
        await using var db = NewContext();
        db.Users.RemoveRange(db.Users); // the first user registers on an empty table
        await db.SaveChangesAsync();
        var auth = new WebAuthService(db);

        var user = await auth.Register("alice", "Alice@example.org", "secret1");
        Assert.NotNull(user);
        // A second registration under an existing user name returns null, even with a different
        // email.
        Assert.Null(await auth.Register("alice", "other@example.org", "secret1"));

        var logged = await auth.Login("alice@example.org", "secret1");
        Assert.Equal("user", logged!.Role!.Name);
        // The token has three dot-separated parts, the header.payload.signature shape of a JWT.
        Assert.Equal(3, logged.Token!.Split('.').Length);
        Assert.Null(await auth.Login("alice@example.org", "wrong"));

        // A five-character password is refused and a six-character one accepted, which pins the
        // minimum length at six.
        Assert.False(await auth.ChangePassword(user!.ID, "12345"));
        Assert.True(await auth.ChangePassword(user.ID, "123456"));
        Assert.NotNull(await auth.Login("alice@example.org", "123456"));

        // Passwords of the same length that differ in letters outside ASCII are told apart.
        Assert.NotNull(await auth.Register("boris", "boris@example.org", "пароль"));
        Assert.Null(await auth.Login("boris@example.org", "секрет"));
        Assert.NotNull(await auth.Login("boris@example.org", "пароль"));
    }

    [Fact]
    public async Task RegisterDevice_takes_addresses_from_the_pools_and_keeps_the_row_of_a_serial_number()
    {
        await using (var db = NewContext())
        {
            // Both pools must be filled before RegisterDevice can take a system address and an
            // ATID from them.
            ApplicationDbContext.SystemAddressPool.Fill(db, null!);
            ApplicationDbContext.ATIDPool.Fill(db, null!);
        }
        await using var first = NewContext();
        var device = await first.RegisterDevice("SN-POOL", "TypeA", 0, 1, "NewVersion");
        Assert.NotEqual(0u, device.SystemAddress);
        Assert.NotEqual(0u, device.ATID);

        await using var second = NewContext();
        // Registering the same serial again, even with another type, returns the same row with the
        // same system address.
        var again = await second.RegisterDevice("SN-POOL", "TypeB", 0, 1, "NewVersion");
        Assert.Equal(device.ID, again.ID);
        Assert.Equal(device.SystemAddress, again.SystemAddress);

        var data = await second.GetDeviceBySerialNumberAsync("SN-POOL");
        Assert.Equal(device.ATID, data.ATID);
        Assert.Equal(ProtocolVersion.NewVersion, data.ProtocolVersion);
        // An unknown serial number yields null rather than an exception.
        Assert.Null(await second.GetDeviceBySerialNumberAsync("SN-NONE"));

        data.DeviceTags[InfTags.Version] = "1.1";
        data.DeviceTags[InfTags.SerialNumber] = "SN-POOL";
        await second.UpdateDeviceInfo(data);
        await using var third = NewContext();
        var tags = await third.DeviceTags.Include(t => t.Tag).Where(t => t.DeviceId == device.ID).ToListAsync();
        Assert.Contains(tags, t => t.Tag.TagName == "Version" && t.TagValue == "1.1");
        // Only the two tags that were set are stored for the device.
        Assert.Equal(2, tags.Count);
    }

    [Fact]
    public void Resource_strings_are_embedded()
    {
        Assert.StartsWith("Ошибка соединения с базой данных", Resources.DB_CONNECTION_ERROR);
    }

    [Fact]
    public void Crc16_is_modbus_and_ce_order_is_high_byte_first()
    {
        var data = Encoding.ASCII.GetBytes("123456789");
        // "123456789" is the standard CRC check input, and 0x4B37 is the CRC-16/MODBUS check
        // value.
        var crc = Crc.Crc16(data, data.Length);
        Assert.Equal(0x4B37, crc);
        // In CE order the high byte comes first: 0x4B, then 0x37.
        Assert.Equal(new byte[] { 0x4B, 0x37 }, CRC16Util.GetBytesCeOrder(crc));
        Assert.Equal(crc, CRC16Util.GetCeOrderCrc(CRC16Util.GetBytesCeOrder(crc)));
    }

    [Fact]
    public void Xtea_encrypts_whole_blocks_and_keeps_a_partial_block()
    {
        // The key is the 16 bytes 0 through 15.
        var xtea = new XTEA(Enumerable.Range(0, 16).Select(i => (byte)i).ToArray());
        var plain = Encoding.ASCII.GetBytes("ABCDEFGHIJ");
        var encrypted = xtea.Encrypt(plain);
        Assert.Equal(plain.Length, encrypted.Length);
        Assert.NotEqual(plain[..8], encrypted[..8]);
        // With 8-byte blocks, the 10-byte input has its first 8 bytes encrypted and its trailing 2
        // bytes left as they are.
        Assert.Equal(plain[8..], encrypted[8..]);
        Assert.Equal(plain, xtea.Decrypt(encrypted));
        // NullChipher returns its input unchanged.
        Assert.Equal(plain, new NullChipher().Encrypt(plain));
    }
}
