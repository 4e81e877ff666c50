// Stand-in for the CPF UI framework's threading namespace (CPF.Threading), written from the chat renderer's callers.
// The renderer imports the namespace but calls nothing in it; this type only makes the namespace exist.

namespace CPF.Threading
{
    public static class Dispatcher
    {
    }
}
