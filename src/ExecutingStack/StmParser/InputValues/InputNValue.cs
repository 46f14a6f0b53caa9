/*
 * A statement's numeric operand: either a constant or an expression evaluated at run time, with
 * the current value kept in res. The expression kind fills res through its calc action, while a
 * constant sets res once and returns no action. Optimizing turns an expression whose main node
 * folds to a literal into a constant. Save writes a flag, true for a constant followed by its
 * double, or false followed by the expression, and Load reads them in the same order.
 */
using ExprParser;
using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
    ///<summary>
    ///Числовой параметр оператора, заданный выражением
    ///</summary>
    public abstract class InputNValue
    {
        /// <summary>
        /// The current value: set once for a constant, and overwritten by each run of an
        /// expression's action.
        /// </summary>
        public double res;

        public abstract InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn);
        public abstract InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn);
        public abstract IEnumerable<OptExprWrapper> GetAllExprs();
        public abstract bool IsSame(InputNValue v);
        public abstract Action<ExecutingContext> GetCalc();
        public abstract void Save(BinaryWriter bw);

        public static InputNValue Load(BinaryReader br)
        {
            InputNValue res;
            // The flag is read first and picks which kind is read next.
            if (br.ReadBoolean()) res = new SInputNValue(br.ReadDouble());
            else res = new DInputNValue(OptExprWrapper.Load(br));
            return res;
        }
    }

    ///<summary>
    ///Значение, вычисляемое при выполнении
    ///</summary>
    public sealed class DInputNValue : InputNValue
    {
        public OptExprWrapper e;

        public DInputNValue(string text)
        {
            e = OptExprWrapper.FromExpr(Expr.FromString(text), null);
        }

        public DInputNValue(OptExprWrapper e)
        {
            this.e = e;
        }

        internal void Calc(ExecutingContext ec)
        {
            // A result that is not a number, such as a string or null, gives 0.
            res = e.Calc(ec.nvs, ec.svs) as double? ?? 0;
        }

        public InputNValue Simplify(OptExprWrapper ne)
        {
            InputNValue v;
            // A folded literal becomes a constant, and a string or null literal becomes 0.
            // Otherwise this is kept when the wrapper is unchanged by reference.
            if (ne.GetMain() is IOptLiteralExpr) v = new SInputNValue(ne.GetMain().GetRes() as double? ?? 0);
            else if (ne == e) v = this;
            else v = new DInputNValue(ne);
            return v;
        }

        public override InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(e.Optimize(nvn, svn));
        }

        public override InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(e.FinalOptimize(nvn, svn, ovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new OptExprWrapper[] { e };
        }

        public override bool IsSame(InputNValue v)
        {
            return v is DInputNValue cast && e.IsSame(cast.e);
        }

        public override Action<ExecutingContext> GetCalc()
        {
            return new Action<ExecutingContext>(Calc);
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write(false);
            e.Save(bw);
        }

        public override string ToString()
        {
            return e.ToString();
        }
    }

    ///<summary>
    ///Постоянное значение
    ///</summary>
    public sealed class SInputNValue : InputNValue
    {
        public SInputNValue(double res)
        {
            this.res = res;
        }

        public override InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }

        public override InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return this;
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new OptExprWrapper[0];
        }

        public override bool IsSame(InputNValue v)
        {
            // double.Equals treats NaN as equal to NaN, so two NaN constants count as the same.
            return v is SInputNValue && v.res.Equals(res);
        }

        public override Action<ExecutingContext> GetCalc()
        {
            // Returns null because a constant has nothing to compute at run time.
            return null;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write(true);
            bw.Write(res);
        }

        public override string ToString()
        {
            return StmBase.ObjToStr(res);
        }
    }
}
