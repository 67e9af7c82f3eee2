/*
 * Bit flags, so filters combine them: Warning|Error is 12.
 */
namespace Gartatia.Util.Logger
{
    public enum Severity
    {
        Debug = 1,
        Information = 2,
        Warning = 4,
        Error = 8
    }
}
