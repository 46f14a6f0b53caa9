/*
 * Inlines a chain of statement blocks into one flat statement list. It follows each block's next
 * link and the targets of constant calls, copies and optimizes every statement, and stops at a
 * return, a halt, a revisited block, a call or a jump. bl_lst and ind_lst run in parallel: entry i
 * of ind_lst is the stm_lst count after block i, so a loop can be cut back to where the repeated
 * block began.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using StmParser;
using PABCSystem_implementation______;

namespace StmParser_implementation______
{
    /// <summary>
    /// Outcomes of GetBlockChain; callers use them to decide whether an inlined chain can be kept,
    /// truncated or undone.
    /// </summary>
    public enum GBCResT
    {
        GBCR_done,
        GBCR_all_loop,
        GBCR_found_loop,
        GBCR_context_halt,
        GBCR_nonconst_context_jump
    }

	[StmParserAttribute]
    public class StmParser_implementation______
    {
        //GetBlockChain
        public const GBCResT
            GBCR_done = GBCResT.GBCR_done, GBCR_all_loop = GBCResT.GBCR_all_loop, GBCR_found_loop = GBCResT.GBCR_found_loop,
            GBCR_context_halt = GBCResT.GBCR_context_halt, GBCR_nonconst_context_jump = GBCResT.GBCR_nonconst_context_jump;

		/// <summary>
		/// True only for a static reference whose target is not already on the path, and whose
		/// reachable static references, checked recursively, also never revisit a block; any
		/// non-static reference yields false. The &amp;&amp; stops further recursion once one
		/// branch fails.
		/// </summary>
		public static  bool GCheckCanUnwrapJumpCall_If(List<StmBlock> prev_bls, StmBlockRef @ref)
        {
            bool res;
            res = false;
            if(@ref  is  StaticStmBlockRef _ref)
            {
                if(!prev_bls.Contains(_ref.bl)) 
                {
                    res = true;
                    if(_ref.bl!=null) 
                    if(_ref.bl.stms.LastOrDefault() is IFileRefStm StmF)
                    {
                        // Copies the path so sibling references each see only the blocks above
                        // them and the caller's list stays unchanged.
                        prev_bls = prev_bls.ToList();
                        prev_bls.Add(_ref.bl);
                        foreach(var b in StmF.GetRefs())
                        res = res && GCheckCanUnwrapJumpCall_If(prev_bls, b);
                    }
                }
            }
            return res;
        }

        ///<summary>
        ///This procedure adds to resulting antecedent optimized operators{and remembers its positions in file}, aborting when it's possible
        ///Процедура, которая добавлет в результирующую последовательность(правило) оптимизированные операторы(и запоминает их положения в файле), прерывая преобразование, когда это возможно
        ///</summary>
        public static GBCResT GetBlockChain(StmBlock org_bl, StmBlock bl, List<StmBlock> bl_lst, List<StmBase> stm_lst, List<int> ind_lst , bool allow_final_opt)
        {
            // Kept so that a loop found later in the chain can point the starting block at the
            // repeated block.
            var first_bl = bl;
            var nvn = new HashSet<string>();
            var svn = new HashSet<string>();
            var ovn = new HashSet<string>();

            while (bl != null)
            {
                // Statements are copied against this copy, and the following block is taken from
                // its next, not from bl.next.
                var bl_cpy = new StmBlock { fname = bl.fname, lbl = bl.lbl, scr = bl.scr, next = bl.next };

                //loop
                var ind = bl_lst.IndexOf(bl);
                
                // Revisited block: for bl_lst [A,B] and ind_lst [3], revisiting B gives st_ind 3,
                // so stm_lst is cut to 3 and ind_lst to [3]. A start of 0 means the whole chain
                // loops.
                if (ind != -1)
                {

                    int st_ind = ind != 0 ? ind_lst[ind-1] : 0;

                    
                    if (st_ind != 0)
                    {
                        first_bl.next = bl_lst[ind];
                        stm_lst.RemoveRange(st_ind, stm_lst.Count - st_ind);

                        ind_lst.RemoveRange(ind, ind_lst.Count - ind);

                        return GBCResT.GBCR_found_loop;
                    }
                    else
                        return GBCResT.GBCR_all_loop;
                }
                
                bl_lst.Add(bl);
                foreach (var stm in bl.stms)
                {
                    // A return ends the chain without being added.
                    if (stm is OperReturn)
                        return GBCResT.GBCR_done;

                    // A halt is kept and everything after it is dropped.
                    if (stm is OperHalt)
                    {
                        stm_lst.Add(stm);
                        return GBCResT.GBCR_context_halt;
                    }

                    // The name sets persist across all blocks of this call, so what one optimized
                    // statement records affects later ones.
                    var opt_stm = allow_final_opt ?  stm.Copy(bl_cpy).FinalOptimize(bl_lst, nvn, svn, ovn) : stm.Copy(bl_cpy).Optimize(bl_lst, nvn, svn);

                    // A constant call with no target block is discarded.
                    if (opt_stm is OperConstCall cc && (cc.CalledBlock == null))
                        opt_stm = null;

                    if (opt_stm != null)
                    {

                        stm_lst.Add(opt_stm);
                        opt_stm.bl = org_bl;
                    }
                }

                if (stm_lst.Count != 0)
                {
                    // A trailing constant call is removed and its target inlined; ind is the
                    // 1-based position of this block's entry in ind_lst.
                    if (stm_lst[stm_lst.Count - 1] is OperConstCall cc)
                    {
                        stm_lst.RemoveLast();

                        ind_lst.Add(stm_lst.Count);

                        ind = ind_lst.Count;

                        // The recursion gets a copy of the visited list but shares stm_lst and
                        // ind_lst.
                        switch (GetBlockChain(org_bl, cc.CalledBlock, bl_lst.ToList(), stm_lst, ind_lst, allow_final_opt))
                        {
                            case GBCResT.GBCR_context_halt:
                                {
                                    return GBCResT.GBCR_context_halt;
                                }
                            case GBCResT.GBCR_found_loop:
                            case GBCResT.GBCR_nonconst_context_jump:
                                {
                                    // If the recursion truncated ind_lst below this entry, the
                                    // loop lies earlier, so it is passed up unchanged.
                                    if (ind_lst.Count < ind)
                                        return GBCResT.GBCR_found_loop;

                                    // Undoes the inlining: the collected statements return to
                                    // where the call was, the call is put back, and this block's
                                    // count grows by one.
                                    ind_lst.RemoveRange(ind, ind_lst.Count - ind);

                                    var st_ind_stm = ind_lst[ind - 1];
                                    stm_lst.RemoveRange(st_ind_stm, stm_lst.Count - st_ind_stm);
                                    stm_lst.Add(cc);
                                    ind_lst[ind - 1]++;
                                    org_bl.next = bl_cpy.next;
                                    return GBCResT.GBCR_found_loop;
                }
                            default:
                                break;
                        }
                    }
                    else
                    {
                        ind_lst.Add(stm_lst.Count);
                        if (stm_lst[stm_lst.Count - 1] is ICallOper)
                        {
                            org_bl.next = bl_cpy.next;
                            return GBCResT.GBCR_found_loop;
                        }
                        if (stm_lst[stm_lst.Count - 1] is IJumpCallOper)
                            return GBCResT.GBCR_nonconst_context_jump;
                    }
                }
                else
                {
                    // Empty blocks still record a count so that ind_lst stays aligned with bl_lst.
                    ind_lst.Add(stm_lst.Count);
                }

                bl = bl_cpy.next;
            }

            return GBCResT.GBCR_done;
        }

        public static void LoadParsingLocale()
        {
            try
            {
                // Failures are printed and the method waits for an input line, then returns
                // without rethrowing.
                LocaleData.LocaleData.LoadLocale("#Parsing");
            }
            catch (Exception e)
			{ 
                PABCSystem.PABCSystem.Writeln(e);
                PABCSystem.PABCSystem.Readln();
			}

        }

		public static object[] ArgBuffer, HashBuffer, IndexBuffer;

    }

    public class StmParserAttribute : Attribute
    {
    }
}
