/*
 * Issues a new ATID for the given item type using the database context.
 */
using CENC.Data;
using Oblatia.CENC.Domain.Entities;

namespace Oblatia.CENC.Application.Services;

public interface IATIDProvider <T> where T : ATIDItem
{
    uint GetNewATID(ApplicationDbContext db);
}
