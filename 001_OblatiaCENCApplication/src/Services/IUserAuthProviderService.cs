/*
 * Logs a user in for a session by name and password, outputting the user.
 */
using Oblatia.CENC.Domain.Entities;
using System;
using System.Collections.Concurrent;

namespace Oblatia.CENC.Application.Services;

public interface IUserAuthProviderService 
{
    bool LogIn(string UserName, string UserPassword, Guid sessionID, out User user);
}
