/*
 * Collects per-device received/sent byte increments from UpdateDeviceStatistic in an unbounded
 * channel. ExecuteAsync drains them into a list and writes them to the Devices table as added
 * deltas over one PostgreSQL connection. A batch is flushed when it has more than 500 items, when
 * the channel is empty, or when more than a minute has passed since the last flush. Each check is
 * followed by a half-second pause.
 */
using Oblatia.CENC.Domain;
using Oblatia.CENC.Logger;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Oblatia.CENC.Application.Services
{
    /// <summary>
    /// Buffers per-device traffic increments and writes them in batches over one long-lived
    /// database connection, opened again after the server dropped it.
    /// </summary>
    public class DeviceTrafficStatisticService : BackgroundService
    {
        private DateTime _lastUpdate;
        private readonly IClock _clock;
        private readonly ICeLogger _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Unbounded, so WriteAsync never waits for capacity and producers are not slowed by the
        /// database.
        /// </summary>
        private Channel<(int id, long rec, long snd)> _queue = Channel.CreateUnbounded<(int id, long rec, long snd)>();

        public DeviceTrafficStatisticService(IClock clock, ICeLogger logger, IConfiguration configuration)
        {
            _configuration = configuration;
            _clock = clock;
            _lastUpdate = _clock.Now;
            _logger= logger;
        }
        public async Task UpdateDeviceStatistic(int deviceId, long rec, long snd)
        {
            await _queue.Writer.WriteAsync((deviceId, rec, snd));
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The connection lives for the whole service run and is disposed when ExecuteAsync
            // ends.
            await using var dbConnection = new NpgsqlConnection(_configuration.GetConnectionString("ApplicationDb"));
            await dbConnection.OpenAsync(stoppingToken);
            var reader = _queue.Reader;
            var items = new List<(int id, long rec, long snd)>();
            while(!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Drains only what is already queued. Once the channel is empty, the loop
                    // falls through to the flush and the delay.
                    while (reader.Count > 0)
                    {
                        // Bounds how long increments sit in memory: after a minute without a
                        // flush, reading stops so the flush below runs.
                        if (_clock.Now - _lastUpdate > TimeSpan.FromMinutes(1))
                        {
                            break;
                        }
                    
                        try
                        {
                            // A one-second timeout on the read. If it expires, the cancellation is
                            // swallowed and the loop re-checks Count.
                            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                            var item = await reader.ReadAsync(cts.Token).ConfigureAwait(false);
                            items.Add(item);
                        }
                        catch (OperationCanceledException)
                        {
                        }

                        // Caps a batch at 501 statements. For example, the 501st item makes Count
                        // 501 > 500 and triggers a write, and the list is cleared afterwards.
                        if (items.Count > 500)
                        {
                            await ProcessStatisticData(items, dbConnection);
                        }
                    }

                    await ProcessStatisticData(items, dbConnection);
                    // A cancelled stoppingToken makes this throw. The exception is logged, and the
                    // while condition then ends the loop.
                    await Task.Delay(500, stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }

        }

        /// <summary>
        /// Sends every buffered item as one multi-statement command and then clears the list. On a
        /// database error the items are logged and dropped, not retried.
        /// </summary>
        private async Task ProcessStatisticData(List<(int id, long rec, long snd)> items, NpgsqlConnection dbConnection)
        {
            // Reset even for an empty batch, so the one-minute timer counts from the last flush
            // attempt.
            _lastUpdate = _clock.Now;
            if (items.Count == 0)
                return;
            try
            {
                // A connection that the server dropped is closed by then, and is opened again here.
                if (dbConnection.State != System.Data.ConnectionState.Open)
                    await dbConnection.OpenAsync();
                // Each item i gets its own parameters recI, sndI and idI. For example, two items
                // produce @rec0/@snd0/@id0 and @rec1/@snd1/@id1. The same device can appear more
                // than once, and each statement adds its own delta.
                var requests = items.Select((x, i) =>
                    @$"    UPDATE ""Devices"" 
    SET 
    ""{nameof(Domain.Entities.Device.TotalReceived)}"" = ""{nameof(Domain.Entities.Device.TotalReceived)}"" + @rec{i}, 
    ""{nameof(Domain.Entities.Device.TotalSend)}"" = ""{nameof(Domain.Entities.Device.TotalSend)}"" + @snd{i} 
    WHERE ""ID"" = @id{i}; ").ToArray();
                if (requests.Length > 0)
                {
                    string query = string.Join(Environment.NewLine, requests);

                    await using var cmd = dbConnection.CreateCommand();
                    cmd.CommandText = query;
                    for (var i = 0; i < items.Count; i++)
                    {
                        cmd.Parameters.AddWithValue($"rec{i}", items[i].rec);
                        cmd.Parameters.AddWithValue($"snd{i}", items[i].snd);
                        cmd.Parameters.AddWithValue($"id{i}", items[i].id);
                    }
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            items.Clear();
        }
    }
}
