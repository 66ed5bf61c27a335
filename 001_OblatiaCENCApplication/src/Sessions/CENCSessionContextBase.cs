/*
 * Holds the session logic shared by device and AMR contexts: binding, sending, disposal and a
 * heartbeat-driven state. Bind must be called before Send, HeartbeatTick or Connection, which
 * otherwise throw. Each HeartbeatTick measures time since the last accepted message and since
 * Binded against the idle and disconnection timeouts, chooses Online, Idle, Busy or Offline, and
 * then runs OnIdle, OnBusy or a close. HeartbeatTick and RequireClose share one lock. Subclasses
 * supply parsing, the busy test and the request type.
 */
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Logger;
using System;
using System.IO.Pipelines;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatia.CENC.Application.Sessions
{
    public abstract class CENCSessionContextBase<TMessage> : ISessionContext, IDisposable, IAsyncDisposable where TMessage : IMessage
    {
        private IConnection? _connection;
        private ICeLogger? _logger;
        private JournalCode _journal;
        public abstract TMessage? Request { get; protected set; }

        protected abstract bool IsBusy();

        public abstract bool TryParseRequest(ReadResult pipeReadResult, out bool endConnection);

        public virtual bool IsConnected => _connection?.IsConnected ?? false;

        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>
        /// Время последней полученной автоматом команды
        /// </summary>
        public DateTime LastAcceptedMessageDateTime { get; set; } = default;
        /// <summary>
        /// Время последней отправленной на устройство команды
        /// </summary>
        public DateTime LastSentMessageDateTime { get; set; } = default;

        private TimeSpan _idleTimeout = TimeSpan.FromSeconds(10);
        private TimeSpan _disconnectionTimeout = TimeSpan.FromSeconds(3600);


        internal CENCSessionContextBase(TimeSpan idleTimeout, TimeSpan disconnectionTimeout, ICeLogger logger, JournalCode journalCode)
        {
            _idleTimeout = idleTimeout;
            _disconnectionTimeout = disconnectionTimeout;
            _logger = logger;
            _journal = journalCode;
        }

        public async Task Send<T>(T message, CancellationToken cancellationToken = default) where T : IMessage
        {
            ThrowIfConnectionNotBinded();
            // ThrowIfConnectionNotBinded has already ruled out null, so this test only catches a
            // bound connection that reports closed.
            if (_connection?.IsConnected == false)
            {
                _logger?.Log(_journal, JournalLevelCode.Warning, "Try send to closed connection");
                throw new InvalidOperationException("Connection closed. Cant send");
            }
            _logger?.Log(_journal, JournalLevelCode.Debug, $"Sending  {message}");
            await _connection!.Transport.Output.WriteAsync(message.ToByte(), cancellationToken);
        }

        public IConnection Connection => _connection ?? throw new Exception("Connection not bound yet! Pleas call 'Bind' to get access this property");

        public void Bind(IConnection connection)
        {
            _connection = connection;
        }
        public void Dispose()
        {
            // Completes the connection before disposing it. Both calls are skipped when nothing
            // was bound.
            _connection?.Complete();
            _connection?.Dispose();
        }

        public async ValueTask DisposeAsync()
        {
            _connection?.Complete();
            if (_connection != null)
                await _connection.DisposeAsync();
        }
        /// <summary>
        /// Состояния присоединенного к сессии устройства
        /// </summary>
        public virtual SessionState State { get; protected set; }
        /// <summary>
        /// Время последнего вызова HeartbeatTick
        /// </summary>
        public DateTime LastHeartbeat { get; private set; }
        private readonly object _heartBeatLocker = new object();
        public virtual void HeartbeatTick(DateTime heartbeatDt)
        {
            ThrowIfConnectionNotBinded();
            Log(JournalLevelCode.Heartbeat, $"Heartbeat. Last accepted message = {heartbeatDt - LastAcceptedMessageDateTime} " +
                $"Idle = {_idleTimeout} DisconnectionTimeout = {_disconnectionTimeout}");
            lock (_heartBeatLocker)
            {
                var isBusy = IsBusy();
                // Both timeouts are judged at the LastHeartbeat read before this tick updates it,
                // not at heartbeatDt.
                var needToIdle = IsTimeout(LastHeartbeat, _idleTimeout);
                var needToDichconnect = IsTimeout(LastHeartbeat, _disconnectionTimeout);
                //если время пришедшего увеличения <= текущее
                if (LastHeartbeat >= heartbeatDt)
                {
                    //значит тик позже
                    return;
                }
                else
                    LastHeartbeat = heartbeatDt;
                // A closed connection, or one completed through RequireClose, forces Offline
                // whatever the timeouts say.
                if (Connection?.IsConnected == false || IsCompleted)
                {
                    State = SessionState.Offline;
                }
                else
                    State = isBusy ? SessionState.Busy
                        : needToDichconnect == true ? SessionState.Offline
                        : needToIdle == false ? SessionState.Online
                        : SessionState.Idle;
                try
                {
                    switch (State)
                    {
                        case SessionState.NULL:
                        case SessionState.Online:
                            break;
                        case SessionState.Offline:
                            // The session closes only while it is still connected, so later
                            // Offline ticks do not call RequireClose again. RequireClose takes
                            // this same lock, which is allowed because C# lock is reentrant on one
                            // thread.
                            if (_connection?.IsConnected ?? false)
                                RequireClose("Disconnection timout is reached");
                            break;
                        case SessionState.Idle:
                            OnIdle(LastHeartbeat);
                            break;
                        case SessionState.Busy:
                            OnBusy(LastHeartbeat);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the hooks or the close are logged rather than rethrown, so
                    // the heartbeat caller keeps running.
                    Log(JournalLevelCode.Error, $"{ex}");
                }

            }
        }

        protected virtual void OnBusy(DateTime heartbeat) { }
        protected virtual void OnIdle(DateTime heartbeat) { }

        /// <summary>
        /// Uses Connection, so it throws if nothing is bound. Setting IsCompleted makes every later
        /// heartbeat report Offline.
        /// </summary>
        public void RequireClose(string reason)
        {
            lock (_heartBeatLocker)
            {
                Log(JournalLevelCode.Warning, "Application required close: " + reason);
                Connection.Complete();
                IsCompleted = true;
            }
        }

        /// <summary>
        /// Время подключения 
        /// </summary>
        public DateTime Binded { get; set; }

        public virtual void Log(JournalLevelCode level, string message) => _logger!.Log(_journal, level, message);
        public bool IsCompleted { get; set; }

        /// <summary>
        /// Returns true only when both the time since the last accepted message and the time since
        /// Binded exceed the timeout. For example, with Binded at 12:00:00, the last message at
        /// 12:00:05, time 12:00:20 and a 10 s timeout, the gaps are 15 s and 20 s, so the result is
        /// true.
        /// </summary>
        private bool IsTimeout(DateTime time, TimeSpan timout) => ((time - LastAcceptedMessageDateTime) > timout) && ((time - Binded) > timout);

        private void ThrowIfConnectionNotBinded()
        {
            if (_connection == null)
                throw new InvalidOperationException("Bind required");
        }
    }
}
