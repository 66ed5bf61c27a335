using System.IO.Pipelines;
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Application.Sessions;

public interface ISessionContext : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Идентификатор сессии
    /// </summary>
    Guid Id { get; }

    /// <summary>
    /// Состояние сессии
    /// </summary>
    SessionState State { get; }

    /// <summary>
    /// Признак, что сессия еще активна. Т.е. net транспорт еще активен
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Время последнего сообщения, полученного в данной сессии
    /// </summary>
    DateTime LastAcceptedMessageDateTime { get; set; }

    DateTime LastSentMessageDateTime { get; set; }

    /// <summary>
    /// Set only through HeartbeatTick, which takes the time explicitly so callers can use the
    /// application clock.
    /// </summary>
    DateTime LastHeartbeat { get;  }

    /// <summary>
    /// Установка явного признака, что сессия еще жива.
    /// </summary>
    void HeartbeatTick(DateTime heartbeatDt);

    /// <summary>
    /// Вызов парсинга сообщения. 
    /// </summary>
    /// <remarks>Состояние сессии SessionState должно позволять застыновку в состояние Busy.
    /// Метод устанаваливает признак получения целиго сообщения, что позволяет далее 
    /// вызвать RequestDelegate и установить в Busy состояние. </remarks>
    /// <param name="endConnection"> true - признак, что, обнаружено неверное сообщение в потоке. 
    /// Неообходимо отклюсить сеанс связи.</param>
    bool TryParseRequest(ReadResult pipeReadResult, out bool endConnection);

    /// <summary>
    /// Забрать код кщзыва, если задлжено прервать сессию. 
    /// </summary>
    void RequireClose(string resaon);
    IConnection Connection { get; }

    /// <summary>
    /// Время связывания контекста с сетевым подключением.
    /// </summary>
    DateTime Binded { get; set; }

    /// <summary>
    /// Settable, so the application can mark the session finished before disposal.
    /// </summary>
    bool IsCompleted { get; set; }

    /// <summary>
    /// Attaches the network connection that Connection returns afterwards.
    /// </summary>
    void Bind(IConnection connection);

    /// <summary>
    /// Запись события в журнал подключения.
    /// </summary>
    void Log(JournalLevelCode leve, string message);

}
