/*
 * Implements the unconditional jump. It only sets the executing context's next block and pushes
 * nothing, unlike a call. When optimization reduces the target to a StaticStmBlockRef, the jump is
 * folded into the owning block's next pointer and Simplify returns null. Otherwise the statement
 * is kept or rebuilt around the optimized reference. It serializes as byte 4 with subtype 1.
 */
using ExprParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StmParser
{
    public sealed class OperJump : OperStmBase, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlockRef CalledBlock;

        #region Конструкторы

        public void InitJump()
        {
        }

        #endregion

        #region Выполнение

        /// <summary>
        /// Resolves the reference at run time against the executing script; a dynamic name may map
        /// to a different block on each run.
        /// </summary>
        internal void Calc(ExecutingContext ec)
        {
            ec.next = CalledBlock.GetBlock(ec.scr);
        }

        #endregion

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[]
            {
                CalledBlock
            };
        }

        /// <summary>
        /// par[1] is the target block expression, resolved relative to bl.fname; at least 2 tokens
        /// are required.
        /// </summary>
        public OperJump(StmBlock bl, string[] par)
        {
            InitJump();
            if (par.Length < 2) throw new InsufficientStmParamCount(bl.scr, 2, par);
            CalledBlock = new DynamicStmBlockRef(new DInputSValue(par[1]), bl.fname);
        }

        public OperJump(StmBlockRef CalledBlock, StmBlock bl)
        {
            InitJump();
            this.CalledBlock = CalledBlock;
            this.bl = bl;
            scr = bl.scr;
        }

        /// <summary>
        /// The copy shares the same CalledBlock reference object and belongs to container.
        /// </summary>
        public override StmBase Copy(StmBlock container)
        {
            return new OperJump(CalledBlock, container);
        }

        public override bool IsSame(StmBase stm)
        {
            if (stm is OperJump cast)
            {
                return CalledBlock.IsSame(cast.CalledBlock);
            }
            return false;
        }

        /// <summary>
        /// A static target is written straight into bl.next and null is returned, leaving the jump
        /// expressed only through the block's successor. The same reference object keeps this
        /// statement; otherwise a new OperJump is built.
        /// </summary>
        public StmBase Simplify(StmBlockRef nCalledBlock)
        {
            StmBase stm = null;
            if (nCalledBlock is StaticStmBlockRef st)
            {
                bl.next = st.bl;
            }
            else if (CalledBlock == nCalledBlock) stm = this;
            else stm = new OperJump(nCalledBlock, bl);
            return stm;
        }

        public override StmBase Optimize(List<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(CalledBlock.Optimize(scr, nvn, svn));
        }

        public override StmBase FinalOptimize(List<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(CalledBlock.FinalOptimize(scr, nvn, svn, ovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            var res = CalledBlock.GetAllExprs();
            return res;
        }

        #region Сериализация

        /// <summary>
        /// Layout after the base header: byte 4, subtype byte 1, then the reference.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)4);
            bw.Write((byte)1);
            CalledBlock.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            return new OperJump
            {
                CalledBlock = StmBlockRef.Load(br, bls)
            };
        }

        #endregion

        /// <summary>
        /// The reference's action is listed before Calc so that it is evaluated before GetBlock
        /// reads it.
        /// </summary>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                CalledBlock.GetCalc(),
                new Action<ExecutingContext>(Calc)
            };
        }

        public override string ToString()
        {
            var res = "";
            var sb = new StringBuilder();
            sb.Append("Jump ");
            sb.Append(CalledBlock.ToString());
            StmBase.AddVarTypesComments(sb, CalledBlock.GetAllExprs());
            res = sb.ToString();
            return res;
        }

        protected internal OperJump() { InitJump(); }
    }
}
