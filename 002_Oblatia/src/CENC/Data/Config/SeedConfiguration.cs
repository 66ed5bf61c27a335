using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Oblatia.CENC.Crypto;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Entities;

namespace CENC.Data.Config;

/// <summary>
/// Roles "admin" and "user".
/// </summary>
public class UserRoleConfiguration : IEntityTypeConfiguration<UserRole>
{
    public void Configure(EntityTypeBuilder<UserRole> builder) => builder.HasData(
        new UserRole { ID = 1, Name = "admin" },
        new UserRole { ID = 2, Name = "user" });
}

/// <summary>
/// The default administrator: admin / admin (change it after the first login). Seeded with ID 1,
/// so new users start at 2.
/// </summary>
public class UserConfiguration : IEntityTypeConfiguration<User>
{
    public const string DefaultAdminPassword = "admin";

    public void Configure(EntityTypeBuilder<User> builder)
    {
        builder.Property(u => u.ID).HasIdentityOptions(startValue: 2);
        builder.HasData(new User
        {
            ID = 1,
            ATID = 1,
            UserName = "admin",
            Email = "admin",
            RoleID = 1,
            UserPasswordHash = HashGenerator.GenerateHash(Encoding.ASCII.GetBytes(DefaultAdminPassword)),
        });
    }
}

/// <summary>
/// One tag row per InfTags name, and LastGap.
/// </summary>
public class InfTagConfiguration : IEntityTypeConfiguration<InfTag>
{
    public void Configure(EntityTypeBuilder<InfTag> builder) => builder.HasData(
        Enum.GetNames<InfTags>().Append("LastGap")
            .Select((name, i) => new InfTag { ID = i + 1, TagName = name }));
}

public class DeviceConnectionStateConfiguration : IEntityTypeConfiguration<DeviceConnectionStateTemp>
{
    public void Configure(EntityTypeBuilder<DeviceConnectionStateTemp> builder) =>
        builder.HasIndex(x => x.DeviceId).IsUnique();
}
