/*
 * Registers devices through a background database queue while callers wait for the result. A
 * caller passes RegisterDevice, which builds a closure and enqueues it on _dbQueue. The caller
 * then waits on a DeviceRegistrationAwaiter. ExecuteAsync starts one consumer loop per processor,
 * and each loop dequeues closures and runs them against a database context. Each closure writes
 * the outcome into the awaiter, and successful registrations are also added to the shared
 * CENCCache keyed by serial number.
 */
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Entities;
using Oblatia.CENC.Logger;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CENC.Data;

namespace Oblatia.CENC.Application.Services
{
    public class DeviceRegistrationService: BackgroundService, IDeviceRegistrationService
    {
        private readonly ICeLogger _logger;
        private readonly DbContextOptions<ApplicationDbContext> _contextOptions;
        private readonly IClock _clock;
        private readonly CENCCache _cache;

        /// <summary>
        /// Default wait for one registration, kept when the setting cannot be read.
        /// </summary>
        private readonly TimeSpan _registrationTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Shared queue: RegisterDevice_internal writes to it, and the RegistrationTask loops
        /// started by ExecuteAsync read from it.
        /// </summary>
        private readonly DatabaseBackgroundQueue _dbQueue = new();

        private ConcurrentStack<DatabaseBackgroundQueueWorker> _workers = new();


        public DeviceRegistrationService(CENCDaemonSettings settings ,DbContextOptions<ApplicationDbContext> contextOptions, IClock clock, ICeLogger logger, CENCCache cache)
        {
            // If settings.Device is null or the seconds value makes TimeSpan.FromSeconds throw,
            // the exception is swallowed and the 60-second default stays.
            try
            {
                _registrationTimeout = TimeSpan.FromSeconds(settings.Device.RegistrationTimeoutSeconds);
            }
            catch { }

            _contextOptions = contextOptions;
            _clock = clock;
            _logger = logger;
            _cache = cache;
        }

        public async Task<Device?> RegisterDevice(string serialNumber, string type, string protocolVersion,
            byte cryptoType)
        {
            _logger.Device(JournalLevelCode.Debug, $"START REGISTRATION");
            if (string.IsNullOrEmpty(serialNumber))
                throw new ArgumentException("SerialNumber is nullOrEmpty", nameof(serialNumber));
            if (string.IsNullOrEmpty(type))
                throw new ArgumentException("Type is nullOrEmpty", nameof(type));
            if (string.IsNullOrEmpty(protocolVersion))
                throw new ArgumentException("Protocol is nullOrEmpty", nameof(protocolVersion));

            return await RegisterDevice_internal(serialNumber, type, protocolVersion, cryptoType);
        }

        private async Task<Device?> RegisterDevice_internal(string serialNumber, string type,
            string protocolVersion,
            byte cryptoType)
        {
            // The awaiter's timer starts here, so the timeout covers both the time spent queued
            // and the database work.
            using var awaiter = new DeviceRegistrationAwaiter(_registrationTimeout);
            Func<ApplicationDbContext, Task>? task;

            task = CreateRegistrationTaskFactory(serialNumber, type, protocolVersion, cryptoType, awaiter);
            await _dbQueue.Enqueue(new DatabaseBackgroundQueueItem(task!, DatabaseBackgroundQueueItem.ItemPriority.normal));

            // If the timeout fires before the closure reports, the task is cancelled and this
            // await throws to the caller instead of returning null.
            await awaiter.Wait();
            return awaiter.Result;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Starts Environment.ProcessorCount consumers, so that many registrations can run at
            // once, each on its own worker.
            var tasks = Enumerable.Range(0, Environment.ProcessorCount).Select(async _=>
            {
                await RegistrationTask(stoppingToken);
            });

            try
            {
                await Task.WhenAll(tasks);
            }
            catch { }
        }

        private DatabaseBackgroundQueueWorker GetWorker()
        {
            if (!_workers.TryPop(out var worker))
            {
                _logger.Device(JournalLevelCode.Information,
                    $"Creating registration worker...");
                worker = new DatabaseBackgroundQueueWorker(_contextOptions, _logger, _clock);

            }
            return worker;
        }

        private void ReturnWorker(DatabaseBackgroundQueueWorker worker)
        {
            _workers.Push(worker);
        }

        /// <summary>
        /// Each consumer keeps a private worker for its whole life, so workers are never shared
        /// between loops.
        /// </summary>
        private async Task RegistrationTask(CancellationToken stoppingToken)
        {
            var worker = new DatabaseBackgroundQueueWorker(_contextOptions, _logger, _clock);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var workItem = await _dbQueue.Dequeue(stoppingToken);
                    await worker.ProcessQueueItem(workItem);
                }
                catch (OperationCanceledException oce)
                {
                    // Cancellation by the host's stopping token is silent, while cancellation from
                    // any other token is logged as a warning. In both cases the loop goes on until
                    // stoppingToken is cancelled.
                    if (oce.CancellationToken != stoppingToken)
                    {
                        _logger.Device(JournalLevelCode.Warning, $"Registration was cancelled by internal application");
                    }
                }
                catch (Exception ex)
                {
                    // Other failures are logged, and the loop moves to the next item, so one bad
                    // item does not stop the consumer.
                    _logger.Error(ex);
                }
            }
        }

        private Func<ApplicationDbContext,Task> CreateRegistrationTaskFactory(string serialNumber, string type,
            string protocolVersion, byte cryptoType, 
            DeviceRegistrationAwaiter awaiter)
        {
            return async (dbContext) =>
            {
                var now = _clock.Now;
                var end = now + _registrationTimeout;
                Device result = null;
                now = _clock.Now;
                try
                {
                    // A thrown exception leaves result null, so the caller gets null rather than
                    // an exception for database failures.
                    result = await dbContext.RegisterDevice(serialNumber, type, cryptoType, 1, protocolVersion).ConfigureAwait(false);
                    if (result != null)
                    {
                        // TryAdd keeps an entry already cached for this serial number and does not
                        // overwrite it.
                        _cache.SystemAddressesBySerialNumber.TryAdd(serialNumber, result.CreateDeviceDto());
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }

                // Called on both success and failure, so a waiting caller is released as soon as
                // the work finishes.
                awaiter.RegisterComplete(result);
            };
        }

        private async Task ProcessWithPooledWorker(DatabaseBackgroundQueueWorker worker, DatabaseBackgroundQueueItem workItem)
        {
            try
            {
                await worker.ProcessQueueItem(workItem);
            }
            catch (Exception)
            {
            }
            finally
            {
                ReturnWorker(worker);
            }
        }

        /// <summary>
        /// One-shot rendezvous between a caller and the queued closure, completed either by
        /// RegisterComplete or by its own timeout.
        /// </summary>
        private class DeviceRegistrationAwaiter: IDisposable
        {
            private readonly CancellationTokenSource _cts;
            private readonly TimeSpan _waitTimeout;
            /// <summary>
            /// Continuations run asynchronously, so the caller resumes on another thread and does
            /// not run inline on the consumer that called TrySetResult.
            /// </summary>
            private readonly TaskCompletionSource _awaiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public bool IsRegistered { get; set; }
            public Device? Result { get; set; }
            public DateTime Created { get; }

            public DeviceRegistrationAwaiter(TimeSpan waitTimeout)
            {
                Created = DateTime.UtcNow;
                _waitTimeout = waitTimeout;
                _cts = new CancellationTokenSource(_waitTimeout);
                // When the timer elapses the task becomes cancelled. A later RegisterComplete then
                // still sets Result, but its TrySetResult has no effect.
                _cts.Token.Register(() =>
                {
                    _awaiter.TrySetCanceled();
                });
            }

            public bool IsOutdated => DateTime.UtcNow - Created > _waitTimeout;

            public void RegisterComplete(Device? registrationResult)
            {
                try
                {
                    Result = registrationResult;
                    _awaiter.TrySetResult();
                }
                catch
                {
                }
            }

            public void Dispose() => _cts.Dispose();

            public Task Wait() => _awaiter.Task;
        }
    }
}
