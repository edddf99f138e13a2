/*
 * Holds one node of a tree cloud: its name and tree links, layout results such as angle and start
 * and end coordinates, and optional path data and font settings that the SVG renderer reads.
 * AddChild records ids in Children, separately from the ChildNodes references.
 */
#nullable enable
namespace TextObserver.Core.TreeCloud;

public sealed class TreeNode
{
    public required string Name { get; set; }
    public int Id { get; set; }
    public double Length { get; set; }
    public List<int> Children { get; } = new();
    public List<TreeNode> ChildNodes { get; } = new();
    public bool HasSisterLeaf { get; set; }
    public double Angle { get; set; }
    public int Descendants { get; set; }
    public bool IsLeaf { get; set; }
    public bool IsRoot { get; set; }

    public double StartX { get; set; }
    public double StartY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }

    public string? PathAttr { get; set; }
    public string? FontColor { get; set; }
    public string? FontSize { get; set; }

    public void AddChild(int id) => Children.Add(id);
}
