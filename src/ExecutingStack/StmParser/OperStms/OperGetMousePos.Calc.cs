/*
 * Calc fills a point from GetCursorPos and stores its X and Y as numeric variables.
 */
namespace StmParser
{
    public sealed partial class OperGetMousePos
    {
        internal unsafe void Calc(ExecutingContext ec)
        {
            var p = new MiscData.Point();
            GetCursorPos(&p);
            ec.SetVar(x, p.X);
            ec.SetVar(y, p.Y);
        }
    }
}
