/*
 * Declares indexed token access: Count tokens, each read by attribute name.
 */
namespace TextObserver.Core.Patterns;

public interface IPatternTokenSource
{
    int Count { get; }
    string Attribute(int index, string attribute);
}
