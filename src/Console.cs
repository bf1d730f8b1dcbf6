namespace FENVOZO.Models
{
    /// <summary>
    /// The program's log, on standard output.
    /// </summary>
    public static class Console
    {
        public static void WriteLine(string value)
        {
            System.Console.WriteLine(value);
        }

        public static void WriteLine(string format, params object[] args)
        {
            System.Console.WriteLine(format, args);
        }
    }
}
