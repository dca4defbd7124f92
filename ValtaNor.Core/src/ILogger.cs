/*
 * Declares the four severity levels that Log forwards to, each taking a component tag and a
 * message.
 */
namespace ValtaNor.Core
{
    public interface ILogger
    {
        void Debug(string component, string message);
        void Info(string component, string message);
        void Warn(string component, string message);
        void Error(string component, string message);
    }
}
