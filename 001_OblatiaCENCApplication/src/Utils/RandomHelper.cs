/*
 * Shares one Random instance across the whole process through a static property.
 */
namespace Oblatia.CENC.Application.Utils;

public static class RandomHelper
{
    private static readonly Random _random = new Random();

    public static Random Random => _random;
}
