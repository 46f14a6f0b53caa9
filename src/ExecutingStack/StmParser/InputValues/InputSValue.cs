/*
 * A statement's string operand: either a constant or an expression evaluated at run time, with the
 * current value kept in res. The expression kind converts its result with StmBase.ObjToStr in its
 * calc action, and a constant returns no action. Optimizing turns an expression whose main node
 * folds to a literal into a constant, converted the same way. Save writes a flag, true for a
 * constant followed by its string, or false followed by the expression, and Load reads them in the
 * same order.
 */
using ExprParser;
using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
    ///<summary>
    ///Строковый параметр оператора, заданный выражением
    ///</summary>
    public abstract class InputSValue
    {
        /// <summary>
        /// The current value: set once for a constant, and overwritten by each run of an
        /// expression's action.
        /// </summary>
        public string res;

        public abstract InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn);
        public abstract InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn);
        public abstract IEnumerable<OptExprWrapper> GetAllExprs();
        public abstract bool IsSame(InputSValue v);
        public abstract Action<ExecutingContext> GetCalc();
        public abstract void Save(BinaryWriter bw);

        public static InputSValue Load(BinaryReader br)
        {
            InputSValue res;
            if (br.ReadBoolean()) res = new SInputSValue(br.ReadString());
            else res = new DInputSValue(OptExprWrapper.Load(br));
            return res;
        }
    }

    ///<summary>
    ///Значение, вычисляемое при выполнении
    ///</summary>
    public sealed class DInputSValue : InputSValue
    {
        public OptExprWrapper e;

        public DInputSValue(string text)
        {
            e = OptExprWrapper.FromExpr(Expr.FromString(text), null);
        }

        public DInputSValue(OptExprWrapper e)
        {
            this.e = e;
        }

        internal void Calc(ExecutingContext ec)
        {
            // This uses the same conversion that Simplify applies to a folded literal, so a
            // constant and the expression it came from give equal text.
            res = StmBase.ObjToStr(e.Calc(ec.nvs, ec.svs));
        }

        public InputSValue Simplify(OptExprWrapper ne)
        {
            InputSValue v;
            if (ne.GetMain() is IOptLiteralExpr) v = new SInputSValue(StmBase.ObjToStr(ne.GetMain().GetRes()));
            else if (ne == e) v = this;
            else v = new DInputSValue(ne);
            return v;
        }

        public override InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(e.Optimize(nvn, svn));
        }

        public override InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(e.FinalOptimize(nvn, svn, ovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new OptExprWrapper[] { e };
        }

        public override bool IsSame(InputSValue v)
        {
            return v is DInputSValue cast && e.IsSame(cast.e);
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
    public sealed class SInputSValue : InputSValue
    {
        public SInputSValue(string res)
        {
            this.res = res;
        }

        public override InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }

        public override InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return this;
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new OptExprWrapper[0];
        }

        public override bool IsSame(InputSValue v)
        {
            // String == compares contents, so two constants with equal text count as the same.
            return v is SInputSValue && v.res == res;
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
            // The text is quoted as it is, with no escaping of inner quotes.
            return "\"" + res + "\"";
        }
    }
}
