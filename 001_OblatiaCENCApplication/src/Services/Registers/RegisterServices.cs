/*
 * Adapts users, device types, devices and journal depths to the IRegisterService Read/Write pair,
 * turning entities into register records and back. The user and device-type services call
 * IJournalsService and block on its tasks with GetAwaiter().GetResult(), so they run synchronously
 * and rethrow failures unwrapped. Reads return null when nothing matches. Writes of users and
 * device types create or update, while the device register only edits rows that already exist.
 */
using CENC.Data;
using Microsoft.EntityFrameworkCore;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Registers;
using Oblatia.CENC.Logger;

namespace Oblatia.CENC.Application.Services.Registers;

public class UsersRegisterService : IRegisterService<UserRegisterRecord>
{
    private readonly IJournalsService _journals;

    public UsersRegisterService(IJournalsService journals) => _journals = journals;

    /// <summary>
    /// The password is never read back.
    /// </summary>
    public UserRegisterRecord? Read(uint ATID)
    {
        var user = _journals.GetUserByATID(ATID).GetAwaiter().GetResult();
        return user == null ? null : new UserRegisterRecord { ATID = user.ATID, UserName = user.UserName };
    }

    public bool Write(UserRegisterRecord registerItem)
    {
        // Returns true whenever WriteUser completes. If WriteUser fails, the exception propagates
        // instead of a false result.
        _journals.WriteUser(registerItem.ATID, registerItem.UserName, registerItem.Password).GetAwaiter().GetResult();
        return true;
    }
}

public class DeviceTypesRegisterService : IRegisterService<DeviceTypeRegisterRecord>
{
    private readonly IJournalsService _journals;

    public DeviceTypesRegisterService(IJournalsService journals) => _journals = journals;

    public DeviceTypeRegisterRecord? Read(uint ATID)
    {
        var type = _journals.GetDeviceTypeByATID(ATID).GetAwaiter().GetResult();
        return type == null ? null : new DeviceTypeRegisterRecord { ATID = type.ATID, TypeName = type.TypeName, DriverName = type.DriverName };
    }

    public bool Write(DeviceTypeRegisterRecord registerItem)
    {
        _journals.WriteDeviceType(registerItem.ATID, registerItem.TypeName, registerItem.DriverName).GetAwaiter().GetResult();
        return true;
    }
}

public class DevicesRegister : IRegisterService<DeviceRegisterRecord>
{
    private readonly IJournalsService _journals;
    private readonly ApplicationDbContext _db;

    public DevicesRegister(IJournalsService journals, ApplicationDbContext db)
    {
        _journals = journals;
        _db = db;
    }

    public DeviceRegisterRecord? Read(uint ATID)
    {
        var device = _journals.GetDeviceByATID(ATID).GetAwaiter().GetResult();
        // A device without a direct-access port reads as port 0, and one whose type is not loaded
        // reads with an empty type name.
        return device == null ? null : new DeviceRegisterRecord
        {
            ATID = device.ATID,
            SystemAddress = device.SystemAddress,
            DirectAccessPort = device.DirectAccessPort ?? 0,
            SerialNumber = device.SerialNumber,
            TypeName = device.DeviceType?.TypeName ?? "",
        };
    }

    /// <summary>
    /// Changes the serial number of the device of that ATID; false when there is none.
    /// </summary>
    public bool Write(DeviceRegisterRecord registerItem)
    {
        // Queries the context directly rather than through the journals service, so the type is
        // not loaded. Only SerialNumber is taken from the record; SystemAddress, port and type
        // name are ignored.
        var device = _db.Devices.FirstOrDefault(x => x.ATID == registerItem.ATID);
        if (device == null)
            return false;
        device.SerialNumber = registerItem.SerialNumber;
        _db.SaveChanges();
        return true;
    }
}

/// <summary>
/// Rows each journal holds in the log store; the depth is the store's, so it cannot be written.
/// </summary>
public class JournalsDepthService : IRegisterService<JournalDepthRegisterRecord>
{
    public JournalDepthRegisterRecord? Read(uint ATID)
    {
        // Aliases such as ERROR or DEVICE share values with ERRORS and DEVICES, so they pick the
        // same logger. Any code without an arm returns null.
        var journal = (JournalCode)ATID;
        var logger = journal switch
        {
            JournalCode.START => "CENC.Start",
            JournalCode.CONFIG => "CENC.Config",
            JournalCode.ERRORS => "CENC.Errors",
            JournalCode.AMR => "CENC.Amr",
            JournalCode.DEVICES => "CENC.Device",
            _ => null,
        };
        if (logger == null)
            return null;
        // A fresh LogDbContext is opened and disposed on each read. The depth is the count of rows
        // whose Logger equals the chosen name, cast to uint.
        using var logs = new LogDbContext();
        return new JournalDepthRegisterRecord { JournalCode = journal, Depth = (uint)logs.Logs.Count(x => x.Logger == logger) };
    }

    public bool Write(JournalDepthRegisterRecord registerItem) => false;
}
