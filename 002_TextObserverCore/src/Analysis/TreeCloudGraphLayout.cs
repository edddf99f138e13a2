using System.Globalization;
using TextObserver.Core.TreeCloud;

namespace TextObserver.Core.Analysis;

/// <summary>
/// Joins the taxa with the neighbour-joining code in UPGMA and lays the tree out radially
/// (equal angle): each subtree gets a wedge of the circle in proportion to its leaves.
/// </summary>
public sealed class TreeCloudGraphLayout
{
    private const double Radius = 300;
    private const double Margin = 150;
    private readonly List<TreeNode> _nodes;
    private bool _laidOut;

    public TreeCloudGraphLayout(List<TreeNode> nodes) => _nodes = nodes;

    /// <summary>
    /// Adds the inner nodes and the root to the node list and returns the tree as Newick text.
    /// </summary>
    public string BuildClusterLines(List<List<double>> distanceMatrix, List<string> labels)
    {
        // Neighbour joining needs two taxa; with fewer there is nothing to join.
        if (labels.Count >= 2)
        {
            new UPGMA(_nodes).CreateSubtree(distanceMatrix, labels);
        }
        var root = Root();
        return (root == null ? string.Empty : Newick(root)) + ";" + Environment.NewLine;
    }

    private TreeNode? Root() => _nodes.FirstOrDefault(node => node.IsRoot) ?? _nodes.FirstOrDefault();

    private static string Newick(TreeNode node) => node.ChildNodes.Count == 0
        ? node.Name
        : "(" + string.Join(",", node.ChildNodes.Select(child =>
            Newick(child) + ":" + child.Length.ToString("0.######", CultureInfo.InvariantCulture))) + ")";

    public IReadOnlyList<TreeNode> BuildNodes()
    {
        if (!_laidOut)
        {
            _laidOut = true;
            var root = Root();
            if (root != null)
            {
                double depth = Depth(root);
                double scale = depth > 0 ? Radius / depth : 1;
                root.StartX = root.StartY = Margin + Radius;
                Place(root, Margin + Radius, Margin + Radius, 0, 2 * Math.PI, scale);
            }
        }
        return _nodes;
    }

    private static int Leaves(TreeNode node) => node.IsLeaf ? 1 : Math.Max(1, node.Descendants);

    private static double Depth(TreeNode node) =>
        node.ChildNodes.Count == 0 ? 0 : node.ChildNodes.Max(child => Math.Max(0, child.Length) + Depth(child));

    // Children are placed in list order with growing angles, so the first of two sister leaves lies
    // on the side the renderer turns its label away to.
    private static void Place(TreeNode node, double x, double y, double from, double to, double scale)
    {
        node.EndX = x;
        node.EndY = y;
        double start = from;
        foreach (var child in node.ChildNodes)
        {
            double span = (to - from) * Leaves(child) / Leaves(node);
            double angle = start + span / 2;
            double length = Math.Max(0, child.Length) * scale;
            double endX = x + length * Math.Cos(angle);
            double endY = y + length * Math.Sin(angle);
            child.Angle = angle;
            child.StartX = x;
            child.StartY = y;
            child.PathAttr = string.Create(CultureInfo.InvariantCulture, $"M {x:0.##} {y:0.##} L {endX:0.##} {endY:0.##}");
            Place(child, endX, endY, start, start + span, scale);
            start += span;
        }
    }
}

public sealed class TreeCloudClusterIdentifier
{
    /// <summary>
    /// Counts the keywords joined in pairs of sister leaves and marks the first of each pair, as
    /// the joining does below the root, so the renderer turns the two labels apart.
    /// </summary>
    public int CountMeaningfulClusteredKeywords(IReadOnlyList<TreeNode> nodes, int numberOfTaxa)
    {
        int count = 0;
        foreach (var node in nodes.Where(node => !node.IsLeaf && node.ChildNodes.Count == 2 && node.ChildNodes.All(child => child.IsLeaf)))
        {
            node.ChildNodes[0].HasSisterLeaf = true;
            count += 2;
        }
        return Math.Min(count, numberOfTaxa);
    }
}
