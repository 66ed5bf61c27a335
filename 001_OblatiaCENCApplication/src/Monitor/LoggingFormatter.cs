/*
 * Delegate that writes a named byte buffer to a logger.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Oblatia.CENC.Application.Monitor;

public delegate void LoggingFormatter(ILogger logger, string name, ReadOnlySpan<byte> buffer);
