/*
 * Three pie modes; Manual, first, is the default value.
 */
namespace Xceed.Wpf.Toolkit
{
    public enum PieMode
    {
        Manual,
        EndAngle,
        Slice
    }
}
