/*
 * Creates a DeviceSessionContext per connection using shared settings, logger and clock. The
 * connection is bound before the context is returned, so Connection and Send work on the result.
 * The timeouts are taken from the device settings inside the context constructor.
 */
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Logger;

namespace Oblatia.CENC.Application.Sessions
{
    public class DeviceSessionContextFactory : ISessionContextFactory<DeviceSessionContext>
    {
        private readonly CENCDaemonSettings _settings;
        private readonly ICeLogger _logger;
        private readonly IClock _clock;

        public DeviceSessionContextFactory(CENCDaemonSettings settings, ICeLogger logger, IClock clock)
        {
            _settings = settings;
            _logger = logger;
            _clock = clock;
        }

        public DeviceSessionContext Build(IConnection connection)
        {
            var sessionctx = new DeviceSessionContext(_clock, _settings, _logger);
            sessionctx.Bind(connection);
            return sessionctx;
        }
    }
}
