/*
 * Entity Framework Core context that maps devices, device types, tags, users, groups and
 * connection sessions, and declares their keys, relationships and indexes in OnModelCreating. It
 * also offers device-level operations. A lookup by serial number returns a DTO. Registration
 * creates any missing device type and "Default group" row, then assigns a system address and ATID.
 * A raw SQL reader streams rows through a mapper, and an update applies reported device state and
 * tags. Registration draws on static pools and a static lock, so every context instance in the
 * process shares them.
 */
using CENC.Data.Config;
using Oblatia.CENC.Data;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Daemon;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Entities;
using Oblatia.CENC.Domain.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Data.Common;
using System.Reflection;

namespace CENC.Data
{
    public class ApplicationDbContext : DbContext
    {
        /// <summary>
        /// Source of "now" for registration timestamps and, converted to UTC, for tag update times
        /// in UpdateDeviceInfo.
        /// </summary>
        private readonly IClock _clock;
        /// <summary>
        /// Синхронизатор регистрации
        /// </summary>
        private static readonly object _registrationSyncRoot = new object();


        public ApplicationDbContext(
            DbContextOptions<ApplicationDbContext> options,
            IClock clock)
            : base(options)
        {
            _clock = clock;
        }
        /// <summary>
        /// Список устройств
        /// </summary>
        public DbSet<Device> Devices { get; set; }

        public DbSet<DeviceConnectionStateTemp> DeviceConnectionStateTemps { get; set; }

        public DbSet<DeviceTag> DeviceTags { get; set; }
        public DbSet<DeviceType> DeviceTypes { get; set; }
        public DbSet<InfTag> InfTags { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<Group> Groups { get; set; }
        public DbSet<UserRole> Roles { get; set; }
        public DbSet<DevicesUsersAdditionalInformation> DevicesUsersAdditionalInformation { get; set; }
        public DbSet<UsersGroups> UsersGroups { get; set; }
        public DbSet<DevicesGroups> DevicesGroups { get; set; }
        public DbSet<ConnectionSession> ConnectionSessions { get; set; }
        public DbSet<ConnectionSessionEvent> ConnectionSessionEvents { get; set; }

        /// <summary>
        /// Static, so every context instance in the process draws from these same pools;
        /// RegisterDevice calls Get on the address and ATID pools only when the caller passes no
        /// value.
        /// </summary>
        public static readonly ATIDPool ATIDPool = new ATIDPool(2048);
        public static readonly SystemAddressPool SystemAddressPool = new SystemAddressPool(2048);
        public static readonly DirectAccessPortsPool DirectAccessPortsPool = new DirectAccessPortsPool(2048);

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            base.OnConfiguring(optionsBuilder);
        }

        /// <summary>
        /// Composite keys make each join row unique per pair, so a device can hold a given tag,
        /// group or user link at most once.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder builder)
        {
            builder.Entity<DeviceConnectionStateTemp>().HasKey(x => x.Id);
            builder.Entity<DeviceTag>().HasKey(dt => new { dt.DeviceId, dt.TagId });

            builder.Entity<DevicesGroups>().HasKey(dg => new { dg.DeviceID, dg.GroupID });

            builder.Entity<DevicesGroups>()
                .HasOne(dg => dg.Device)
                .WithMany(d => d.DeviceGroups)
                .HasForeignKey(dg => dg.DeviceID);

            builder.Entity<DevicesGroups>()
                .HasOne(dg => dg.Group)
                .WithMany(g => g.Devices)
                .HasForeignKey(dg => dg.GroupID);

            builder.Entity<UsersGroups>().HasKey(ug => new { ug.UserID, ug.GroupID });

            // The key is the pair DeviceID and UserID; the member name inside the anonymous type
            // does not change which properties form the key.
            builder.Entity<DevicesUsersAdditionalInformation>().HasKey(dun => new { DeiceID = dun.DeviceID, dun.UserID });

            // No HasForeignKey here or on the DeviceTag relationships below, so EF Core
            // conventions choose the foreign key properties.
            builder.Entity<DevicesUsersAdditionalInformation>()
                .HasOne(dun => dun.Device)
                .WithMany(d => d.DevicesUsersNames);

            builder.Entity<DevicesUsersAdditionalInformation>()
                .HasOne(dun => dun.User)
                .WithMany(u => u.DevicesUsersNames);

            builder.Entity<UsersGroups>()
                .HasOne(ug => ug.User)
                .WithMany(u => u.UserGroups)
                .HasForeignKey(ug => ug.UserID);

            builder.Entity<UsersGroups>()
                .HasOne(ug => ug.Group)
                .WithMany(g => g.Users)
                .HasForeignKey(ug => ug.GroupID);

            builder.Entity<DeviceTag>()
                .HasOne(dt => dt.Device)
                .WithMany(d => d.DeviceTags);

            builder.Entity<DeviceTag>()
                .HasOne(dt => dt.Tag)
                .WithMany(t => t.DeviceTags);

            builder.Entity<Device>()
                .HasOne(d => d.DeviceType)
                .WithMany(t => t.Devices)
                .HasForeignKey(d => d.DeviceTypeID);

            // Backs the serial-number lookups; inserting a second device with the same serial
            // fails at SaveChanges.
            builder.Entity<Device>()
                .HasIndex(d => d.SerialNumber)
                .IsUnique();


            // These device times use an explicit "timestamp" column type instead of the provider's
            // default mapping.
            builder.Entity<Device>()
                .Property(p => p.RegistrationDateTime)
                .HasColumnType("timestamp");
            builder.Entity<Device>()
                .Property(p => p.LastConfigurationChange)
                .HasColumnType("timestamp");
            builder.Entity<Device>()
                .Property(p => p.LastConnectionTime)
                .HasColumnType("timestamp");
            builder.Entity<Device>()
                .Property(p => p.LastDisconnectionTime)
                .HasColumnType("timestamp");
            builder.Entity<Device>()
                .Property(p => p.DeviceDateTime)
                .HasColumnType("timestamp");

            builder.Entity<User>()
                .HasIndex(u => u.UserName)
                .IsUnique();

            builder.Entity<DeviceType>()
                .HasIndex(dt => dt.TypeName)
                .IsUnique();

            // ATID and SystemAddress must be unique, so a pool value or caller-supplied value that
            // repeats an existing one makes the registration save throw.
            builder.Entity<Device>()
                .HasIndex(d => d.ATID)
                .IsUnique();

            builder.Entity<Device>()
                .HasIndex(d => d.SystemAddress)
                .IsUnique();

            // Not unique: several devices may share a DirectAccessPort value, or leave it null.
            builder.Entity<Device>()
                .HasIndex(d => d.DirectAccessPort);

            builder.Entity<Device>()
               .HasIndex(d => d.SystemAddress)
               .IsUnique();

            builder.Entity<Device>()
                    .Property(x => x.LocalEndPoint)
                    .IsRequired(false);

            // A value set before the first save is inserted; once the row exists, SaveChanges
            // ignores later assignments instead of writing them. The same holds for ATID below.
            builder.Entity<Device>()
                .Property(x => x.SystemAddress)
                .ValueGeneratedOnAdd()
                .Metadata
                .SetAfterSaveBehavior(PropertySaveBehavior.Ignore);

            builder.Entity<Device>()
                .Property(x => x.ATID)
                .ValueGeneratedOnAdd()
                .Metadata
                .SetAfterSaveBehavior(PropertySaveBehavior.Ignore);
            // Runs after the calls above, so any IEntityTypeConfiguration in this assembly can
            // override what was declared here.
            builder.ApplyConfigurationsFromAssembly(Assembly.GetExecutingAssembly());

            base.OnModelCreating(builder);
        }        
        /// <summary>
        /// AnyAsync asks the database only whether a match exists; no Device is loaded or tracked.
        /// </summary>
        public Task<bool> CheckDeviceExistBySerialNumberAsync(string serialNumber)
        {
            return Devices.AnyAsync(x => x.SerialNumber == serialNumber);
        }

        /// <summary>
        /// Read-only lookup: nothing is tracked, and the result is null when no device has the
        /// serial number.
        /// </summary>
        public async Task<DeviceData> GetDeviceBySerialNumberAsync(string serialNumber)
        {
            var device = await Devices
                .AsNoTracking()
                .Include(d => d.DeviceType)                  
                .FirstOrDefaultAsync(device => device.SerialNumber == serialNumber)
                .ConfigureAwait(false);
            
            // The type and the tags with their Tag are fetched by separate queries and attached to
            // the untracked device, so CreateDeviceDto sees them.
            if (device is not null)
            {
                var deviceType = await DeviceTypes
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.ID == device.DeviceTypeID);
                
                var deviceTags = await DeviceTags
                    .Include(x => x.Tag)
                    .Where(x => x.DeviceId == device.ID)
                    .AsNoTracking()
                    .ToArrayAsync()
                    .ConfigureAwait(false);
               
                device.DeviceType = deviceType;
                device.DeviceTags = deviceTags;
            }
            // The null-conditional call turns a missing device into a null result instead of an
            // exception.
            return device?.CreateDeviceDto();
        }

        /// <summary>
        /// Keyed on serial number: if a device already has it, that device is returned unchanged,
        /// even when the other arguments differ.
        /// </summary>
        public async Task<Device> RegisterDevice(string serialNumber, string deviceType, byte cryptoCode, byte hashCode, string protocol, uint? systemAddress = null, uint? atid = null, ushort? directAccessPort = null)
        {
            Device? device = await Devices.FirstOrDefaultAsync(x => x.SerialNumber == serialNumber)
                .ConfigureAwait(false);
            if (device is not null)
            {
                return device;
            }

            // May call SaveChanges itself, so a new device type is stored before the device even
            // if the device insert later fails.
            var type = GetOrCreateDeviceType(deviceType);

            // Checked once without the lock for the common case, then again inside it, because
            // another thread may have created the group while this one waited. The static lock
            // only coordinates threads within this process.
            Group? defaultGroup = Groups.FirstOrDefault(x => x.GroupName == "Default group");
            if (defaultGroup is null)
            {
                lock (_registrationSyncRoot)
                {
                    defaultGroup = Groups.FirstOrDefault(x => x.GroupName == "Default group");
                    if (defaultGroup is null)
                    {
                        defaultGroup = new Group()
                        {
                            GroupName = "Default group"
                        };

                        Groups.Add(defaultGroup);

                        // Saved at once so the new group has its database ID before the device's
                        // DevicesGroups link is built from it.
                        SaveChanges();
                    }
                }
            }

            device = new Device()
            {
                SerialNumber = serialNumber,
                DeviceType = type,
                RegistrationDateTime = _clock.Now,
                LastConfigurationChange = _clock.Now,
                CryptoAlgorithmCode = cryptoCode,
                HashAlgorithmCode = hashCode,
                Protocol = string.IsNullOrEmpty(protocol) ? "undefined" : protocol,
                DeviceGroups = new List<DevicesGroups>
                {
                    new DevicesGroups
                    {
                        GroupID = defaultGroup.ID
                    }
                }

            };
            // Handed to both pool Get calls below.
            var timeoutMS = 10000;

            // A caller-supplied value wins and leaves the pool untouched. For example,
            // systemAddress 5 gives the device 5, while null gives SystemAddressPool.Get(10000).
            // ATID follows the same rule.
            device.SystemAddress = systemAddress switch
            {
                not null => (uint)systemAddress,
                _ => SystemAddressPool.Get(timeoutMS)
            };
            device.ATID = atid switch
            {
                not null => (uint)atid,
                _ => ATIDPool.Get(timeoutMS)
            };
            // Copied as given, possibly null; no pool is consulted for the port.
            device.DirectAccessPort = directAccessPort;
                
            await Devices.AddAsync(device).ConfigureAwait(false);

            // A single save inserts the device together with its DevicesGroups row.
            await SaveChangesAsync();

            return device;
        }

        /// <summary>
        /// A new type gets an ATID one above the highest stored one, or 0 for the first type. For
        /// example, stored ATIDs 0 and 3 give the new type 4.
        /// </summary>
        private DeviceType GetOrCreateDeviceType(string deviceType)
        {
            var storedDeviceType = DeviceTypes.FirstOrDefault(x => x.TypeName == deviceType);
            if (storedDeviceType is null)
            {
                lock (_registrationSyncRoot)
                {
                    storedDeviceType = DeviceTypes.FirstOrDefault(x => x.TypeName == deviceType);
                    if (storedDeviceType is null)
                    {
                        storedDeviceType = new DeviceType()
                        {
                            DriverName = "",
                            TypeName = deviceType,
                            ATID = !DeviceTypes.Any() ? 0 : DeviceTypes.Max(x => x.ATID) + 1

                        };
                        DeviceTypes.Add(storedDeviceType);
                        SaveChanges();
                    }

                }
            }
            return storedDeviceType;
        }

        /// <summary>
        /// Iterator method: nothing runs until the result is enumerated. The connection opens at
        /// the first MoveNext and closes in the finally block when enumeration ends or the
        /// enumerator is disposed.
        /// </summary>
        public IEnumerable<T> ExecuteRawSqlSync<T>(string sqlCommand, Func<DbDataReader, T> mapper)
        {
            // The command text runs exactly as passed, with no parameters added.
            var connection = Database.GetDbConnection();
            using var command = connection.CreateCommand();
            command.CommandText = sqlCommand;
            command.CommandType = System.Data.CommandType.Text;

            try
            {
                Database.OpenConnection();
                using var result = command.ExecuteReader();
                while (result.Read())
                {
                    // The mapper receives the live reader positioned on the current row, so it
                    // must read its values before the next row is requested.
                    yield return mapper(result);

                }
            }
            finally
            {
                Database.CloseConnection();
            }

        }

        /// <summary>
        /// Copies changed scalar fields from the DTO, upserts the reported tags, then clears the
        /// LastGap tag. Exceptions reach the caller.
        /// </summary>
        public async Task UpdateDeviceInfo(DeviceData dto)
        {
            try
            {
                // Tracked load with tags, their Tag and the type; if no device has dto.Id, the
                // method returns without doing anything.
                var device = await Devices
                .Include(x => x.DeviceTags)
                .ThenInclude(x => x.Tag)
                .Include(x => x.DeviceType)
                .FirstOrDefaultAsync(x => x.ID == dto.Id).ConfigureAwait(false);
                if (device is not null)
                {
                    var deviceChanged = false;

                    // Because DeviceDateTime is copied here first, the comparison for it below
                    // finds the values equal. The copy is still persisted by the tag save further
                    // down, since the entity is tracked.
                    device.DeviceDateTime = dto.DeviceDateTime;
                    if (device.SerialNumber != dto.SerialNumber)
                    {
                        device.SerialNumber = dto.SerialNumber;
                        deviceChanged = true;
                    }
                    if (device.LastConnectionTime != dto.LastConnectionTime)
                    {
                        device.LastConnectionTime = dto.LastConnectionTime;
                        deviceChanged = true;
                    }

                    if (device.DisconnectionTimeout != dto.DisconnectionTimeout)
                    {
                        device.DisconnectionTimeout = dto.DisconnectionTimeout;
                        deviceChanged = true;
                    }

                    if (device.DeviceDateTime != dto.DeviceDateTime)
                    {
                        device.DeviceDateTime = dto.DeviceDateTime;
                        deviceChanged = true;
                    }
                    if (device.LastConfigurationChange != dto.LastConfigurationChange)
                    {
                        device.LastConfigurationChange = dto.LastConfigurationChange;
                        deviceChanged = true;
                    }
                    if (device.DeviceIP != dto.DeviceIP)
                    {
                        device.DeviceIP = dto.DeviceIP;
                        deviceChanged = true;
                    }
                    if (device.LocalEndPoint != dto.LocalEndPoint)
                    {
                        device.LocalEndPoint = dto.LocalEndPoint;
                        deviceChanged = true;
                    }
                    // Protocol is compared with the string form of ProtocolVersion.
                    if (device.Protocol != dto.ProtocolVersion.GetString())
                    {
                        device.Protocol = dto.ProtocolVersion.GetString();
                        deviceChanged = true;
                    }
                    if (device.AuthKey != dto.AuthKey)
                    {
                        device.AuthKey = dto.AuthKey;
                        deviceChanged = true;
                    }
                    // Marking the entry Modified writes every mapped property, except
                    // SystemAddress and ATID, which are configured to be ignored after save.
                    if (deviceChanged)
                    {
                        Entry(device).State = EntityState.Modified;
                        await SaveChangesAsync();
                    }
                    // One timestamp is shared by every tag added or changed in this call.
                    var nowUTC = _clock.Now.ToUniversalTime();

                    // A tag name with no InfTag row is skipped without error. An existing tag is
                    // updated only when its value differs, so LastUpdateDateTime records the last
                    // change, not the last report.
                    foreach (var tag in dto.DeviceTags)
                    {
                        var tagKey = tag.Key.GetString();
                        var tagInDb = await DeviceTags.FirstOrDefaultAsync(x => x.DeviceId == device.ID && x.Tag.TagName == tagKey);
                        if (tagInDb is null)
                        {
                            var refTag = await InfTags.FirstOrDefaultAsync(x => x.TagName == tagKey)
                                .ConfigureAwait(false);
                            if (refTag is not null)
                            {
                                var newTag = new DeviceTag
                                {
                                    DeviceId = device.ID,
                                    TagId = refTag.ID,
                                    TagValue = tag.Value,
                                    LastUpdateDateTime = nowUTC
                                };
                                await DeviceTags.AddAsync(newTag).ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            if (tagInDb.TagValue != tag.Value)
                            {
                                tagInDb.LastUpdateDateTime = nowUTC;
                                tagInDb.TagValue = tag.Value;
                                Entry(tagInDb).State = EntityState.Modified;
                            }
                        }
                    }
                    // A single save covers all the tag inserts and updates from the loop.
                    await SaveChangesAsync();

                    // Looked up among the tags loaded at the start. Clearing runs after the
                    // upsert, so a LastGap value sent in this same DTO ends up empty; without a
                    // LastGap tag, no extra save happens.
                    var lastGap = device.DeviceTags.FirstOrDefault(x => x.Tag.TagName == "LastGap");
                    if (lastGap is not null)
                    {
                        lastGap.TagValue = "";
                        Entry(lastGap).State = EntityState.Modified;
                        await SaveChangesAsync();
                    }
                }
            }
            catch (Exception)
            {
                // The caller sees the failure; the daemon's queue worker journals it.
                throw;
            }            
        }
    }
}
