/*
 * Defines a statement whose single run-time action sets the context's curr to null; it serializes
 * as the base flag followed by two bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
    ///<summary>
    ///Halt: ends the run
    ///</summary>
    public sealed class OperHalt : OperStmBase, IContextJumpOper
    {
        internal void Calc(ExecutingContext ec)
        {
            ec.curr = null;
        }

        public override bool IsSame(StmBase stm)
        {
            return stm is OperHalt;
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            // Written after the base flag, which is true here, so StmBase.Load passes the record
            // to OperStmBase.Load.
            bw.Write((byte)4);
            bw.Write((byte)5);
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                new Action<ExecutingContext>(Calc)
            };
        }

        public override string ToString()
        {
            return "Halt";
        }
    }
}
