// Stand-in for the maker's library BrivonorLogger: only the member that BrideFen calls.
namespace BrivonorLogger;

public class Logger
{
    public void Warning(string message) => Console.WriteLine($"warning: {message}");
}
