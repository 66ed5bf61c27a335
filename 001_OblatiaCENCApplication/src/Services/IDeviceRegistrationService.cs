using Oblatia.CENC.Domain.Entities;

namespace Oblatia.CENC.Application.Services
{
    public interface IDeviceRegistrationService
    {
        /// <summary>
        /// Регистрация нового устройства в системе. В том числе создается системный адрес в сети приборов, создается ATID.
        /// Создается аккаунт в системе с ролью устройствоот пользователя ATID-{ATID}
        /// </summary>
        Task<Device> RegisterDevice(string serialNumber, string type, string protocolVersion, byte cryptoType);
    }
}
