/*
 * Picks a TCP port number at or above the configured minimum for a device's direct access.
 * Candidates come from database gaps first. Each candidate must differ from the daemon's own AMR
 * and device server ports and have no active local TCP listener.
 */
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using CENC.Data;

namespace Oblatia.CENC.Application.Services
{
    [Obsolete]
    public class DirectAccessPortProvider : IDirectAccessPortProvider
    {
        public readonly ushort _minPort;
        private readonly CENCDaemonSettings _daemonSettings;

        public DirectAccessPortProvider(CENCDaemonSettings daemonSettings)
        {
            _minPort = daemonSettings.Device.DirectAccess.MinimalPortNumber;
            _daemonSettings = daemonSettings;
        }

        /// <summary>
        /// Returns 0 when no port up to 65534 passes PortIsFree. With no devices stored, the scan
        /// starts at the minimum port.
        /// </summary>
        public ushort GetNewPort(ApplicationDbContext db)
        {
            var candidate = (int)_minPort;
            if (db.Devices.Any())
            {
                // The minimum port itself is tried first only when no device holds it, because the
                // gap query only yields stored port + 1 values.
                var useMinPort = !db.Devices.Any(x => x.DirectAccessPort == _minPort);

                // Finds the lowest port after a stored one (or after the minimum) that no device
                // uses. For example, with minimum 5000 and stored 5000, 5001 and 5003, the values
                // 5001, 5002 and 5004 are checked, 5001 is taken, and 5002 is returned.
                var freePorts = RawSqlHelper.ExecuteRawSql(db, $@"
SELECT 
case count(*) when 0 then {_minPort} 
else MIN(t1.""DirectAccessPort""+1) 
end 
FROM ((SELECT ""DirectAccessPort"" FROM ""Devices"") UNION (SELECT ({_minPort}) as DirectAccessPort)) as t1 
LEFT JOIN ""Devices"" as t2 ON t1.""DirectAccessPort""+1 = t2.""DirectAccessPort"" 
WHERE t1.""DirectAccessPort""+1 >= {_minPort} and t2.""DirectAccessPort"" is NULL;",
                reader =>
                {
                    return reader.GetInt32(0);
                });
                // Blocks on the async reader results, so this method stays synchronous.
                var ordered = ToListAsync(freePorts).GetAwaiter().GetResult().Where(x => x >= _minPort).ToArray();
                var listToSearch = new System.Collections.Generic.List<int>();
                if(useMinPort)
                {
                    listToSearch.Add(_minPort);
                }
                listToSearch.AddRange(ordered);
                foreach (var item in listToSearch)
                {
                    candidate = item;
                    if (PortIsFree(candidate))
                    {
                        return (ushort)candidate;
                    }
                }

                // If every gap candidate is in use locally, scanning continues upward from one
                // past the highest stored port.
                candidate = db.Devices.Max(x => x.DirectAccessPort.Value) + 1;
            }

            while(candidate < ushort.MaxValue)
            {
                if (PortIsFree(candidate))
                {
                    return (ushort)candidate;
                }

                candidate++;
            }

            return 0;
        }

        /// <summary>
        /// Checks only listeners on this host at call time, so a port can still be taken between
        /// this check and its use.
        /// </summary>
        private bool PortIsFree(int port)
        {
            //Ports used by self daemon is not free.
            if (port == _daemonSettings.Amr.ServerPort||
                port == _daemonSettings.Device.ServerPort)
            {
                return false;
            }

            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            var tcpConnInfoArray = ipGlobalProperties.GetActiveTcpListeners();
            return !tcpConnInfoArray.Any(x => x.Port == port);
        }

        internal static async Task<IEnumerable<T>> ToListAsync<T>(IAsyncEnumerable<T> source)
        {
            var list = new List<T>();
            await foreach (var item in source)
            {
                list.Add(item);
            }
            return list;
        }
    }
}
