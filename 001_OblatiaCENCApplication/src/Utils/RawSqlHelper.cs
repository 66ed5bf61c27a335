/*
 * Streams the rows of a raw SQL text command run on a DbContext's connection. It opens the
 * connection and passes the reader to the mapper once per row, lazily, as the caller enumerates.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace Oblatia.CENC.Application.Utils;

public static class RawSqlHelper
{
    public static async IAsyncEnumerable<T> ExecuteRawSql<T>(this DbContext db, string sqlCommand, Func<DbDataReader, T> mapper)
    {
        var conn = db.Database.GetDbConnection();

        using var cmd = conn.CreateCommand();

        cmd.CommandText = sqlCommand;
        cmd.CommandType = System.Data.CommandType.Text;

        await db.Database.OpenConnectionAsync();
#pragma warning disable EF1000 
        using var reader = cmd.ExecuteReader();
#pragma warning restore EF1000
        while (await reader.ReadAsync())
        {
            yield return mapper(reader);
        }
    }
}
