/*
 * Names six Graphviz layout engines, from Dot through Sfdp.
 */
namespace TextObserver.Core;

public enum GraphVizLayout
{
    Dot,
    Neato,
    Fdp,
    Circo,
    Twopi,
    Sfdp
}
