namespace Eldelin
{
    /// <summary>
    /// Severity of a log message; the numbers are what log packets carry.
    /// </summary>
    public enum LogLevel
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4,
        Critical = 5,
        Exception = 6,
    }
}
