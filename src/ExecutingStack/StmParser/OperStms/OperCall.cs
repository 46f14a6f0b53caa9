using ExprParser;
using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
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

        internal void Calc(ExecutingContext ec)
        {
            ec.Push(bl.next);
            ec.next = CalledBlock;
        }

        #endregion

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new StmBlockRef[]
            {
                new StaticStmBlockRef(CalledBlock)
            };
        }

        public override bool IsSame(StmBase stm)
        {
            if (stm is OperConstCall cast)
            {
                return CalledBlock == cast.CalledBlock;
            }
            return false;
        }

        #region Сериализация

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)4);
            bw.Write((byte)0x83);
            CalledBlock.SaveId(bw);
        }

        public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            var bl = new OperConstCall();
            int blId = br.ReadInt32();
            if (blId != -1)
            {
                if ((uint)blId < bls.Length)
                    bl.CalledBlock = bls[blId];
                else throw new InvalidStmBlIdException(blId, bls.Length);
            }
            return bl;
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
            var res = "";
            res = string.Format("Call {0} [Const]", new StaticStmBlockRef(CalledBlock).ToString());
            return res;
        }

        protected internal OperConstCall() { InitConstCall(); }
    }
}
