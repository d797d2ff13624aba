/*
 * Runs the server access log conversion on the folder path given as the first argument.
 */
namespace DataConverter.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TextToJson converter = new ServerAccessLogToJson();
            converter.ConvertData(args[0]);
        }
    }
}
