namespace TextObserver.Core.Cwb;

/// <summary>A part of a corpus: its name, the indexes of its regions and its counts.</summary>
internal sealed record CwbPartBoundary(string Name, List<int> RegionIndices, int SegmentCount, int TokenCount);
