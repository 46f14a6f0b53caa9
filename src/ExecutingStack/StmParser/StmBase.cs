/*
 * Base of all parsed statements: FromString builds one from a split line, Save and Load use a
 * leading flag to pick operator or expression loading, and the optimization hooks default to doing
 * nothing so subclasses override only what applies. Each statement keeps its block and that
 * block's script.
 */
using ExprParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StmParser
{
    public abstract class StmBase
    {
        public StmBlock bl;
        public Script scr;

        #region Чтение

        public static StmBase FromString(StmBlock bl, string directive, string[] par)
        {
            StmBase res;
            // Any '=' in the directive makes an expression statement whatever par holds; only
            // otherwise does par[0] pick the operator, and an unknown name throws
            // UnknownOperatorException.
            if (directive.Contains("=")) res = new ExprStm(bl, par);
            else switch (par[0])
            {
                case "Call": res = new OperCall(bl, par); break;
                case "Jump": res = new OperJump(bl, par); break;
                case "JumpIf": res = new OperJumpIf(bl, par); break;
                case "Return": res = new OperReturn(); break;
                case "Halt": res = new OperHalt(); break;
                case "GetKeyTrigger": res = new OperGetKeyTrigger(bl, par); break;
                case "GetMousePos": res = new OperGetMousePos(bl, par); break;
                default: throw new UnknownOperatorException(bl.scr, par[0]);
            }
            // Set here for every kind, since Return and Halt are built without the block.
            res.bl = bl;
            res.scr = bl.scr;
            return res;
        }

        #endregion

        #region Оптимизация

        public virtual void CheckSngDef()
        {
        }

        public virtual IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new OptExprWrapper[0];
        }

        public virtual IEnumerable<OptExprWrapper> FindVarUsages(string vn)
        {
            // Yields one item per expression, null where the expression does not use vn, so the
            // count matches GetAllExprs and callers must skip nulls.
            return GetAllExprs().Select(e => e.DoesUseVar(vn) ? e : null);
        }

        public virtual bool DoesRewriteVar(string vn)
        {
            return false;
        }

        public virtual StmBase Copy(StmBlock container)
        {
            // MemberwiseClone is shallow, so reference fields stay shared with the source; only
            // the block and script are rebound to the container.
            var res = (StmBase)MemberwiseClone();
            res.bl = container;
            res.scr = container.scr;
            return res;
        }

        public virtual StmBase Optimize(List<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }

        public virtual StmBase FinalOptimize(List<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            // By default ovn is ignored and this does the same as Optimize.
            return Optimize(prev_bls, nvn, svn);
        }

        public abstract bool IsSame(StmBase stm);

        #endregion

        public abstract IEnumerable<Action<ExecutingContext>> GetCalc();

        #region Сериализация

        public virtual void Save(BinaryWriter bw)
        {
            // Must stay the first value written, because Load reads this flag to choose the
            // loader.
            bw.Write(this is OperStmBase);
        }

        public static StmBase Load(BinaryReader br, StmBlock[] bls)
        {
            StmBase res;
            if (br.ReadBoolean()) res = OperStmBase.Load(br, bls);
            else res = ExprStm.Load(br);
            return res;
        }

        #endregion

        public static int NumToInt(object context, double val)
        {
            // The cast truncates toward zero, e.g. 2.9 gives 2 and -2.9 gives -2.
            return (int)val;
        }

        public static string ObjToStr(object o)
        {
            string res;
            if (o is double d) res = d.ToString(Script.NumberFormat);
            else res = o as string ?? "";
            return res;
        }

        ///<summary>
        ///Дописывает, какие переменные выражения берутся как числа, строки или любые значения
        ///</summary>
        public static void AddVarTypesComments(StringBuilder sb, IEnumerable<OptExprWrapper> es)
        {
            var l = es.ToList();
            // Per kind, names are merged across expressions, kinds with no names are dropped and
            // duplicates removed; e.g. num x, x, y and str s give " // num: x, y; str: s", and no
            // names append nothing.
            var parts = new[] {
                Tuple.Create("num", l.SelectMany(e => e.n_vars_names)),
                Tuple.Create("str", l.SelectMany(e => e.s_vars_names)),
                Tuple.Create("obj", l.SelectMany(e => e.o_vars_names))
            }.Where(t => t.Item2.Any()).Select(t => t.Item1 + ": " + string.Join(", ", t.Item2.Distinct())).ToList();
            if (parts.Count != 0) sb.Append(" // " + string.Join("; ", parts));
        }
    }
}
