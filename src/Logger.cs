/*
 * Writes log messages: Error goes to standard error and Info to standard output, while Debug
 * discards its text.
 */
namespace PluralRichPresence
{
    public class Logger
    {
        public static void Debug(string text)
        {
        }

        public static void Error(string text)
        {
            Console.Error.WriteLine(text);
        }

        public static void Info(string text)
        {
            Console.WriteLine(text);
        }
    }
}
