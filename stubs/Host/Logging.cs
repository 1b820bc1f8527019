// Stand-in for the host: its application log, written to the standard error stream.
namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine("error: " + exception.Message);
        }

        public static void WriteInfo(string format, params object[] args)
        {
            Console.Error.WriteLine("info: " + string.Format(format, args));
        }
    }
}
