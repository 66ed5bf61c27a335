using System.Net;
using System.IO.Pipelines;

namespace Oblatia.CENC.Application.Connections;

/// <summary>
/// Disposable in both forms; owners may choose sync or async teardown.
/// </summary>
public interface IConnection : IDisposable, IAsyncDisposable
{
    public Guid Id { get; }
    ValueTask StartAsync();
    void Complete();
    bool IsConnected { get; }

    /// <summary>
    /// Получение статистики отправленных и полученных данных в клиента.
    /// </summary>
    (long TotalSend, long TotalReceived) GetStatistic();

    /// <summary>
    /// Удаленный адрес или null
    /// </summary>
    EndPoint RemoteEndPoint { get; }

    /// <summary>
    /// Локальный адрес с которго пришел запрос. 
    /// </summary>
    EndPoint LocalEndPoint { get; }

    /// <summary>
    /// Обертка над сокетом для работы  в Pipe
    /// </summary>
    IDuplexPipe Transport { get; set; }
    /// <summary>
    /// Total bytes written through Transport.
    /// </summary>
    long TotalSend { get; }

    /// <summary>
    /// Общее получено через Transport 
    /// </summary>
    long TotalReceived { get; }
}
