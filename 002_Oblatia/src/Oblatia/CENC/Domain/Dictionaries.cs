/*
 * Defines the codes exchanged by the daemon, devices and AMR software: journal and level numbers,
 * device and AMR message types, error codes, tag names, protocol versions, register groups and
 * connection states. Many members are aliases that share another member's value. A switch or
 * comparison cannot tell such aliases apart, and ToString may show either name.
 */
namespace Oblatia.CENC.Domain.Dictionaries;

/// <summary>
/// Journals of the daemon.
/// </summary>
public enum JournalCode : byte
{
    START = 0,
    CONFIG = 1,
    ERRORS = 2,
    AMR = 3,
    DEVICES = 4,
    ERROR = ERRORS,
    DEVICE = DEVICES,
    CEC = DEVICES,
}

/// <summary>
/// Journal levels in ascending order: filters compare with >=.
/// </summary>
public enum JournalLevelCode : byte
{
    /// <summary>
    /// The base levels count up from 0, so TRACE is 0 and FATAL is 9. The named aliases below map
    /// onto these.
    /// </summary>
    TRACE, TRACE2, TRACE3, TRACE4, TRACE5, DEBUG, INFO, WARN, ERROR, FATAL,
    Heartbeat = TRACE,
    Protocol = TRACE2,
    Userdata = TRACE3,
    Device = TRACE4,
    Unknown = TRACE5,
    Debug = DEBUG,
    Info = INFO,
    Information = INFO,
    Warning = WARN,
    Error = ERROR,
    Critical = FATAL,
}

public enum DeviceMessageType : byte
{
    PLAN = 0,
    Type5ENQ = 5,
    Type6ACK = 6,
    Type7ACK3 = 7,
    ACK4 = 8,
    Type17DC1 = 17,
    Type18DC2 = 18,
    Type21NAK = 21,
    TypePPE = 0x30,
    TypeQST = 0x31,
    TypeTSN = 0x32,
    TypeDAC_DAK = 0x33,
    INF2 = 0x34,
    INF3 = 0x35,
    INF4 = 0x36,
    INF5 = 0x37,
    E204 = 0x38,
    E206 = 0x39,
    SSM = 0x3A,
    EGROST = 0x3B,
    LST = 0x3C,
    RSP = 0x3D,
    WRD = 0x3E,
    ENQ = Type5ENQ,
    ENQ2 = TypePPE,
    ACK = Type6ACK,
    ACK3 = Type7ACK3,
    NAK = Type21NAK,
    /// <summary>
    /// NAK3 shares 0x35 with INF3, and INF shares 0x37 with INF5. A received byte of either value
    /// therefore decodes to one member.
    /// </summary>
    NAK3 = INF3,
    INF = INF5,
    DAC_OFF = Type17DC1,
    DCDataDisabled = Type17DC1,
    DCSTOP = Type17DC1,
    DAC_ON = Type18DC2,
    DCDataEnabled = Type18DC2,
    DCSTART = Type18DC2,
}

public enum DeviceErrorCode : byte
{
    DATA_LENGTH_FAIL = 1,
    DATA_RANGE_FAIL = 2,
    IllegalCommandCode = 3,
    NotSupportedByStack = 4,
    RuntimeException = 5,
    UnknownErrorCode = 6,
    WRONG_SYNTAX = 7,
}

public enum AmrMessageType : byte
{
    ACK = 6,
    NAK = 21,
    INFO = 0x40,
    LOGON = 0x41,
    LOGOFF = 0x42,
    DACSTART = 0x43,
    DAC = 0x44,
    WRREG = 0x45,
    RDREG = 0x46,
    RDSTATE = 0x47,
    RDJOURNAL = 0x48,
    RDPOOLCONFIG = 0x49,
    ResACK = ACK,
    ResNAK = NAK,
    ReqDAC = DAC,
}

/// <summary>
/// These values overlap with DeviceErrorCode, since both start at 1. Once CENCException stores a
/// code as an int, the number alone does not tell which enum it came from.
/// </summary>
public enum AmrErrorCode
{
    INVALID_REQUEST = 1,
    INVALID_INPUT_PARAMETERS = 2,
    ACCESS_DENIED = 3,
    INVALID_CREDENTIALS = 4,
    DEVICE_NOT_ALLOWED_BY_IP = 5,
    DEVICE_NOT_CONNECTED = 6,
    COMMLEVEL_FAULT = 7,
}

public enum InfTags
{
    ManufacturerIdentificator,
    SerialNumber,
    DeviceIdentificator,
    DeviceMode,
    Version,
    SecretCalc,
    DeviceAddress = DeviceIdentificator,
}

/// <summary>
/// Unhandled is 0 and the rest count up from 1 to V6 at 5. V_1_021 and V_1_025 are other names for
/// OldVersion and NewVersion.
/// </summary>
public enum ProtocolVersion
{
    Unhandled = 0,
    OldVersion,
    Old_Encrypted_Version,
    EncVersion,
    NewVersion,
    V6,
    V_1_021 = OldVersion,
    V_1_025 = NewVersion,
}

public enum ServerRegisters : byte
{
    USER_REGISTERS = 1,
    DEVICE_REGISTERS = 2,
    DEVICE_TYPE_REGISTERS = 3,
    DEBUG_JOURNAL_REGISTERS = 4,
    JSONRNAL_DEPTH_REGISTERS = 5,
}

public enum ConnectionStatus
{
    Connected,
    Authorized,
}
