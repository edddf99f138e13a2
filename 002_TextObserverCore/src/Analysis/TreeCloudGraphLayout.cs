using TextObserver.Core.TreeCloud;

namespace TextObserver.Core.Analysis;

public sealed class TreeCloudGraphLayout
{
    // TODO(wip) real layout
}
