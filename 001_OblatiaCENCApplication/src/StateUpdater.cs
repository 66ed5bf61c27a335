/*
 * A background loop runs once a minute and pushes the state of identified device sessions into the
 * current_state table. It does not touch the database directly: it wraps DatabaseTask in an
 * awaitable item, enqueues it on the shared DatabaseBackgroundQueue, and waits until the queue has
 * run it with its own ApplicationDbContext. Session data comes from the
 * SessionsTable<DeviceSessionContext> singleton filled by the device server.
 */
using CENC.Data;
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Sessions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Oblatia.CENC.Application
{
    public class StateUpdater:BackgroundService
    {
        private readonly SessionsTable<DeviceSessionContext> _sessionsTable;
        private readonly DatabaseBackgroundQueue _queue;
        public StateUpdater(SessionsTable<DeviceSessionContext> sessionsTable,DatabaseBackgroundQueue queue)
        {
            _sessionsTable = sessionsTable;
            _queue = queue;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Any exception from Enqueue or WaitForComplete is discarded, and the loop carries
                // on after the delay.
                try
                {
                    
                    //ставим отображение того что мы идентифицировали прибор
                    //оно будет нужно для того чтобы когда прибор потерял
                    //соединение не прицеплять пришедшие биты к
                    //другому прибору
                    var updateStateItem = new DatabaseBackgroundQueueItemAwaitable(DatabaseTask, DatabaseBackgroundQueueItem.ItemPriority.normal)
                    { Name = "Update session states" };
                    await _queue.Enqueue(updateStateItem);
                    // Waiting for completion keeps at most one state-update job in flight, because
                    // the next round starts only after this one ends.
                    await updateStateItem.WaitForComplete();
                }
                catch (Exception)
                {
                    
                }
                finally
                {
                    
                }
                // Cancelled with stoppingToken, so shutdown does not wait for the minute to end.
                await Task.Delay(60000, stoppingToken);
            }
        }

        private async Task DatabaseTask(ApplicationDbContext db)
        {
            // The filter is lazy and is evaluated once by ToArray below, so all later statements
            // work on one snapshot of the sessions.
            var tmp = _sessionsTable.GetSessions().Where(x => x.IsInfAccepted);
            var dbIdsToAdd = tmp.Select(x => new {DbId=x.IdInDatabase,state=x.State}).ToArray();
            
            
            if (dbIdsToAdd.Length > 0)//что то надо добавить
            {
                // All selected devices are written as Offline in one multi-row upsert, and the
                // UPDATEs below then raise each one to its real state. For example, DbId 5 Idle
                // and DbId 9 Busy give VALUES
                // (gen_random_uuid(),5,'Offline'),(gen_random_uuid(),9,'Offline'), then SET 'Idle'
                // WHERE device_id IN (5) and SET 'Busy' WHERE device_id IN (9). A state other than
                // Idle, Busy or Online stays Offline. ON CONFLICT(device_id) needs a unique
                // constraint on device_id.
                var commandTextToInsert = $"INSERT INTO current_state (transaction_id,device_id,device_state) VALUES{string.Join(',', dbIdsToAdd.Select(x=>$"(gen_random_uuid(),{x.DbId},'Offline')"))}" +//сразу после таймаута устанавливается значение Offline
                                          $" ON CONFLICT(device_id)" + // на случай перезапуска демона
                                          $" DO UPDATE SET device_state = 'Offline'";
                await db.Database.ExecuteSqlRawAsync(commandTextToInsert).ConfigureAwait(false);//вставили данные в таблицу состояний

                // The ids are split by session state so each state needs only one UPDATE with an
                // IN list. An empty list is skipped, because IN () is not valid SQL.
                var idleSessionsIds = dbIdsToAdd.Where(x=>x.state==SessionState.Idle).Select(x=>x.DbId).ToArray();
                var busyIds = dbIdsToAdd.Where(x => x.state == SessionState.Busy).Select(x => x.DbId).ToArray();
                var onlineSessionIds = dbIdsToAdd.Where(x => x.state == SessionState.Online).Select(x => x.DbId).ToArray();

                if (idleSessionsIds.Length > 0)
                {                                
                    var commandTextIdle = $"UPDATE current_state SET device_state = 'Idle' WHERE device_id IN ({string.Join(',', idleSessionsIds)})";
                    await db.Database.ExecuteSqlRawAsync(commandTextIdle).ConfigureAwait(false);
                }
                if (busyIds.Length > 0)
                {                                
                    var commandTextBusy = $"UPDATE current_state SET device_state = 'Busy' WHERE device_id IN ({string.Join(',', busyIds)})";
                    await db.Database.ExecuteSqlRawAsync(commandTextBusy).ConfigureAwait(false);
                }
                if (onlineSessionIds.Length > 0)
                {                                
                    var commandTextBusy = $"UPDATE current_state SET device_state = 'Online' WHERE device_id IN ({string.Join(',', onlineSessionIds)})";
                    await db.Database.ExecuteSqlRawAsync(commandTextBusy).ConfigureAwait(false);
                }
                
            }
        }
    }
}
