/*
 * Issues a new system address using the database context.
 */
using CENC.Data;

namespace Oblatia.CENC.Application.Services;
public interface ISystemAddressProvider
{
    uint GetNewAddress(ApplicationDbContext db);
}
