/*
 * Builds one AmrSessionContext per connection. It reads the idle and disconnect timeouts, given in
 * seconds, from the AMR settings and binds the connection before returning, so the result's
 * Connection is usable at once.
 */
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Logger;
using System;

namespace Oblatia.CENC.Application.Sessions
{
    public class AmrSessionContextFactory : ISessionContextFactory<AmrSessionContext>
    {
        private readonly CENCDaemonSettings _settings;
        private readonly ICeLogger _logger;

        public AmrSessionContextFactory(CENCDaemonSettings settings, ICeLogger logger)
        {
            _settings = settings;
            _logger = logger;
        }

        public AmrSessionContext Build(IConnection connection)
        {
            // A setting of 30, for example, becomes a 30-second TimeSpan.
            var idleTimeout = TimeSpan.FromSeconds(_settings.Amr.InactiveToIdleTimeoutSeconds);
            var disconnectionTimeout = TimeSpan.FromSeconds(_settings.Amr.InactiveDisconnectionTimeoutSeconds);
            var context = new AmrSessionContext(idleTimeout, disconnectionTimeout, _logger);
            context.Bind(connection);
            return context;
        }
    }
}
