using CENC.Data;
using Oblatia.CENC.Domain.Entities;

namespace Oblatia.CENC.Application.Services
{
    /// <summary>
    /// Next ATID of the T rows: the largest stored ATID + 1, or 0 when there are none.
    /// </summary>
    public class ATIDProvider<T> : IATIDProvider<T> where T: ATIDItem
    {
        public uint GetNewATID(ApplicationDbContext db)
        {
            var items = db.Set<T>();
            return !items.Any() ? 0 : items.Max(x => x.ATID) + 1;
        }
    }
}
