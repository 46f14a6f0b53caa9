/*
 * Stores 1.0 into the variable vname when bit 0 of a fixed key code's state is set, and 0.0
 * otherwise. GetCalc picks the source once: the live key state through
 * OperGetKeyTrigger.GetKeyState when scr.SupprIO is null, otherwise the host-filled ks array. Both
 * optimization passes record vname as holding a number. Save writes KeyCode and vname after two
 * tag bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
    public sealed class OperConstGetKeyTrigger : OperStmBase
    {
        public byte KeyCode;
        public string vname;

        public OperConstGetKeyTrigger(byte KeyCode, string vname, StmBlock bl)
        {
            this.KeyCode = KeyCode;
            this.vname = vname;
            this.bl = bl;
            scr = bl.scr;
        }

        #region Выполнение

        internal void Calc(ExecutingContext ec)
        {
            // Only bit 0 counts: a state of 3 gives 1.0 and a state of 2 gives 0.0.
            var toggled = (OperGetKeyTrigger.GetKeyState(KeyCode) & 1) == 1;
            ec.SetVar(vname, toggled ? 1.0 : 0.0);
        }

        internal void CalcSuppr(ExecutingContext ec)
        {
            // A byte key code fits within the 256 entries that ks is created with.
            var toggled = (ec.scr.SupprIO.ks[KeyCode] & 1) == 1;
            ec.SetVar(vname, toggled ? 1.0 : 0.0);
        }

        #endregion

        public override bool IsSame(StmBase stm)
        {
            return stm is OperConstGetKeyTrigger cast && KeyCode == cast.KeyCode && vname == cast.vname;
        }

        public override void CheckSngDef()
        {
            scr.CheckCanOverride(vname, bl.fname);
        }

        public StmBase Simplify(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            // After this statement vname holds a number, so it moves into nvn and out of the
            // string and unknown-type sets; ovn is null in the Optimize pass.
            nvn.Add(vname);
            svn.Remove(vname);
            if (ovn != null) ovn.Remove(vname);
            return this;
        }

        public override StmBase Optimize(List<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(nvn, svn, null);
        }

        public override StmBase FinalOptimize(List<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(nvn, svn, ovn);
        }

        public override bool DoesRewriteVar(string vn)
        {
            return vname == vn;
        }

        #region Сериализация

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)3);
            bw.Write((byte)0x83);
            bw.Write(KeyCode);
            bw.Write(vname);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            // Reads only KeyCode and vname, so the base data and both tag bytes that Save writes
            // must be consumed before this is called.
            return new OperConstGetKeyTrigger
            {
                KeyCode = br.ReadByte(),
                vname = br.ReadString()
            };
        }

        #endregion

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                scr.SupprIO == null? new Action<ExecutingContext>(Calc) : new Action<ExecutingContext>(CalcSuppr)
            };
        }

        public override string ToString()
        {
            return string.Format("GetKeyTrigger {0} {1} [Const]", KeyCode, vname);
        }

        protected internal OperConstGetKeyTrigger() { }
    }
}
