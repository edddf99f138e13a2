/*
 * Builds an SVG tree cloud from nodes whose coordinates are already laid out. RenderSvg asks
 * ComputeBounds for the drawing's extent, pads it into a viewBox and embeds a drag script. It then
 * walks the nodes in list order, adding an edge path for each node that has path data and a
 * positioned text label for each leaf. Each label starts with an identity transform matrix and a
 * mousedown handler, so the script can move labels by rewriting that matrix's translation.
 */
#nullable enable
using System.Globalization;
using System.Xml.Linq;

namespace TextObserver.Core.TreeCloud;

public static class TreeCloudSvgRenderer
{
    // Inline mouse-drag behavior for leaf labels.
    private const string DragScript = @"var selectedElement = 0;
var currentX = 0;
var currentY = 0;
var currentMatrix = 0;

function selectElement(evt) {
  selectedElement = evt.target;
  currentX = evt.clientX;
  currentY = evt.clientY;
  currentMatrix = selectedElement.getAttributeNS(null, ""transform"").slice(7, -1).split(' ');
  for (var i = 0; i < currentMatrix.length; i++) {
    currentMatrix[i] = parseFloat(currentMatrix[i]);
  }
  selectedElement.setAttributeNS(null, ""onmousemove"", ""moveElement(evt)"");
  selectedElement.setAttributeNS(null, ""onmouseout"", ""deselectElement(evt)"");
  selectedElement.setAttributeNS(null, ""onmouseup"", ""deselectElement(evt)"");
}

function moveElement(evt) {
  var dx = evt.clientX - currentX;
  var dy = evt.clientY - currentY;
  currentMatrix[4] += dx;
  currentMatrix[5] += dy;
  selectedElement.setAttributeNS(null, ""transform"", ""matrix("" + currentMatrix.join(' ') + "")"");
  currentX = evt.clientX;
  currentY = evt.clientY;
}

function deselectElement(evt) {
  if (selectedElement != 0) {
    selectedElement.removeAttributeNS(null, ""onmousemove"");
    selectedElement.removeAttributeNS(null, ""onmouseout"");
    selectedElement.removeAttributeNS(null, ""onmouseup"");
    selectedElement = 0;
  }
}";

    public static XDocument RenderSvg(IReadOnlyList<TreeNode> nodes, string edgeColor)
    {
        XNamespace ns = "http://www.w3.org/2000/svg";

        var (minX, minY, maxX, maxY) = ComputeBounds(nodes);
        // Pads the bounds by 50 units on every side, so width and height grow by 100; for example,
        // x bounds 10..210 give vbX = -40 and vbW = 300.
        double vbX = minX - 50, vbY = minY - 50, vbW = maxX - minX + 100, vbH = maxY - minY + 100;
        // Invariant culture keeps decimal points as dots, which the viewBox syntax requires
        // whatever the machine's locale.
        string viewBox = string.Create(CultureInfo.InvariantCulture,
            $"{vbX} {vbY} {vbW} {vbH}");

        var root = new XElement(ns + "svg",
            new XAttribute("version", "1.1"),
            new XAttribute("viewBox", viewBox));

        var script = new XElement(ns + "script",
            new XAttribute("type", "text/ecmascript"));
        // CDATA keeps the script's quotes and the less-than sign in its for loop from being
        // escaped into entities.
        script.Add(new XCData(DragScript));
        root.Add(script);

        // The loop index becomes the "p"+i id suffix, so ids follow node order in the list.
        for (int i = 0; i < nodes.Count; i++)
        {
            TreeNode node = nodes[i];

            if (!string.IsNullOrWhiteSpace(node.PathAttr))
            {
                // A null edgeColor falls back to gray, and the color is lowercased before use.
                root.Add(new XElement(ns + "path",
                    new XAttribute("pathLength", "53"),
                    new XAttribute("id", "p" + i.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("stroke", (edgeColor ?? "gray").ToLowerInvariant()),
                    new XAttribute("fill", "none"),
                    new XAttribute("stroke-width", "1"),
                    new XAttribute("d", node.PathAttr)));
            }

            if (node.IsLeaf)
            {
                string fontColor = string.IsNullOrWhiteSpace(node.FontColor) ? "blue" : node.FontColor;
                string fontSize = string.IsNullOrWhiteSpace(node.FontSize) ? "8" : node.FontSize;

                double x = node.EndX;
                double y = node.EndY;
                string? anchor = null;

                // These are sector limits in radians for the label side. Because the tests run in
                // order, an angle exactly on a limit takes the earlier branch. Any angle below 45°
                // or above 315°, including negative values, falls through to the east case. For
                // example, Angle = π (180°) selects the west branch: anchor end, y unchanged.
                const double atEast = Math.PI / 4;        // 45 deg
                const double atSouth = 3 * Math.PI / 4;   // 135 deg
                const double atWest = 5 * Math.PI / 4;    // 225 deg
                const double atNorth = 7 * Math.PI / 4;   // 315 deg

                if (node.Angle >= atEast && node.Angle <= atSouth)
                {
                    // South sector: the label drops 5 units below the end point. It is centered
                    // unless a sister leaf exists, in which case it starts at the point.
                    y = node.EndY + 5;
                    if (node.HasSisterLeaf)
                    {
                        anchor = "start";
                        y = node.EndY + 5;
                    }
                    else
                    {
                        anchor = "middle";
                    }
                }
                else if (node.Angle >= atSouth && node.Angle <= atWest)
                {
                    anchor = "end";
                    y = node.EndY;
                }
                else if (node.Angle >= atWest && node.Angle <= atNorth)
                {
                    // North sector: the label rises 5 units, or 6 with right alignment when a
                    // sister leaf exists.
                    anchor = "middle";
                    y = node.EndY - 5;
                    if (node.HasSisterLeaf)
                    {
                        anchor = "end";
                        y = node.EndY - 6;
                    }
                }
                else
                {
                    anchor = "start";
                }

                // The script's selectElement drops the first seven characters ("matrix(") and the
                // closing parenthesis, then splits on spaces. The transform must stay in this
                // exact single-space form, or the parsed entries 4 and 5 that moveElement shifts
                // will be wrong.
                var el = new XElement(ns + "text",
                    new XAttribute("data", "data-name:" + fontColor),
                    new XAttribute("font-size", fontSize),
                    new XAttribute("font-family", "Verdana"),
                    new XAttribute("id", "p" + i.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("stroke", "none"),
                    new XAttribute("fill", fontColor),
                    new XAttribute("x", x.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("y", y.ToString(CultureInfo.InvariantCulture)),
                    // The drag script reads and rewrites this matrix.
                    new XAttribute("transform", "matrix(1 0 0 1 0 0)"),
                    new XAttribute("onmousedown", "selectElement(evt)"),
                    new XAttribute("cursor", "pointer"),
                    node.Name);

                if (!string.IsNullOrWhiteSpace(anchor))
                {
                    el.SetAttributeValue("text-anchor", anchor);
                }

                root.Add(el);
            }
        }

        // The declaration marks the SVG as standalone UTF-8.
        return new XDocument(
            new XDeclaration("1.0", "UTF-8", "no"),
            root);
    }

    /// <summary>
    /// Returns the box covering both the start and end point of every node. An empty list yields a
    /// default 0..500 square.
    /// </summary>
    private static (double minX, double minY, double maxX, double maxY) ComputeBounds(IReadOnlyList<TreeNode> nodes)
    {
        if (nodes.Count == 0)
        {
            return (0, 0, 500, 500);
        }

        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (TreeNode n in nodes)
        {
            minX = Math.Min(minX, Math.Min(n.StartX, n.EndX));
            minY = Math.Min(minY, Math.Min(n.StartY, n.EndY));
            maxX = Math.Max(maxX, Math.Max(n.StartX, n.EndX));
            maxY = Math.Max(maxY, Math.Max(n.StartY, n.EndY));
        }
        // A bound can still be infinite only when some coordinate is itself infinite; in that case
        // the default square is used instead.
        if (double.IsInfinity(minX) || double.IsInfinity(minY)
            || double.IsInfinity(maxX) || double.IsInfinity(maxY))
        {
            return (0, 0, 500, 500);
        }
        return (minX, minY, maxX, maxY);
    }
}
