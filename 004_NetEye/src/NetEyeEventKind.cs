/*
 * Declares four named event kinds, numbered zero to three by default.
 */
namespace NetEye
{
    internal enum NetEyeEventKind
    {
        Motion,
        Police,
        Player,
        Info
    }
}
