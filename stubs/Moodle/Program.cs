// Entry point of the stand-in for the Moodle REST web service (state kept in memory), for the
// functions the client in src/ExternalServices/Moodle.cs calls.

using Microsoft.AspNetCore.Builder;

namespace MoodleStub
{
    /// <summary>
    /// Runs the stand-in by itself:
    /// dotnet run --project stubs/Moodle -- --urls http://127.0.0.1:PORT --token TOKEN [--grades FILE]
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            WebApplication app = MoodleServer.Build(args);
            app.Run();
        }
    }
}
