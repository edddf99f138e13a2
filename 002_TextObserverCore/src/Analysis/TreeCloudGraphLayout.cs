using TextObserver.Core.TreeCloud;

namespace TextObserver.Core.Analysis;

// WIP placeholder: the tree-cloud helper writes the real layout (issue 8).
public sealed class TreeCloudGraphLayout(List<TreeNode> nodes)
{
    public string BuildClusterLines(List<List<double>> distanceMatrix, List<string> labels) => throw new NotImplementedException();
    public IReadOnlyList<TreeNode> BuildNodes() => throw new NotImplementedException();
}

public sealed class TreeCloudClusterIdentifier
{
    public int CountMeaningfulClusteredKeywords(IReadOnlyList<TreeNode> nodes, int numberOfTaxa) => throw new NotImplementedException();
}
