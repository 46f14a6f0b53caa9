/*
 * Implements the script's call statement in two forms. OperCall resolves its target through a
 * StmBlockRef when it runs; OperConstCall holds a block that is already resolved. Both push the
 * current block's successor onto the executing context and then make the target the next block to
 * run. Optimizing an OperCall turns it into an OperConstCall once its reference reduces to a
 * StaticStmBlockRef. Both forms serialize as byte 4 and then a subtype byte; the constant form
 * writes only a block id.
 */
using ExprParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace StmParser
{
    public sealed class OperCall : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        /// <summary>
        /// Target reference. Calc resolves it through GetBlock against the running script, so a
        /// dynamic name is looked up each time the call runs.
        /// </summary>
        public StmBlockRef CalledBlock;

        #region Конструкторы

        /// <summary>
        /// Parses the statement tokens: par[1] is the target block expression, resolved relative to
        /// bl.fname. Fewer than 2 tokens throws InsufficientStmParamCount.
        /// </summary>
        public OperCall(StmBlock bl, string[] par)
        {
            if (par.Length < 2) throw new InsufficientStmParamCount(bl.scr, 2, par);
            CalledBlock = new DynamicStmBlockRef(new DInputSValue(par[1]), bl.fname);
        }

        public OperCall(StmBlockRef CalledBlock, StmBlock bl)
        {
            this.CalledBlock = CalledBlock;
            this.bl = bl;
            scr = bl.scr;
        }

        #endregion

        #region Выполнение

        /// <summary>
        /// Order matters: bl.next is pushed before ec.next is overwritten. Swapping the two lines
        /// would save the target instead of the block that follows the call.
        /// </summary>
        internal void Calc(ExecutingContext ec)
        {
            ec.Push(bl.next);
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

        public override bool IsSame(StmBase stm)
        {
            return stm is OperCall cast && CalledBlock.IsSame(cast.CalledBlock);
        }

        /// <summary>
        /// Picks the result from the optimized reference. A StaticStmBlockRef becomes an
        /// OperConstCall with no lookup. The very same reference object (reference equality) keeps
        /// this statement. Any other reference gets a new OperCall.
        /// </summary>
        public StmBase Simplify(StmBlockRef nCalledBlock)
        {
            StmBase stm;
            if (nCalledBlock is StaticStmBlockRef st) stm = new OperConstCall(st.bl, bl);
            else if (CalledBlock == nCalledBlock) stm = this;
            else stm = new OperCall(nCalledBlock, bl);
            return stm;
        }

        /// <summary>
        /// The reference is optimized with the script and the shared name sets, then handed to
        /// Simplify. FinalOptimize below does the same with the extra ovn set.
        /// </summary>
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
            return CalledBlock.GetAllExprs();
        }

        #region Сериализация

        /// <summary>
        /// Layout after the base header: byte 4, subtype byte 3, then the serialized reference.
        /// Load expects the stream to start at the reference.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)4);
            bw.Write((byte)3);
            CalledBlock.Save(bw);
        }

        /// <summary>
        /// Reads only the reference; the type bytes written by Save come before it in the stream.
        /// Block indices inside the reference are resolved against bls.
        /// </summary>
        public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            return new OperCall
            {
                CalledBlock = StmBlockRef.Load(br, bls)
            };
        }

        #endregion

        /// <summary>
        /// The reference's own action is listed before Calc, so it is evaluated before GetBlock
        /// reads it when the actions run in order.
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
            var sb = new StringBuilder();
            sb.Append("Call ");
            sb.Append(CalledBlock.ToString());
            AddVarTypesComments(sb, CalledBlock.GetAllExprs());
            return sb.ToString();
        }

        protected internal OperCall() { }
    }

    /// <summary>
    /// Call whose target block is fixed, created by OperCall.Simplify or by Load; it needs no
    /// evaluation step before jumping.
    /// </summary>
    public sealed class OperConstCall : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlock CalledBlock;

        #region Конструкторы

        public void InitConstCall()
        {
        }

        public OperConstCall(StmBlock CalledBlock, StmBlock bl)
        {
            InitConstCall();
            this.CalledBlock = CalledBlock;
            this.bl = bl;
            scr = bl.scr;
        }

        #endregion

        #region Выполнение

        /// <summary>
        /// Same push-then-redirect order as OperCall.Calc, but the stored block is used directly.
        /// </summary>
        internal void Calc(ExecutingContext ec)
        {
            ec.Push(bl.next);
            ec.next = CalledBlock;
        }

        #endregion

        /// <summary>
        /// Wraps the block in a fresh StaticStmBlockRef on each call so that callers see the same
        /// StmBlockRef shape as for OperCall.
        /// </summary>
        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[]
            {
                new StaticStmBlockRef(CalledBlock)
            };
        }

        /// <summary>
        /// Equality is identity of the target StmBlock instance, not of its contents.
        /// </summary>
        public override bool IsSame(StmBase stm)
        {
            if (stm is OperConstCall cast)
            {
                return CalledBlock == cast.CalledBlock;
            }
            return false;
        }

        #region Сериализация

        /// <summary>
        /// Subtype 0x83 differs from OperCall's 3 only by the high bit. The target is written as a
        /// block id instead of a full reference.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)4);
            bw.Write((byte)0x83);
            CalledBlock.SaveId(bw);
        }

        /// <summary>
        /// An id of -1 leaves CalledBlock null. The uint cast also rejects negative ids: -2 becomes
        /// 4294967294, which is never below bls.Length, so InvalidStmBlIdException is thrown.
        /// </summary>
        public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            var st = new OperConstCall();
            int blId = br.ReadInt32();
            if (blId != -1)
            {
                if ((uint)blId < bls.Length)
                    st.CalledBlock = bls[blId];
                else throw new InvalidStmBlIdException(blId, bls.Length);
            }
            return st;
        }

        #endregion

        /// <summary>
        /// Only one action is needed, because there is no reference to evaluate.
        /// </summary>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                new Action<ExecutingContext>(Calc)
            };
        }

        public override string ToString()
        {
            var res = "";
            res = string.Format("Call {0} [Const]", new StaticStmBlockRef(CalledBlock).ToString());
            return res;
        }

        protected internal OperConstCall() { InitConstCall(); }
    }
}
