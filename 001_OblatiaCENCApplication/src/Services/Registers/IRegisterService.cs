/*
 * Writes register records and reads one back by ATID, or null.
 */
using Oblatia.CENC.Domain.Registers;

namespace Oblatia.CENC.Application.Services.Registers;

public interface IRegisterService<T> where T : RegiserRecord
{
    bool Write(T registerItem);
    T? Read(uint ATID);

}
