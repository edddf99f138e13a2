/*
 * Positional records that each hold one row of point values or one row of per-axis eigenvalue
 * statistics.
 */
namespace TextObserver.Wpf;

internal sealed record PlotPointRow(
    int Rank,
    string Label,
    double F1,
    double F2,
    double F3,
    double Mass,
    double Distance,
    double Inertia);

internal sealed record EigenRow(int Axis, double SingularValue, double EigenValue, double VariancePct, double Cumulative);
