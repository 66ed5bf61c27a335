/*
 * Reads and writes users, device types and devices through the ApplicationDbContext it is given.
 * Each lookup returns the first matching row or null, even though the task types are non-nullable
 * and the ! operators only silence the warning. The two write methods look the row up by ATID, add
 * a new one when none is found, overwrite its fields and save at once, so every call is its own
 * save. Dispose leaves the context alone.
 */
using System.Text;
using CENC.Data;
using Microsoft.EntityFrameworkCore;
using Oblatia.CENC.Crypto;
using Oblatia.CENC.Domain.Entities;

namespace Oblatia.CENC.Application.Services;

/// <summary>
/// The registers and journals AMR software reads and writes, over ApplicationDbContext.
/// </summary>
public class JournalsProviderBase : IJournalsService
{
    private readonly ApplicationDbContext _db;

    public JournalsProviderBase(ApplicationDbContext db) => _db = db;

    public Task<DeviceType> DeviceType(int ID) => _db.DeviceTypes.FirstOrDefaultAsync(x => x.ID == ID)!;

    public Task<Device> GetDeviceByATID(uint ATID) =>
        _db.Devices.Include(x => x.DeviceType).FirstOrDefaultAsync(x => x.ATID == ATID)!;

    public Task<User> GetUserByATID(uint ATID) => _db.Users.FirstOrDefaultAsync(x => x.ATID == ATID)!;

    public Task<User> GetUserByUserName(string UserName) => _db.Users.FirstOrDefaultAsync(x => x.UserName == UserName)!;

    public Task<DeviceType> GetDeviceTypeByATID(uint ATID) => _db.DeviceTypes.FirstOrDefaultAsync(x => x.ATID == ATID)!;

    public async Task WriteUser(uint userATID, string Name, string Password)
    {
        var user = await GetUserByATID(userATID);
        if (user == null)
        {
            // A new user gets the role named "user", or a null role if no such role exists. An
            // existing user keeps the role it already has.
            user = new User { ATID = userATID, Role = await _db.Roles.FirstOrDefaultAsync(r => r.Name == "user") };
            _db.Users.Add(user);
        }
        user.UserName = Name;
        // Only the SHA-256 hash of the ASCII bytes is stored. Characters outside ASCII become '?'
        // before hashing, so passwords that differ only in those characters hash alike.
        user.UserPasswordHash = HashGenerator.GenerateHash(Encoding.ASCII.GetBytes(Password));
        await _db.SaveChangesAsync();
    }

    public async Task WriteDeviceType(uint ATID, string typeName, string driverName)
    {
        var type = await GetDeviceTypeByATID(ATID);
        if (type == null)
            _db.DeviceTypes.Add(type = new DeviceType { ATID = ATID });
        type.TypeName = typeName;
        type.DriverName = driverName;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Both bounds are inclusive, and each device comes with its DeviceType loaded.
    /// </summary>
    public async Task<IEnumerable<Device>> GetDeviceByChangeConfigPeriod(DateTime startTime, DateTime endTime) =>
        await _db.Devices.Include(x => x.DeviceType)
            .Where(x => x.LastConfigurationChange >= startTime && x.LastConfigurationChange <= endTime).ToListAsync();

    public void Dispose()
    {
    }
}
