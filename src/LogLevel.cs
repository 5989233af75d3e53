/*
 * Numbers the log levels from 0 (Trivia) to 5 (SelsaVioUnitTest) in declaration order.
 */
namespace SelsaVio
{
    public enum LogLevel
    {
        Trivia,
        Verbose,
        Info,
        Warning,
        Error,
        SelsaVioUnitTest
    }
}
