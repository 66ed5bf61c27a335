/*
 * Binds the configuration section "CENC" onto a tree of plain settings objects and turns the two
 * server ports into TCP server settings for each session kind. Every nested object starts
 * non-null, so a sub-section missing from configuration leaves zero, false or an empty key rather
 * than a null. TcpServer reads HeartbeatPeriod to tick its live sessions. DatabasePooler and
 * CENCDirectAccess read the direct access values and both server ports.
 */
using System.Net;
using Oblatia.CENC.Application.Sessions;

namespace Oblatia.CENC.Application;

/// <summary>
/// The daemon's settings, section "CENC" of the configuration.
/// </summary>
public class CENCDaemonSettings
{
    public CENCDaemonSettings(IConfiguration configuration)
    {
        // Binding runs in the constructor, so the properties are filled as soon as the object
        // exists; keys absent from the section keep the initializer values below.
        configuration.GetSection("CENC").Bind(this);
    }

    public DeviceServerSettings Device { get; set; } = new();
    public AmrServerSettings Amr { get; set; } = new();

    public TcpServerSettings<AmrSessionContext> BuildAmrServerSettings() => new(Amr.ServerPort);

    public TcpServerSettings<DeviceSessionContext> BuildDeviceServerSettings() => new(Device.ServerPort);

    public class DeviceServerSettings
    {
        public int ServerPort { get; set; }
        /// <summary>
        /// INF4 key (16 bytes).
        /// </summary>
        public byte[] AuthKey { get; set; } = Array.Empty<byte>();
        public bool AutoregistrationEnabled { get; set; }
        public DirectAccessSettings DirectAccess { get; set; } = new();
        public int InactiveToIdleTimeoutSeconds { get; set; }
        public int InactiveDisconnectionTimeoutSeconds { get; set; }
        public int InactiveToPingSeconds { get; set; }
        public int QstTimeoutSeconds { get; set; }
        public int RegistrationTimeoutSeconds { get; set; }
        public TimeSyncSettings TimeSync { get; set; } = new();
        public bool UsePing { get; set; }
        public bool UseQst { get; set; }
    }

    public class DirectAccessSettings
    {
        public bool Enabled { get; set; }
        public ushort MinimalPortNumber { get; set; }
    }

    public class TimeSyncSettings
    {
        public bool Enabled { get; set; }
        public int LastTimeSyncMinutesForTimeCorrection { get; set; }
    }

    public class AmrServerSettings
    {
        public int ServerPort { get; set; }
        public int InactiveToIdleTimeoutSeconds { get; set; }
        public int InactiveDisconnectionTimeoutSeconds { get; set; }
    }
}

/// <summary>
/// Settings of the TCP server of one session kind: it listens on any address.
/// </summary>
public class TcpServerSettings<TContext> where TContext : ISessionContext
{
    public TcpServerSettings(int port) => ListenOn = new IPEndPoint(IPAddress.Any, port);

    public IPEndPoint ListenOn { get; }
    /// <summary>
    /// TcpServer calls HeartbeatTick on each live session once per period, so with one second a
    /// session's timeouts are checked about once a second.
    /// </summary>
    public TimeSpan HeartbeatPeriod { get; } = TimeSpan.FromSeconds(1);
    public TimeSpan DacSessionLifeTime { get; } = TimeSpan.FromSeconds(30);
}
