// Stand-in for the paid Rebex library's Rebex.Licensing and Rebex.LogWriterBase: only the members the SDK calls.
// Licensing.Key only keeps the key it is given; LogWriterBase receives the websocket client's log lines.
namespace Rebex
{
    public static class Licensing
    {
        public static string Key { get; set; }
    }

    public abstract class LogWriterBase
    {
        protected abstract void WriteMessage(string message);

        internal void Write(string message) => WriteMessage(message);
    }
}
