using Oblatia.CENC.Domain.Entities;

namespace Oblatia.CENC.Application.Services
{
    /// <summary>
    /// Marker interface constrained to ATIDItem; it declares no members.
    /// </summary>
    public interface IATIDProvider<T> where T: ATIDItem
    {
        
    }

    public class ATIDProvider<T> : IATIDProvider<T> where T: ATIDItem
    {

    }
}
