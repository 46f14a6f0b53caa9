/*
 * An assignment statement. The text is split at its first '=' into a variable name and an
 * expression, and the expression is wrapped once at construction. At run time Calc evaluates the
 * expression over the context's variables and stores the result by its type. The optimization
 * passes rewrite the expression and record the variable's new type in the name sets that later
 * statements see.
 */
using ExprParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace StmParser
{
    ///<summary>
    ///Присваивание (name=expr)
    ///</summary>
    public sealed class ExprStm : StmBase
    {
        public string vname;
        public OptExprWrapper e;

        #region Конструкторы

        public ExprStm(StmBlock bl, string[] par)
        {
            // The parameters are joined with spaces, so ["x=a", "+", "1"] gives "x=a + 1", which
            // splits into the name "x" and the expression "a + 1". Text with no '=' makes IndexOf
            // return -1, and then Remove throws.
            var line = string.Join(" ", par);
            var i = line.IndexOf('=');
            vname = line.Remove(i);
            e = OptExprWrapper.FromExpr(Expr.FromString(line.Substring(i + 1)), null);
        }

        public ExprStm(string vname, OptExprWrapper e, StmBlock bl)
        {
            this.vname = vname;
            this.e = e;
            this.bl = bl;
            scr = bl.scr;
        }

        #endregion

        #region Выполнение

        internal void Calc(ExecutingContext ec)
        {
            var o = e.Calc(ec.nvs, ec.svs);
            // A number or string result replaces the variable under that type. A null result, or
            // any other kind, deletes the variable from both dictionaries.
            if (o is double d) ec.SetVar(vname, d);
            else if (o is string s) ec.SetVar(vname, s);
            else
            {
                ec.nvs.Remove(vname);
                ec.svs.Remove(vname);
            }
        }

        #endregion

        public override void CheckSngDef()
        {
            scr.CheckCanOverride(vname, bl.fname);
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new OptExprWrapper[] { e };
        }

        public override bool DoesRewriteVar(string vn)
        {
            return vname == vn;
        }

        public override StmBase Copy(StmBlock container)
        {
            return new ExprStm(vname, e.Copy(), container);
        }

        public override bool IsSame(StmBase stm)
        {
            return stm is ExprStm cast && vname == cast.vname && e.IsSame(cast.e);
        }

        ///<summary>
        ///Записывает тип результата в списки типов переменных
        ///</summary>
        public StmBase Simplify(OptExprWrapper ne, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            // The name is first removed from every set and then added to the one matching the new
            // main node, so after x=1 later statements see x as a number. In Optimize ovn is null,
            // so an object result leaves x untyped.
            var main = ne.GetMain();
            nvn.Remove(vname);
            svn.Remove(vname);
            if (ovn != null) ovn.Remove(vname);
            if (main is OptNExprBase) nvn.Add(vname);
            else if (main is OptSExprBase) svn.Add(vname);
            else if (ovn != null) ovn.Add(vname);
            // Returning this when the wrapper is unchanged lets callers detect no change by
            // reference.
            return ne == e ? this : new ExprStm(vname, ne, bl);
        }

        public override StmBase Optimize(List<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(e.Optimize(nvn, svn), nvn, svn, null);
        }

        public override StmBase FinalOptimize(List<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(e.FinalOptimize(nvn, svn, ovn), nvn, svn, ovn);
        }

        #region Сериализация

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write(vname);
            e.Save(bw);
        }

        public static StmBase Load(BinaryReader br)
        {
            return new ExprStm
            {
                vname = br.ReadString(),
                e = OptExprWrapper.Load(br)
            };
        }

        #endregion

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                new Action<ExecutingContext>(Calc)
            };
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(vname);
            sb.Append("=");
            sb.Append(e.ToString());
            AddVarTypesComments(sb, GetAllExprs());
            return sb.ToString();
        }

        private ExprStm() { }
    }
}
