/*
 * States a session can be in, with NULL as the default value.
 */
namespace Oblatia.CENC.Application.Sessions;

public enum SessionState
{
    NULL,
    Online,
    Offline,
    Idle,
    Busy
}
