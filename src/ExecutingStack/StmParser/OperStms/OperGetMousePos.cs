/*
 * Stores the mouse cursor position into two named variables. When the script has no SupprIO
 * object, the Calc action is used with the GetCursorPos import. Otherwise the coordinates come
 * from SupprIO's mX and mY. There are no operand expressions, so optimization only updates the
 * name sets and returns the same statement.
 */
using ExprParser;
using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
    public sealed partial class OperGetMousePos : OperStmBase
    {
        /// <summary>
        /// Name of the variable receiving the horizontal coordinate; y below receives the vertical
        /// one.
        /// </summary>
        public string x;
        public string y;

        /// <summary>
        /// Win32 GetCursorPos: fills the MiscData.Point the pointer refers to, so callers need an
        /// unsafe context.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = false, ExactSpelling = false, EntryPoint = "GetCursorPos")]
        public unsafe extern static void GetCursorPos(MiscData.Point* p);

        public void InitMousePos()
        {
            if (string.IsNullOrEmpty(x)) x = "";
            if (string.IsNullOrEmpty(y)) y = "";
        }

        /// <summary>
        /// x is written before y. If both names are the same, the variable ends up holding mY.
        /// </summary>
        internal void CalcSuppr(ExecutingContext ec)
        {
            ec.SetVar(x, ec.scr.SupprIO.mX);
            ec.SetVar(y, ec.scr.SupprIO.mY);
        }

        /// <summary>
        /// par[1] and par[2] are the two target variable names; at least 3 tokens are required.
        /// </summary>
        public OperGetMousePos(StmBlock bl, string[] par)
        {
            InitMousePos();
            if (par.Length < 3) throw new InsufficientStmParamCount(scr, 3, par);
            this.x = par[1];
            this.y = par[2];
        }

        public override bool IsSame(StmBase stm)
        {
            if (stm is OperGetMousePos cast)
            {
                return x == cast.x &&
                y == cast.y;
            }
            return false;
        }

        /// <summary>
        /// Both target names must be writable from this block's file.
        /// </summary>
        public override void CheckSngDef()
        {
            scr.CheckCanOverride(x, bl.fname);
            scr.CheckCanOverride(y, bl.fname);
        }

        /// <summary>
        /// Both names are marked in nvn and removed from svn and, when present, ovn. Equal names
        /// are harmless because the HashSet operations repeat without effect.
        /// </summary>
        public StmBase Simplify(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            nvn.Add(x);
            svn.Remove(x);
            if (ovn != null) ovn.Remove(x);
            nvn.Add(y);
            svn.Remove(y);
            if (ovn != null) ovn.Remove(y);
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

        /// <summary>
        /// True when either target name matches.
        /// </summary>
        public override bool DoesRewriteVar(string vn)
        {
            return x == vn || y == vn;
        }

        /// <summary>
        /// Layout after the base header: byte 3, subtype byte 4, then x and y as strings.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);
            bw.Write((byte)3);
            bw.Write((byte)4);
            bw.Write(x);
            bw.Write(y);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            return new OperGetMousePos
            {
                x = br.ReadString(),
                y = br.ReadString()
            };
        }

        /// <summary>
        /// The action is chosen once, when the list is built, from whether scr.SupprIO is null at
        /// that moment.
        /// </summary>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]
            {
                scr.SupprIO == null? new Action<ExecutingContext>(Calc) : new Action<ExecutingContext>(CalcSuppr)
            };
        }

        public override string ToString()
        {
            var res = "";
            res = string.Format("GetMousePos {0} {1} [Const]", this.x, this.y);
            return res;
        }

        protected internal OperGetMousePos() { InitMousePos(); }
    }
}
