/*
 * Declares a line filter with a Before hook that returns a bool, a ProcessLine hook and an After
 * hook.
 */
namespace TextObserver.Core.Importing.Filters;

public interface ILineFilter
{
    bool Before();
    void ProcessLine(string line);
    void After();
}
