/*
 * Public logging contract: entries carry a journal and level, with level-only AMR and Device
 * shortcuts and error overloads taking text or an exception.
 */
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Logger;

public interface ICeLogger
{
    void Log(JournalCode journal, JournalLevelCode level, string message);
    void AMR(JournalLevelCode level, string message);
    void Device(JournalLevelCode level, string message);
    void Error(string message);
    void Error(Exception exception);
    void Flush();
    void Complete();
}
