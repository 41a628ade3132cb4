/*
 * Names the categories of debug output; _count, being last, equals the number of categories before
 * it.
 */
namespace Toolkit.Debug
{
    public enum DebugType
    {
        HttpRequest,
        Generic,
        Sleep,
        IsoStorage,
        KineticScroll,
        Dispatcher,
        UnhandledException,
        CheckBody,
        _count
    }
}
