/*
 * Holds a mutable pair of X and Y coordinates as doubles.
 */
namespace WelveNor.Ui
{
    internal sealed class TableCanvasPosition
    {
        public double X;

        public double Y;
    }
}
