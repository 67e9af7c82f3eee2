/*
 * Contract for each output; Logger checks Enable before every Write.
 */
namespace Gartatia.Util.Logger
{
    public interface ILogger
    {
        void Write(Severity severity, string message, params object[] parameters);
        void Write();
        bool Enable { get; }
    }
}
