/*
 * Issues a new direct access port number using the database context.
 */
using CENC.Data;

namespace Oblatia.CENC.Application.Services;

public interface IDirectAccessPortProvider
{
    ushort GetNewPort(ApplicationDbContext dbContext);
}
