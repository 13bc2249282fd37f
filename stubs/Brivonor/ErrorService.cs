// Stand-in for the maker's library BrivonorErrorService: only the member that BrideFen calls.
namespace BrivonorErrorService;

public class ErrorService
{
    public Task RegisterError(Exception ex) => Console.Error.WriteLineAsync($"error: {ex}");
}
