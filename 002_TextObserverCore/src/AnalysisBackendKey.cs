namespace TextObserver.Core;

/// <summary>Which engine computes a correspondence analysis (the in-process one).</summary>
public enum AnalysisBackendKey
{
    V2Internal
}
