using Oblatia.CENC.Application.Connections;

namespace Oblatia.CENC.Application.Sessions;

public interface IDacConnection
{
    ConnectionBehaviour AMRBehaviour { get; }
    /// <summary>
    /// Признак, что сессия DAC (прозрачного проброса) уже установлена
    /// </summary>
    bool IsDacSessionActive { get; }

    Guid DeviceSessionId { get; }
    Guid MessageAwaiterId { get; }

    /// <summary>
    /// Settable, so the DAC session's time limit can be changed after creation.
    /// </summary>
    TimeSpan DacConnectionLifetime {get;set;}

    /// <summary>
    /// Привязка сетевого подключения к DAC атому
    /// </summary>
    bool TryBind(IConnection context, ConnectionBehaviour behaviour);

    /// <summary>
    /// Подключение, которое передает сообщения от АМR в DAC-сессию.
    /// </summary>   
    IConnection? MessageAwaiter { get; }

    uint SystemAddress { get; }
    ushort DirectAccessPort { get; }

    // Добавление сообщений в очереди на исходящие и входящие сообщения
    Task SendToDevice(ReadOnlyMemory<byte> toDevice);

    Task SendToAmr(ReadOnlyMemory<byte> message);

    /// <summary>
    /// Detaches MessageAwaiter, which becomes null.
    /// </summary>
    void UnbindAwaiter();

    void Unbind(IConnection socketConnection);
}
