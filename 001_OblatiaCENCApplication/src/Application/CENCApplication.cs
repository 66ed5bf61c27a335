/*
 * Runs each incoming AMR request through a handler resolved from a fresh dependency-injection
 * scope, and turns handler failures into NAK responses. The factory creates one delegate per
 * request, and that delegate owns its scope until it is disposed. The application subclass leaves
 * the received and processed hooks empty. When a connection completes, it unbinds every device
 * socket whose message awaiter is that connection.
 */
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Exceptions;
using Oblatia.CENC.Logger;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;

namespace Oblatia.CENC.Application.Application
{
    /// <summary>
    /// Carries one session context and one request, and owns the service scope that the factory
    /// created for it.
    /// </summary>
    public class AmrRequestDelegate : IRequestContext<AmrSessionContext, AmrMessage>
    {
        /// <summary>
        /// Owned by this delegate and disposed in DisposeAsync, so scoped services used by the
        /// handler live exactly as long as this request.
        /// </summary>
        private readonly IServiceScope _serviceScope;
        private readonly ICeLogger _logger;

        public AmrRequestDelegate(AmrSessionContext context, AmrMessage request, IServiceScope serviceScope, ICeLogger logger)
        {
            SessionContext = context;
            Request = request;
            _serviceScope = serviceScope;
            _logger = logger;
        }

        public AmrSessionContext SessionContext { get; }

        public AmrMessage Request { get; }

        /// <summary>
        /// Resolves the handler before the try block, so a missing registration throws to the
        /// caller instead of becoming a NAK; only failures inside HandleMessage are converted.
        /// </summary>
        public async Task<ICENCActionResult> ProcessRequest(CancellationToken cancellationToken = default)
        {
            _logger.AMR(JournalLevelCode.Debug, $"Start processing request from {SessionContext}");
            var handler = _serviceScope.ServiceProvider.GetRequiredService<MessageHandlers.IAppLevelHandler<AmrSessionContext, AmrMessage>>();
            try
            {
                var res = await handler.HandleMessage(SessionContext, Request);
                return res;
            }
            catch (CENCException ceException)
            {
                // The domain exception's numeric code is cast to AmrErrorCode and echoed in the
                // NAK, so the sender sees the handler's specific error.
                _logger.AMR(JournalLevelCode.Debug, $"In processing request catched exception {(AmrErrorCode)ceException.ErrorCode}");
                _logger.Error(ceException);
                return new DefaultResponseMessageResult<AmrMessage>(Utils.AmrMessageCreator.AMRCreateNak(Request, (AmrErrorCode)ceException.ErrorCode));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // Any non-domain exception is answered with the generic communication-level fault
                // code.
                return new DefaultResponseMessageResult<AmrMessage>(Utils.AmrMessageCreator.AMRCreateNak(Request, (AmrErrorCode)CENCException.ERROR_COMMLEVEL_FAULT));
            }
        }

        /// <summary>
        /// Disposing the scope also disposes scoped services the handler used, so call this only
        /// after ProcessRequest has finished.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            _serviceScope.Dispose();
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Only logs the message type; it does not inspect or alter the message.
        /// </summary>
        public Task OnRequest(AmrSessionContext sessionContext, AmrMessage message, CancellationToken cancellationToken = default)
        {
            sessionContext.Log(JournalLevelCode.Debug, $"Received message : {message.Type}");
            return Task.CompletedTask;
        }

        public Task OnResponse(AmrSessionContext sessionContext, AmrMessage responceMessage, CancellationToken cancellationToken = default)
        {
            sessionContext.Log(JournalLevelCode.Debug, $"Send message : {responceMessage.Type}");
            return Task.CompletedTask;
        }
    }

    public class AmrRequestDelegateFactory : IRequestContextFactory<AmrSessionContext, AmrMessage>
    {
        private ICeLogger _logger;
        private IServiceScopeFactory _serviceScopeFactory;
        public AmrRequestDelegateFactory(ICeLogger logger, IServiceScopeFactory serviceScopeFactory)
        {
            _logger = logger;
            _serviceScopeFactory = serviceScopeFactory;
        }

        /// <summary>
        /// Every call opens a new scope, and the returned delegate must be disposed by the caller
        /// to release it.
        /// </summary>
        public IRequestContext<AmrSessionContext, AmrMessage> Create(AmrSessionContext context, AmrMessage request)
        {
            return new AmrRequestDelegate(context, request, _serviceScopeFactory.CreateScope(), _logger);
        }
    }

    public class CENCAmrApplication: CENCApplicationBase<AmrSessionContext, AmrMessage>
    {
        private readonly SessionsTable<DeviceSessionContext> _devcieSessionsTable;
        public CENCAmrApplication(SessionsTable<DeviceSessionContext> sessions,
            IRequestContextFactory<AmrSessionContext, AmrMessage> requestDelegateFactory,
            ISessionContextFactory<AmrSessionContext> contextFactory,
            IClock timeProvider,
            ICeLogger logger) : base(requestDelegateFactory,
                contextFactory,
                timeProvider,
                logger)
        {
            _devcieSessionsTable = sessions;
        }
        public override Task OnRequestReceived(AmrSessionContext context)
        {
            return Task.CompletedTask;
        }

        public override Task OnRequestProcessed(AmrSessionContext context)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Matches device sessions by connection Id: a socket whose MessageAwaiter is null yields a
        /// null Id and never matches, so only sockets currently awaiting on this connection are
        /// unbound.
        /// </summary>
        public override Task BeforeComplete(AmrSessionContext context)
        {
            var connectedDevices = _devcieSessionsTable.Sessions.Where(x => context.Connection.Id == x.DacSocket.MessageAwaiter?.Id).Select(x => x.DacSocket);
            foreach(var device in connectedDevices)
            {
                device.Unbind(context.Connection);
            }
            return Task.CompletedTask;
        }
    }
}
