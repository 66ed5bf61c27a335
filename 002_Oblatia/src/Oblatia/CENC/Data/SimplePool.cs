/*
 * Keeps pools of numbers for a Devices table in a concurrent queue. Get polls the queue until a
 * value appears or a deadline passes. Each subclass's Fill runs a gap search: it raises a cursor,
 * queries for the lowest free value after the previous cursor, queues the result, and moves the
 * cursor onto it, repeating until Count reaches FillCapcity. The query only sees rows already
 * stored in Devices, so values that are queued but unused are kept from reappearing only by the
 * cursor moving forward.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Oblatia.CENC.Model;

using CENC.Data;

namespace Oblatia.CENC.Data
{
    public abstract class SimplePool<T, TPoolItemsProvider, TContext> : DatabaseItemsPool<T, TPoolItemsProvider, TContext>
    {
        protected ConcurrentQueue<T> _pool = new ConcurrentQueue<T>();

        protected SimplePool(int fillAmoutValue) : base(fillAmoutValue) {}

        public override int Count => _pool.Count;

        public override void Add(T item)
        {
            _pool.Enqueue(item);
        }

        public override T Get(int timeout = -1)
        {
            long Start = Environment.TickCount64;
            // Timeout.Infinite (-1) maps to long.MaxValue so the loop never gives up; otherwise the
            // deadline is timeout milliseconds after the first tick reading.
            long WaitUntil = (timeout == Timeout.Infinite) ? long.MaxValue : (Start + timeout);

            T item;
            // The deadline is checked only after a failed dequeue. With a timeout of 0, one
            // attempt is made before the exception. Otherwise the queue is retried every 100 ms.
            while (!_pool.TryDequeue(out item))
            {
                if (!(Start < WaitUntil))
                    throw new Exception("Timeout reached");
                Thread.Sleep(100);
                // Start is reused as the current time for the next deadline comparison.
                Start = Environment.TickCount64;
            }

            return item;
        }
    }

    public class ATIDPool : SimplePool<uint, ApplicationDbContext, object>
    {
        /// <summary>
        /// The cursor persists across Fill calls, so later fills continue above values already
        /// handed out.
        /// </summary>
        private long _lastATID = 0;

        public ATIDPool(int fillAmoutValue) : base(fillAmoutValue) { }

        public override void Fill(ApplicationDbContext provider, object context)
        {
            while (_pool.Count < FillCapcity)
            {
                // After this increment, _lastATID-1 is the old cursor, which the query seeds into
                // t1 as a starting point. For example, if Devices holds 1, 2 and 3 and the cursor
                // is 0, t1 is {0,1,2,3}. Only 3 has a missing successor, so the query returns 4.
                // On the next pass the seed is 4, and 5 is returned.
                _lastATID += 1;
                string sql = 
$@"
SELECT 
    MIN(t1.""ATID"")+1 
FROM (SELECT ""ATID"" FROM ""Devices"" 
        UNION 
      SELECT {_lastATID-1} as ""ATID"") as t1
LEFT JOIN ""Devices"" as t2 ON (t1.""ATID""+1 = t2.""ATID"")
WHERE 
    (t2.""ATID"" is NULL) 
        AND 
    (t1.""ATID"" >= {_lastATID-1});
";

                // The value is read as Int64 and narrowed to uint.
                IEnumerable<uint> atids = provider.ExecuteRawSqlSync<uint>(sql, reader => (uint)reader.GetInt64(0));

                // An empty result aborts the fill with an exception, and the values already queued
                // stay in the pool.
                if (!atids.Any()) throw new Exception("Fail to get ATID from db");


                foreach(uint atid in atids)
                {
                    _pool.Enqueue(atid);
                    // Moving the cursor to the returned ATID keeps the next query from offering it
                    // again.
                    Interlocked.Exchange(ref _lastATID, (uint)atid);
                }
            }
        }
    }

    public class SystemAddressPool : SimplePool<uint, ApplicationDbContext, object>
    {
        private long _lastSA = 0;

        public SystemAddressPool(int fillAmoutValue) : base(fillAmoutValue) { }

        public override void Fill(ApplicationDbContext provider, object context)
        {
            while (_pool.Count < FillCapcity)
            {
                // This uses the same gap search as ATIDPool, applied to the SystemAddress column,
                // with its own cursor.
                _lastSA += 1;
                string sql =
@$"
SELECT MIN(t1.""SystemAddress"")+1
FROM ((SELECT ""SystemAddress"" FROM ""Devices"") UNION (SELECT {_lastSA-1} as ""SystemAddress"")) as t1
LEFT JOIN ""Devices"" as t2 ON t1.""SystemAddress""+1 = t2.""SystemAddress"" 
WHERE (t2.""SystemAddress"" is NULL) AND (t1.""SystemAddress"" >= {_lastSA - 1});
";

                IEnumerable<uint> sds = provider.ExecuteRawSqlSync<uint>(sql, reader => (uint)reader.GetInt64(0));

                if (!sds.Any()) throw new Exception("Fail to get data from db");
                foreach (uint sd in sds)
                {
                    _pool.Enqueue(sd);
                    Interlocked.Exchange(ref _lastSA, sd);
                }
            }
        }
    }

    public class DirectAccessPortsPool : SimplePool<ushort, ApplicationDbContext, DirectAccessSettingsPoolSettings>
    {
        private long _lastDirectAccessPort = 0;

        public DirectAccessPortsPool(int fillAmoutValue) : base(fillAmoutValue) { }

        public override void Fill(ApplicationDbContext provider, DirectAccessSettingsPoolSettings context)
        {
            while (Count < FillCapcity)
            {
                // The cursor wraps to minPort when it is below the range or has reached the top of
                // the ushort range. Because the increment follows, a search after a wrap starts
                // above minPort. With minPort 5000 and no ports in Devices, the query returns
                // 5001.
                if ((_lastDirectAccessPort < context.minPort) || (_lastDirectAccessPort >= ushort.MaxValue))
                    _lastDirectAccessPort = context.minPort;
                _lastDirectAccessPort += 1;
                
                // Null ports are ignored. Seeding minPort-1 and the excluded ports into t1 lets
                // gaps just after them count as free.
                string sql =
$@"
SELECT MIN(t1.""DirectAccessPort"") + 1 
FROM (
    (SELECT ""DirectAccessPort"" FROM ""Devices"" WHERE (NOT ""DirectAccessPort"" IS NULL)) 
        UNION 
    (SELECT {_lastDirectAccessPort-1} as ""DirectAccessPort"") 
        UNION 
    (SELECT {context.minPort - 1} as ""DirectAccessPort"") 
        UNION 
    (SELECT t.num as ""DirectAccessPort"" FROM unnest(array[{string.Join(',',context.excluedPorts)}]::integer[]) as t(num))) as t1
LEFT JOIN ""Devices"" as t2 
ON (
    t1.""DirectAccessPort""+1 = t2.""DirectAccessPort"" 
    and 
    t1.""DirectAccessPort"" + 1 >= {context.minPort - 1} 
    and 
    t1.""DirectAccessPort"" + 1 >= {_lastDirectAccessPort-1} )
WHERE 
    ( t2.""DirectAccessPort"" is NULL ) 
    AND 
    ( t1.""DirectAccessPort"" >= {_lastDirectAccessPort-1})
    AND 
    ( t1.""DirectAccessPort"" >= {context.minPort - 1});
";

                IEnumerable<long> dapNums = provider.ExecuteRawSqlSync<long>(sql, reader => reader.GetInt64(0));
                // Unlike the other pools, an empty result ends the fill quietly, leaving the pool
                // below capacity.
                if (!dapNums.Any()) return;

                foreach(long da_port in dapNums)
                {
                    // Out-of-range results still enqueue 0 so the round counts toward capacity;
                    // the cursor then triggers the wrap on the next pass. An excluded port is
                    // skipped, and the next search starts after it.
                    if(da_port > ushort.MaxValue || da_port < context.minPort)
                        _pool.Enqueue(0);
                    else if (!context.excluedPorts.Contains((ushort)da_port))
                        _pool.Enqueue((ushort)(da_port));
                    _lastDirectAccessPort = da_port;
                }
            }
        }
    }
}
