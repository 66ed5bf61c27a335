using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Domain.Exceptions;

/// <summary>
/// A protocol error carrying the code that the reply (NAK) reports.
/// </summary>
public class CENCException : Exception
{
    public const int ERROR_COMMLEVEL_FAULT = (int)AmrErrorCode.COMMLEVEL_FAULT;

    public CENCException(AmrErrorCode code) : base($"AMR error {code}") => ErrorCode = (int)code;

    public CENCException(DeviceErrorCode code) : base($"Device error {code}") => ErrorCode = (int)code;

    public int ErrorCode { get; }
}
