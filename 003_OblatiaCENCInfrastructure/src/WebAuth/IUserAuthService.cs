/*
 * Contract for account operations: login by email and password, registration, and password change
 * by user id, returning a nullable User or a bool.
 */
using Oblatia.CENC.Domain.Entities;

namespace Oblatia.CENC.Infrastructure.WebAuth
{
    public interface IUserAuthService
    {
        Task<User?> Login(string email, string Password);

        Task<User?> Register(string userName,
                             string email,
                             string password);

        Task<bool> ChangePassword(int id, string password);
    }
}
