/*
 * Implements a conditional jump. Two expressions are compared with =, < or >, and the run
 * continues at CalledBlock1 when the comparison holds, otherwise at CalledBlock2. Two doubles are
 * compared numerically, with NaN counted as equal to NaN. Any other pair is compared as strings
 * produced by ObjToStr, using ordinal order. When optimization leaves both sides as literals, the
 * branch can be decided ahead of time and rewritten as an OperJump, which is then optimized in
 * turn.
 */
using ExprParser;
using MiscData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static StmParser_implementation______.StmParser_implementation______;

namespace StmParser
{
    public sealed class OperJumpIf : OperStmBase, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        /// <summary>
        /// Left operand; evaluated against the context's nvs and svs at each run.
        /// </summary>
        public OptExprWrapper LeftExpr;
        public OptExprWrapper RightExpr;
        /// <summary>
        /// Comparison kind set from the operator token or read back by Load; only Equal, less and
        /// more are produced.
        /// </summary>
        public comprT compr;
        /// <summary>
        /// Target when the comparison holds; CalledBlock2 is the target when it does not.
        /// </summary>
        public StmBlockRef CalledBlock1;
        public StmBlockRef CalledBlock2;

        #region Конструкторы

        public void InitJumpIf()
        {
        }

        #endregion

        #region Выполнение

        /// <summary>
        /// Both operands are evaluated on every run, but only the chosen target is resolved through
        /// GetBlock.
        /// </summary>
        internal void Calc(ExecutingContext ec)
        {
            var o1 = LeftExpr.Calc(ec.nvs, ec.svs);
            var o2 = RightExpr.Calc(ec.nvs, ec.svs);
            ec.next = !comp_obj(o1, o2) ? CalledBlock2.GetBlock(ec.scr) : CalledBlock1.GetBlock(ec.scr);
        }

        #endregion

        /// <summary>
        /// Order is CalledBlock1 then CalledBlock2.
        /// </summary>
        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[]
            {
                CalledBlock1, CalledBlock2
            };
        }

        /// <summary>
        /// Token layout: par[1] left expression, par[2] operator, par[3] right expression, par[4]
        /// true target, par[5] false target.
        /// </summary>
        public OperJumpIf(StmBlock bl, string[] par)
        {
            InitJumpIf();
            if (par.Length < 6) throw new InsufficientStmParamCount(bl.scr, 6, par);
            // The operator must be exactly one character, so a two-character token such as "<=" is
            // rejected here.
            if (par[2].Length != 1) throw new InvalidCompNameException(bl.scr, par[2]);
            char chr = par[2][0];
            switch (chr)
            {
                case '=': compr = comprT.Equal; break;
                case '<': compr = comprT.less; break;
                case '>': compr = comprT.more; break;
                default: throw new InvalidCompNameException(bl.scr, par[2]);
            }
            LeftExpr = OptExprWrapper.FromExpr(ExprParser.Expr.FromString(par[1]), null);
            RightExpr = OptExprWrapper.FromExpr(ExprParser.Expr.FromString(par[3]), null);
            CalledBlock1 = new DynamicStmBlockRef(new DInputSValue(par[4]), bl.fname);
            CalledBlock2 = new DynamicStmBlockRef(new DInputSValue(par[5]), bl.fname);
        }

        public OperJumpIf(OptExprWrapper LeftExpr, OptExprWrapper RightExpr, comprT compr, StmBlockRef CalledBlock1, StmBlockRef CalledBlock2, StmBlock bl)
        {
            InitJumpIf();
            this.LeftExpr = LeftExpr;
            this.RightExpr = RightExpr;
            this.compr = compr;
            this.CalledBlock1 = CalledBlock1;
            this.CalledBlock2 = CalledBlock2;
            this.bl = bl;
            scr = bl.scr;
        }

        /// <summary>
        /// The copy gets new copies of both expressions but shares the two block references.
        /// </summary>
        public override StmBase Copy(StmBlock container)
        {
            return new OperJumpIf(LeftExpr.Copy(), RightExpr.Copy(), compr, CalledBlock1, CalledBlock2, container);
        }

        public override bool IsSame(StmBase stm)
        {
            if (stm is OperJumpIf cast)
            {
                return LeftExpr.IsSame(cast.LeftExpr) &&
                RightExpr.IsSame(cast.RightExpr) &&
                compr == cast.compr &&
                CalledBlock1.IsSame(cast.CalledBlock1) &&
                CalledBlock2.IsSame(cast.CalledBlock2);
            }
            return false;
        }

        /// <summary>
        /// Numeric examples: NaN = NaN is true, 1 = NaN is false, and less or more against NaN is
        /// false. For two strings, ordinal order makes "10" &lt; "9" true, because '1' sorts before
        /// '9'.
        /// </summary>
        internal bool comp_obj(object o1, object o2)
        {
            var res = false;
            if (o1 is double && o2 is double)
            {
                switch (compr)
                {
                    case comprT.Equal: res = (double)o1 == (double)o2 || double.IsNaN((double)o1) && double.IsNaN((double)o2); break;
                    case comprT.less: res = (double)o1 < (double)o2; break;
                    case comprT.more: res = (double)o1 > (double)o2; break;
                }
            }
            else
            {
                switch (compr)
                {
                    case comprT.Equal: res = StmBase.ObjToStr(o1) == StmBase.ObjToStr(o2); break;
                    case comprT.less: res = string.CompareOrdinal(StmBase.ObjToStr(o1), StmBase.ObjToStr(o2)) < 0; break;
                    case comprT.more: res = string.CompareOrdinal(StmBase.ObjToStr(o1), StmBase.ObjToStr(o2)) > 0; break;
                }
            }
            return res;
        }

        /// <summary>
        /// Passes a copy of prev_bls, so any change the helper makes to the list does not reach the
        /// caller's list.
        /// </summary>
        public bool CheckCanUnwrapJumpCall_If(List<StmBlock> prev_bls, StmBlockRef _ref)
        {
            return GCheckCanUnwrapJumpCall_If(prev_bls.ToList(), _ref);
        }

        /// <summary>
        /// The branch is folded only when both operands are literals and the helper allows
        /// unwrapping the chosen target. The resulting OperJump goes through optf, so a static
        /// target can collapse further into bl.next. If all four parts are the same objects
        /// (reference equality), this statement is kept; otherwise a new one is built.
        /// </summary>
        public StmBase Simplify(List<StmBlock> prev_bls, OptExprWrapper ne1, OptExprWrapper ne2, StmBlockRef nCalledBlock1, StmBlockRef nCalledBlock2, Func<StmBase, StmBase> optf)
        {
            StmBase stm;
            var o1 = ne1.GetMain();
            var o2 = ne2.GetMain();
            var b = o1 is IOptLiteralExpr && o2 is IOptLiteralExpr;
            // With a non-literal operand, _ref stays null and the && below skips the helper, so it
            // is never called with null.
            var _ref = b ?
                (!comp_obj(o1.GetRes(), o2.GetRes()) ? nCalledBlock2 : nCalledBlock1) : null;
            if (b && CheckCanUnwrapJumpCall_If(prev_bls, _ref))
            {
                stm = optf(new OperJump(_ref, bl));
            }
            else if (LeftExpr == ne1 && RightExpr == ne2 && CalledBlock1 == nCalledBlock1 && CalledBlock2 == nCalledBlock2) stm = this;
            else stm = new OperJumpIf(ne1, ne2, compr, nCalledBlock1, nCalledBlock2, bl);
            return stm;
        }

        /// <summary>
        /// All four parts are optimized with the same shared sets before Simplify runs. The local
        /// function binds optf to Optimize with those sets.
        /// </summary>
        public override StmBase Optimize(List<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            StmBase Simplify(List<StmBlock> nprev_bls, OptExprWrapper ne11, OptExprWrapper ne22, StmBlockRef nCalledBlock11, StmBlockRef nCalledBlock22)
            {
                return this.Simplify(nprev_bls, ne11, ne22, nCalledBlock11, nCalledBlock22, (StmBase s) => s.Optimize(prev_bls, nvn, svn));
            }
            return Simplify(prev_bls,
                LeftExpr.Optimize(nvn, svn),
                RightExpr.Optimize(nvn, svn),
                CalledBlock1.Optimize(scr, nvn, svn),
                CalledBlock2.Optimize(scr, nvn, svn)
                );
        }

        /// <summary>
        /// Same as Optimize but through FinalOptimize, so the folded OperJump is also finalized
        /// with ovn.
        /// </summary>
        public override StmBase FinalOptimize(List<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            StmBase Simplify(List<StmBlock> nprev_bls, OptExprWrapper ne11, OptExprWrapper ne22, StmBlockRef nCalledBlock11, StmBlockRef nCalledBlock22)
            {
                return this.Simplify(nprev_bls, ne11, ne22, nCalledBlock11, nCalledBlock22, (StmBase s) => s.FinalOptimize(prev_bls, nvn, svn, ovn));
            }
            return Simplify(prev_bls,
                LeftExpr.FinalOptimize(nvn, svn, ovn),
                RightExpr.FinalOptimize(nvn, svn, ovn),
                CalledBlock1.FinalOptimize(scr, nvn, svn, ovn),
                CalledBlock2.FinalOptimize(scr, nvn, svn, ovn)
                );
        }

        /// <summary>
        /// Expressions inside the targets come first, then the left and right operands; ToString
        /// uses the same order.
        /// </summary>
        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            var res = CalledBlock1.GetAllExprs().Concat(CalledBlock2.GetAllExprs()).Concat(new OptExprWrapper[] { LeftExpr, RightExpr });
            return res;
        }

        #region Сериализация

        /// <summary>
        /// Layout after the base header: byte 4, subtype byte 2, left expression, comparison byte,
        /// right expression, then both targets. Load reads the fields in this order.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)4);
            bw.Write((byte)2);
            LeftExpr.Save(bw);
            bw.Write((byte)compr);
            RightExpr.Save(bw);
            CalledBlock1.Save(bw);
            CalledBlock2.Save(bw);
        }

        /// <summary>
        /// Any comparison byte that is not one of the three known kinds throws
        /// InvalidComprTException rather than producing an undefined kind.
        /// </summary>
        public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            var st = new OperJumpIf();
            st.LeftExpr = OptExprWrapper.Load(br);
            var chr = br.ReadByte();
            switch (chr)
            {
                case (byte)comprT.Equal: st.compr = comprT.Equal; break;
                case (byte)comprT.less: st.compr = comprT.less; break;
                case (byte)comprT.more: st.compr = comprT.more; break;
                default: throw new InvalidComprTException(chr);
            }
            st.RightExpr = OptExprWrapper.Load(br);
            st.CalledBlock1 = StmBlockRef.Load(br, bls);
            st.CalledBlock2 = StmBlockRef.Load(br, bls);
            return st;
        }

        #endregion

        /// <summary>
        /// Both targets' actions run before Calc, because either target may be chosen.
        /// </summary>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                CalledBlock1.GetCalc(),
                CalledBlock2.GetCalc(),
                new Action<ExecutingContext>(Calc)
            };
        }

        /// <summary>
        /// Reverses the constructor's character mapping; an unknown value gives "".
        /// </summary>
        public string GetComprStr()
        {
            var res = "";
            switch (compr)
            {
                case comprT.less: res = "<"; break;
                case comprT.Equal: res = "="; break;
                case comprT.more: res = ">"; break;
            }
            return res;
        }

        public override string ToString()
        {
            var res = "";
            var sb = new StringBuilder();
            sb.Append("JumpIf ");
            sb.Append(LeftExpr.ToString());
            sb.Append(" ");
            sb.Append(GetComprStr());
            sb.Append(" ");
            sb.Append(RightExpr.ToString());
            sb.Append(" ");
            sb.Append(CalledBlock1.ToString());
            sb.Append(" ");
            sb.Append(CalledBlock2.ToString());
            StmBase.AddVarTypesComments(sb, CalledBlock1.GetAllExprs().Concat(CalledBlock2.GetAllExprs()).Concat(new OptExprWrapper[] { LeftExpr, RightExpr }));
            res = sb.ToString();
            return res;
        }

        protected internal OperJumpIf() { InitJumpIf(); }
    }
}
