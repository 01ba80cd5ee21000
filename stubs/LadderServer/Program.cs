// Backend stand-in: entry point. Builds the in-memory ladder/upload/update API and runs it.
// dotnet run --project stubs/LadderServer -- --urls http://127.0.0.1:PORT [--update-dir DIR]
namespace LadderServer;

public static class Program
{
    public static void Main(string[] args) => LadderApp.Build(args).Run();
}
