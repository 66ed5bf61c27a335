/*
 * Looks a user up by name, with role and groups loaded. It hashes the given password with SHA-256
 * and compares the result with the stored hash in constant time. The user that was found, or null,
 * goes back through the out parameter even when the password does not match. sessionID is not
 * used.
 */
using System.Security.Cryptography;
using System.Text;
using CENC.Data;
using Microsoft.EntityFrameworkCore;
using Oblatia.CENC.Crypto;
using Oblatia.CENC.Domain.Entities;

namespace Oblatia.CENC.Application.Services;

/// <summary>
/// Checks an AMR login against the Users table.
/// </summary>
public class UserAuthProvider : IUserAuthProviderService
{
    private readonly ApplicationDbContext _db;

    public UserAuthProvider(ApplicationDbContext db) => _db = db;

    public bool LogIn(string UserName, string UserPassword, Guid sessionID, out User user)
    {
        user = _db.Users.Include(u => u.Role).Include(u => u.UserGroups)
            .FirstOrDefault(u => u.UserName == UserName)!;
        return user?.UserPasswordHash != null && CryptographicOperations.FixedTimeEquals(
            HashGenerator.GenerateHash(Encoding.ASCII.GetBytes(UserPassword)), user.UserPasswordHash);
    }
}
