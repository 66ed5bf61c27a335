using System.ComponentModel.DataAnnotations;
using Oblatia.CENC.Domain;

namespace Oblatia.CENC.Infrastructure.Time;

/// <summary>
/// Implements <see cref="IClock"/> to work with local machine time (<see cref="DateTime.Now"/>).
/// </summary>
public class DefaultClock : IClock
{
    /// <summary>
    /// Gets <see cref="DateTime.Now"/> but sets its <see cref="DateTime.Kind"/> as specified.
    /// </summary>
    public DateTime Now
    {
        // The Kind is set to Unspecified, so callers never get a value marked Local from this
        // clock.
        get => DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified);
    }

    public DefaultClock() { }
}
