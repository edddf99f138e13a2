/*
 * Describes one lexical diversity index, its label and how to read it.
 */
namespace TextObserver.Core;

public sealed record DiversityIndex(
    string Key,
    string Label,
    bool LengthSensitive,
    bool HigherMeansRicher,
    string Explanation);
