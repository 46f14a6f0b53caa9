/*
 * Reads whether a virtual key is toggled and stores 1.0 or 0.0 in a named variable. The key code
 * is an expression. At run time it is read either through the Win32 GetKeyState call or, when the
 * script has a SupprIO object, from that object's ks array. Optimization turns a constant key code
 * into an OperConstGetKeyTrigger and records the target name in the caller's nvn set, removing it
 * from svn and ovn.
 */
using ExprParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StmParser
{
    public sealed class OperGetKeyTrigger : OperStmBase
    {
        /// <summary>
        /// Expression giving the key code; its res is read in Calc after its own action has run.
        /// </summary>
        public InputNValue KeyCode;
        /// <summary>
        /// Name of the variable that receives 1.0 or 0.0.
        /// </summary>
        public string vname;

        /// <summary>
        /// Win32 GetKeyState: the low-order bit of the returned state marks the key as toggled,
        /// which is the only bit Calc tests.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = false, ExactSpelling = false, EntryPoint = "GetKeyState")]
        public extern static Byte GetKeyState(Byte nVirtKey);

        /// <summary>
        /// Turns a null name into "" so later comparisons and Save never see null.
        /// </summary>
        public void InitKeyTrigger()
        {
            if (string.IsNullOrEmpty(vname)) vname = "";
        }

        /// <summary>
        /// Codes outside 1..254 throw, which also keeps the byte cast lossless: 300 throws instead
        /// of wrapping to 44. Only bit 0 of the state is kept, so a state of 0x81 gives 1.0.
        /// </summary>
        internal void Calc(ExecutingContext ec)
        {
            var key = StmBase.NumToInt(null, KeyCode.res);
            if (key < 1 || key > 254) throw new InvalidKeyCodeException(scr, key);
            var toggled = (OperGetKeyTrigger.GetKeyState((byte)key) & 1) == 1;
            ec.SetVar(vname, toggled ? 1.0 : 0.0);
        }

        /// <summary>
        /// Same range check and bit test as Calc, but the state comes from ks[key]. The check also
        /// keeps the index within 1..254.
        /// </summary>
        internal void CalcSuppr(ExecutingContext ec)
        {
            var key = StmBase.NumToInt(null, KeyCode.res);
            if (key < 1 || key > 254) throw new InvalidKeyCodeException(scr, key);
            var toggled = (ec.scr.SupprIO.ks[key] & 1) == 1;
            ec.SetVar(vname, toggled ? 1.0 : 0.0);
        }

        /// <summary>
        /// Token layout: par[1] is the key code expression and par[2] is the variable name; at
        /// least 3 tokens are required.
        /// </summary>
        public OperGetKeyTrigger(StmBlock bl, string[] par)
        {
            InitKeyTrigger();
            if (par.Length < 3) throw new InsufficientStmParamCount(scr, 3, par);
            this.KeyCode = new DInputNValue(par[1]);
            this.vname = par[2];
        }

        public OperGetKeyTrigger(InputNValue KeyCode, string vname, StmBlock bl)
        {
            InitKeyTrigger();
            this.KeyCode = KeyCode;
            this.vname = vname;
            this.bl = bl;
            this.scr = bl.scr;
        }

        public override bool IsSame(StmBase stm)
        {
            if (stm is OperGetKeyTrigger cast)
            {
                return KeyCode.IsSame(cast.KeyCode) &&
                vname == cast.vname;
            }
            return false;
        }

        /// <summary>
        /// Asks the script whether vname may be written from this block's file.
        /// </summary>
        public override void CheckSngDef()
        {
            scr.CheckCanOverride(vname, bl.fname);
        }

        /// <summary>
        /// A literal key code is checked here too, so an invalid constant fails during optimization
        /// rather than at run time. Whatever form is returned, vname is added to nvn and dropped
        /// from svn and, when given, ovn, because this statement always stores a number in it.
        /// </summary>
        public StmBase Simplify(InputNValue nkk, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            StmBase stm;
            if (nkk is SInputNValue)
            {
                var key = StmBase.NumToInt(null, nkk.res);
                if (key < 1 || key > 254) throw new InvalidKeyCodeException(scr, key);
                stm = new OperConstGetKeyTrigger((byte)key, vname, bl);
            }
            else if (this.KeyCode == nkk) stm = this;
            else stm = new OperGetKeyTrigger(nkk, vname, bl);
            nvn.Add(vname);
            svn.Remove(vname);
            if (ovn != null) ovn.Remove(vname);
            return stm;
        }

        /// <summary>
        /// Ordinary optimization has no ovn set, so null is passed and Simplify skips that set.
        /// </summary>
        public override StmBase Optimize(List<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(KeyCode.Optimize(nvn, svn), nvn, svn, null);
        }

        public override StmBase FinalOptimize(List<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(KeyCode.FinalOptimize(nvn, svn, ovn), nvn, svn, ovn);
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            var res = KeyCode.GetAllExprs();
            return res;
        }

        public override bool DoesRewriteVar(string vn)
        {
            return vname == vn;
        }

        /// <summary>
        /// Layout after the base header: byte 3, subtype byte 3, then the key expression and the
        /// name string, in the order Load reads them.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)3);
            bw.Write((byte)3);
            KeyCode.Save(bw);
            bw.Write(vname);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            return new OperGetKeyTrigger
            {
                KeyCode = InputNValue.Load(br),
                vname = br.ReadString()
            };
        }

        /// <summary>
        /// The key expression's action comes first so that its res is fresh. Calc or CalcSuppr is
        /// chosen once, when the list is built, from whether scr.SupprIO is null at that moment.
        /// </summary>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                KeyCode.GetCalc(),
                scr.SupprIO == null? new Action<ExecutingContext>(Calc) : new Action<ExecutingContext>(CalcSuppr)
            };
        }

        public override string ToString()
        {
            var res = "";
            var sb = new StringBuilder();
            sb.Append("GetKeyTrigger ");
            sb.Append(KeyCode.ToString());
            sb.Append(" ");
            sb.Append(vname);
            StmBase.AddVarTypesComments(sb, KeyCode.GetAllExprs());
            res = sb.ToString();
            return res;
        }

        protected internal OperGetKeyTrigger() { InitKeyTrigger(); }
    }
}
