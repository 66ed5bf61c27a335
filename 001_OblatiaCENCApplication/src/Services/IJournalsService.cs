using Oblatia.CENC.Domain.Entities;

namespace Oblatia.CENC.Application.Services;

public interface IJournalsService : IDisposable
{
    /// <summary>
    /// Looks a device type up by its integer ID, not by ATID.
    /// </summary>
    Task<DeviceType> DeviceType(int ID);
    Task<Device> GetDeviceByATID(uint ATID);
    Task<User> GetUserByATID(uint ATID);
    Task<User> GetUserByUserName(string UserName);
    Task<DeviceType> GetDeviceTypeByATID(uint ATID);

    /// <summary>
    /// Добавление/обновление записи пользователя системы
    /// </summary>
    Task WriteUser(uint userATID, string Name, string Password);
    Task WriteDeviceType(uint ATID, string typeName, string driverName);

    /// <summary>
    /// Получить список приборов чей конфигурационный файл менялся в промежутке между startTime и endTime
    /// </summary>
    Task<IEnumerable<Device>> GetDeviceByChangeConfigPeriod(DateTime startTime, DateTime endTime);
}
