namespace Oblatia.CENC.Application.Application;

/// <summary>
/// Outcome of handling one request.
/// </summary>
public interface ICENCActionResult
{
}
