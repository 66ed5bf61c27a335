using Oblatia.CENC.Application.Messages;

namespace Oblatia.CENC.Application.Application;

/// <summary>
/// Result os request that indicates no response message should be sent by session context
/// </summary>
public class DefaultNoResponseResult : ICENCActionResult
{
    /// <summary>
    /// The private constructor makes the shared Instance the only value of this type.
    /// </summary>
    private DefaultNoResponseResult()
    {
    }

    private static ICENCActionResult _instance = new DefaultNoResponseResult();

    public static ICENCActionResult Instance => _instance;
}
