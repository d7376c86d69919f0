// Stand-in for the logging contract of the maker's Perseus licensing library, which no registry
// serves: only the members and values that this project uses.
namespace Rendario.Applications.Perseus.Licensing.Logging
{
    public enum LogSeverity
    {
        Information,
        Warning,
        Error
    }

    public enum Category
    {
        All,
        Communication,
        Configuration,
        Developer1,
        Developer2,
        Hardware,
        InternalError,
        MethodInvocation,
        Notification,
        Parameter,
        Service,
        Startup,
        StateChange,
        Synchronization
    }

    public interface ILogger
    {
        void Write(string message, LogSeverity severity, Category category, string originator);
    }
}
