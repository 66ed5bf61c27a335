namespace Oblatia.CENC.Application.Sessions;

/// <summary>
/// How an AMR side joins a DAC session.
/// </summary>
public enum ConnectionBehaviour
{
    /// <summary>
    /// Сессия с AMR через TCP сокет
    /// </summary>
    DAC,
    /// <summary>
    /// План - сессия заранее запланирована для установления
    /// </summary>
    Plan
}
