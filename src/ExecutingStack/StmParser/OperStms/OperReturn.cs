using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
    ///<summary>
    ///Return: back to the block the last call pushed (a block whose next is null does the same)
    ///</summary>
    public sealed class OperReturn : OperStmBase, IJumpCallOper, IContextJumpOper
    {
        public override bool IsSame(StmBase stm)
        {
            return stm is OperReturn;
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)4);
            bw.Write((byte)4);
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[0];
        }

        public override string ToString()
        {
            return "Return";
        }
    }
}
