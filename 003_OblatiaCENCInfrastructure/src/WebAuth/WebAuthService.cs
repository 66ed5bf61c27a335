/*
 * Authenticates users against ApplicationDbContext and issues HMAC-SHA256 signed JWTs. Login
 * lowercases the email, compares the password hash in fixed time, then builds claims through
 * GetUserClaims and GenerateToken and saves the encoded token on the user. Register holds a static
 * semaphore while it checks uniqueness, assigns the next ATID and saves. ChangePassword checks the
 * length, stores a new hash and clears the saved token. All three persist through the same context
 * and read their token settings from AuthOptions.
 */
using CENC.Data;
using Oblatia.CENC.Domain.Entities;
using Oblatia.CENC.Crypto;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace Oblatia.CENC.Infrastructure.WebAuth
{
    /// <summary>
    /// Имплементирует авторизацию
    /// </summary>
    public class WebAuthService : IUserAuthService
    {
        private readonly ApplicationDbContext _dbContext;
        // One registration at a time reads the largest ATID and saves the next one.
        private static readonly SemaphoreSlim _registrationLock = new(1, 1);

        public WebAuthService(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        private ClaimsIdentity? GetUserClaims(User user)
        {
            if (user == null) return null;

            // Each value is added twice, under the short names "username", "role" and "id" and
            // under the framework's default name and role claim types, so both kinds of lookup
            // find them.
            List<Claim> claims = new()
            {
                    new Claim("username", user.UserName),
                    new Claim("role", user.Role!.Name),
                    new Claim(ClaimsIdentity.DefaultNameClaimType, user.UserName),
                    new Claim(ClaimsIdentity.DefaultRoleClaimType, user.Role.Name),
                    new Claim("id",user.ID.ToString(CultureInfo.InvariantCulture))
            };

            // Passing the default name and role claim types makes Identity.Name and role checks
            // read the claims added above.
            ClaimsIdentity claimsIdentity = new(claims, "Token", ClaimsIdentity.DefaultNameClaimType, ClaimsIdentity.DefaultRoleClaimType);

            return claimsIdentity;
        }

        /// <param name="email"></param>
        /// <param name="Password"></param>
        /// <returns></returns>
        public async Task<User?> Login(string email, string Password)
        {
            email = email.ToLowerInvariant();

            // SingleOrDefaultAsync throws if more than one row matches. Role is loaded because the
            // token claims read Role.Name.
            User? user = await _dbContext.Users.Include(u => u.UserGroups)!
                .Include(u => u.Role)!.SingleOrDefaultAsync(u => u.Email == email)
                .ConfigureAwait(false);

            if (user == null)
                return null;

            byte[] passBytesHash = HashGenerator.GenerateHash(Encoding.UTF8.GetBytes(Password));
            // FixedTimeEquals takes the same time wherever the bytes differ, and returns false
            // when the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(passBytesHash, user.UserPasswordHash!))
                return null;

            JwtSecurityToken token = GenerateToken(user);

            string encodedToken = new JwtSecurityTokenHandler().WriteToken(token);
            // The encoded token is saved on the user row, and the same tracked entity is returned
            // to the caller.
            user.Token = encodedToken;
            await _dbContext.SaveChangesAsync().ConfigureAwait(false);
            return user;
        }

        /// <param name="userName"></param>
        /// <param name="email"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public async Task<User?> Register(string userName, string email, string password)
        {
            email = email.ToLowerInvariant();

            // Waiting before the uniqueness check keeps two concurrent registrations from both
            // passing it or both taking the same ATID.
            await _registrationLock.WaitAsync().ConfigureAwait(false);
            try
            {
                /* Not unique Username AND Email */
                if (await _dbContext.Users.AnyAsync(u => u.UserName == userName || u.Email == email).ConfigureAwait(false))
                    return null;

                byte[] passwordHash = HashGenerator.GenerateHash(Encoding.UTF8.GetBytes(password));

                // ATID is 0 for an empty table and otherwise the largest plus one: with ATIDs 0, 3
                // and 4 stored, the new user gets 5. Role is the first role named "user", or null
                // if there is none.
                var user = _dbContext.Users.Add(new User
                {
                    UserName = userName,
                    Email = email,
                    UserPasswordHash = passwordHash,
                    ATID = !_dbContext.Users.Any() ? 0 : _dbContext.Users.Max(u => u.ATID) + 1,
                    Role = _dbContext.Roles.FirstOrDefault(r => r.Name == "user")
                });

                await _dbContext.SaveChangesAsync().ConfigureAwait(false);
                return user.Entity;
            }
            finally
            {
                // Releasing in finally means an exception or the early return above does not leave
                // the semaphore held.
                _registrationLock.Release();
            }
        }

        public async Task<bool> ChangePassword(int id, string password)
        {
            // Accepts 6 to 31 characters: a 6-character password passes, and a 32-character one is
            // rejected.
            bool isValidNewPassword = password.Length >= 6 && password.Length < 32;
            if (!isValidNewPassword) return false;

            User? user = await _dbContext.Users.FirstOrDefaultAsync(x => x.ID == id);

            if (user == null) return false;

            byte[] passwordHash = HashGenerator.GenerateHash(Encoding.UTF8.GetBytes(password));
            // The stored token is reset to empty, so the row no longer holds the token issued at
            // the last login.
            user.Token = "";
            user.UserPasswordHash = passwordHash;
            // Marking the entry Modified makes SaveChangesAsync write every property of the user,
            // not only the two changed here.
            _dbContext.Entry(user).State = EntityState.Modified;
            await _dbContext.SaveChangesAsync();
            return true;
        }

        /// <param name="user"></param>
        /// <returns></returns>
        private JwtSecurityToken GenerateToken(User user)
        {
            ClaimsIdentity? claims = GetUserClaims(user);
            // GetUserClaims returns null only for a null user, which surfaces here as a generic
            // exception.
            if (claims == null) throw new Exception("Fail to get claims");

            // The token is valid from now until AuthOptions.LifeTime minutes later (60 by default)
            // and is signed with HMAC-SHA256 over the key from
            // AuthOptions.GetSymmetricSecurityKey.
            var token = new JwtSecurityToken(AuthOptions.ISSUER,
                                             AuthOptions.AUDIENCE,
                                             claims.Claims,
                                             DateTime.UtcNow,
                                             DateTime.UtcNow.AddMinutes(AuthOptions.LifeTime),
                                             new Microsoft.IdentityModel.Tokens.SigningCredentials(AuthOptions.GetSymmetricSecurityKey(),
                                                                                                   Microsoft.IdentityModel.Tokens.SecurityAlgorithms.HmacSha256)
                                             );

            return token;
        }
    }
}
