/*
 * Holds an optimised expression with typed variable slots: parallel name and value arrays for
 * numeric, string and object variables, plus check sets naming variables that must not be given a
 * string (NumChecks) or a number (StrChecks). Optimize, FinalOptimize and ReplaceVar share one
 * pipeline: unbind the main expression back to names, merge known type information, let
 * DeduseVarsTypes sort names into the three kinds, allocate fresh slot arrays, rebind the
 * expression to them and optimise it. At run time ResetCalc must build the combined calculation
 * delegate first; StartCalc then copies input dictionaries into the slots by index and invokes it.
 * Save and Load write and read the check keys, the name arrays and the main expression in one
 * fixed order.
 */
using PABCSystem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExprParser
{
	public abstract class OptExprWrapper
	{
		/// <summary>
		/// Value slots read by the bound expression; entry i belongs to the name at index i of the
		/// matching *_names array, and every rebuild creates each slot array with its name array's
		/// length.
		/// </summary>
		public double[] n_vars;
		public string[] s_vars;
		public object[] o_vars;
		
		public string[] n_vars_names;
		public string[] s_vars_names;
		public string[] o_vars_names;
		
		/// <summary>
		/// StartCalc rejects a key here if it appears among the string inputs; Optimize,
		/// FinalOptimize and Load rebuild these with null values, and Save writes only the keys.
		/// </summary>
		public Dictionary<string, ExprContextArea> NumChecks;
		/// <summary>
		/// StartCalc rejects a key here if it appears among the numeric inputs.
		/// </summary>
		public Dictionary<string, ExprContextArea> StrChecks;
		
		/// <summary>
		/// Built by ResetCalc; stays null before that or when the combined delegates are not an
		/// Action, and then StartCalc only fills the slots.
		/// </summary>
		public CalcCallback MainCalcProc;
		
		public abstract OptExprBase GetMain();
		public abstract void SetMain(OptExprBase Main);
		
		protected internal abstract OptExprWrapper GetNewInst();
		
		public abstract object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars);
		
		/// <summary>
		/// Creating the check dictionaries here means Copy, IsSame and Save never meet null
		/// dictionaries on a new instance.
		/// </summary>
		public OptExprWrapper()
		{
			InitChecks();
		}
		
		public void InitChecks() {
			NumChecks = new Dictionary<string, ExprContextArea>();
			StrChecks = new Dictionary<string, ExprContextArea>();
		}
		
		/// <summary>
		/// The main expression is not assigned here, so whatever GetNewInst produces is what the
		/// copy uses.
		/// </summary>
		public OptExprWrapper Copy()
		{
			OptExprWrapper res = GetNewInst();
			
			// Arrays are assigned by reference, so the copy and the original share slots: filling
			// values through one is seen by the other.
			res.n_vars = n_vars;
			res.s_vars = s_vars;
			res.o_vars = o_vars;
			
			res.n_vars_names = n_vars_names;
			res.s_vars_names = s_vars_names;
			res.o_vars_names = o_vars_names;
			
			// The check dictionaries, unlike the arrays, are new instances, so adding or removing
			// keys on the copy leaves the original unchanged.
			res.NumChecks = NumChecks.ToDictionary(a => a.Key, a => a.Value);
			res.StrChecks = StrChecks.ToDictionary(a => a.Key, a => a.Value);
			
			return res;
		}
		
		/// <summary>
		/// Name arrays are compared position by position, and the dictionaries as key/value
		/// sequences in enumeration order, so equal contents held in a different order compare
		/// unequal.
		/// </summary>
		public bool IsSame(OptExprWrapper wrapper)
		{
			return
				n_vars_names.SequenceEqual(wrapper.n_vars_names) &&
				s_vars_names.SequenceEqual(wrapper.s_vars_names) &&
				o_vars_names.SequenceEqual(wrapper.o_vars_names) &&
				NumChecks.SequenceEqual(wrapper.NumChecks) &&
				StrChecks.SequenceEqual(wrapper.StrChecks) &&
				GetMain().IsSame(wrapper.GetMain());
		}
		
		/// <summary>
		/// Returns this when the checks and expression are unchanged; otherwise it picks the
		/// wrapper subtype from the expression's runtime type.
		/// </summary>
		protected internal OptExprWrapper GetOptInst(IOptExpr Main, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks)
		{
			OptExprWrapper res;
			
			if (this.NumChecks.SequenceEqual(NumChecks) && this.StrChecks.SequenceEqual(StrChecks) && Main.IsSame(GetMain()))
				res = this;
			else if (Main is OptNExprBase)
				res = new OptNExprWrapper(Main as OptNExprBase);
			else if (Main is OptSExprBase)
				res = new OptSExprWrapper(Main as OptSExprBase);
			else
				res = new OptOExprWrapper(Main as OptOExprBase);
			
			// Runs on both branches so the expression is linked to whichever wrapper ends up
			// owning it.
			Main.SetWrapper(res);
			
			return res;
		}
		
		/// <summary>
		/// gnvn and gsvn are names known to be numeric or string; they are read and also updated,
		/// since names that gain a check here are moved into the matching set for the caller.
		/// </summary>
		public OptExprWrapper Optimize(HashSet<string> gnvn, HashSet<string> gsvn)
		{
			// Unbinding turns slot references back into named references so the slots can be
			// rebuilt from scratch.
			var expr = GetMain().UnFixVarExprs(n_vars_names, s_vars_names, o_vars_names);
			
			// A name this wrapper holds as numeric but the caller knows as string, or the reverse
			// below, is a type conflict.
			if (n_vars_names.Any((vn) => gsvn.Contains(vn)))
			{
				throw new ConflictingExprTypesException(typeof(string), typeof(double));
			}
			
			if (s_vars_names.Any((vn) => gnvn.Contains(vn)))
			{
				throw new ConflictingExprTypesException(typeof(double), typeof(string));
			}
			
			// Same keys with null values; names whose type is settled globally are removed in the
			// loops below, and DeduseVarsTypes may change the rest.
			Dictionary<string, ExprContextArea> newNumChecks = NumChecks.ToDictionary((pair) => pair.Key, (pair) => null as ExprContextArea);
			
			Dictionary<string, ExprContextArea> newStrChecks = StrChecks.ToDictionary((pair) => pair.Key, (pair) => null as ExprContextArea);
			
			var resNumNames = new HashSet<string>();
			
			var resStrNames = new HashSet<string>();
			
			var resObjNames = new HashSet<string>();
			
			var numNames = new HashSet<string>(n_vars_names);
			
			var strNames = new HashSet<string>(s_vars_names);
			
			var objNames = new HashSet<string>(o_vars_names);
			
			double[] newthis_n_vars;
			string[] newthis_s_vars;
			object[] newthis_o_vars;
			
			string[] newthis_n_vars_names, newthis_s_vars_names, newthis_o_vars_names;
			
			string numName = "";
			var numEnumerator = gnvn.GetEnumerator();
			while (numEnumerator.MoveNext())
			{
				numName = numEnumerator.Current;
				
				// Only a clash left after the checks above throws here; the numeric set is still
				// being merged.
				if (strNames.Contains(numName))
				{
					throw new ConflictingExprTypesException(null, null);
				}
				
				// A global numeric name stops being an untyped object name and needs no numeric
				// check.
				objNames.Remove(numName);
				
				numNames.Add(numName);
				
				newNumChecks.Remove(numName);
			}
			
			string strName = "";
			var strEnumerator = gsvn.GetEnumerator();
			while (strEnumerator.MoveNext())
			{
				strName = strEnumerator.Current;
				
				// numNames already holds every global numeric name, so a name found in both gnvn
				// and gsvn throws here.
				if (numNames.Contains(strName))
				{
					throw new ConflictingExprTypesException(null, null);
				}
				
				objNames.Remove(strName);
				
				strNames.Add(strName);
				
				newStrChecks.Remove(strName);
			}
			
			// Fills the three result sets with the names the expression really uses, by deduced
			// type, and may change the new check dictionaries.
			expr.DeduseVarsTypes(numNames, strNames, objNames, gnvn, gsvn, new HashSet<string>(), resNumNames, resStrNames, resObjNames, true, true, newNumChecks, newStrChecks);
			
			// Each remaining numeric check is published to the caller as numeric and dropped from
			// the string set; string checks do the reverse below.
			string numCheck = "";
			var numCheckEnumerator = newNumChecks.Keys.GetEnumerator();
			while (numCheckEnumerator.MoveNext())
			{
				numCheck = numCheckEnumerator.Current;
				
				gnvn.Add(numCheck);
				
				gsvn.Remove(numCheck);
			}
			
			string strCheck = "";
			var strCheckEnumerator = newStrChecks.Keys.GetEnumerator();
			while (strCheckEnumerator.MoveNext())
			{
				strCheck = strCheckEnumerator.Current;
				
				gnvn.Remove(strCheck);
				
				gsvn.Add(strCheck);
			}
			
			// Slots start at 0, "" and null; StartCalc overwrites them before each calculation.
			newthis_n_vars = PABCSystem.PABCSystem.ArrFill<double>(resNumNames.Count, 0d);
			
			newthis_s_vars = PABCSystem.PABCSystem.ArrFill<string>(resStrNames.Count, "");
			
			newthis_o_vars = PABCSystem.PABCSystem.ArrFill<object>(resObjNames.Count, null);
			
			// Name order comes from HashSet enumeration, and binding below uses exactly these
			// arrays, so slot index i and name index i stay aligned.
			newthis_n_vars_names = resNumNames.ToArray();
			
			newthis_s_vars_names = resStrNames.ToArray();
			
			newthis_o_vars_names = resObjNames.ToArray();
			
			// Binding must come before Optimize so the optimiser works on slot references for the
			// new layout.
			expr = expr.FixVarExprs(newthis_n_vars, newthis_s_vars, newthis_o_vars, newthis_n_vars_names, newthis_s_vars_names, newthis_o_vars_names);
			
			expr = expr.Optimize(newthis_n_vars_names, newthis_s_vars_names, newthis_o_vars_names);
			
			var newthis = GetOptInst(expr, newNumChecks, newStrChecks);
			
			// When GetOptInst reused this wrapper, its fields are left as they were and the method
			// returns early.
			if (newthis == this)
			{
				return newthis;
			}
			// Installs the rebuilt checks, names and slots on the new wrapper that now owns expr.
			newthis.NumChecks = newNumChecks;
			newthis.StrChecks = newStrChecks;
			newthis.n_vars_names = newthis_n_vars_names;
			newthis.s_vars_names = newthis_s_vars_names;
			newthis.o_vars_names = newthis_o_vars_names;
			newthis.n_vars = newthis_n_vars;
			newthis.s_vars = newthis_s_vars;
			newthis.o_vars = newthis_o_vars;
			expr.ClampLists();
			return newthis;
		}
		
		/// <summary>
		/// Unlike Optimize, the caller's sets, govn included, are passed straight to
		/// DeduseVarsTypes as the known types, with no merge into local copies.
		/// </summary>
		public OptExprWrapper FinalOptimize(HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn)
		{
			HashSet<string> resNumNames;
			
			var expr = GetMain().UnFixVarExprs(n_vars_names, s_vars_names, o_vars_names);
			
			if (n_vars_names.Any((vn) => gsvn.Contains(vn)))
			{
				throw new ConflictingExprTypesException(typeof(string), typeof(double));
			}
			
			if (s_vars_names.Any((vn) => gnvn.Contains(vn)))
			{
				throw new ConflictingExprTypesException(typeof(double), typeof(string));
			}
			
			Dictionary<string, ExprContextArea> newNumChecks = NumChecks.ToDictionary((pair) => pair.Key, (pair) => null as ExprContextArea);
			
			Dictionary<string, ExprContextArea> newStrChecks = StrChecks.ToDictionary((pair) => pair.Key, (pair) => null as ExprContextArea);
			
			// Checks for names whose type is already known globally are dropped before deduction.
			string numName = "";
			var numEnumerator = gnvn.GetEnumerator();
			while (numEnumerator.MoveNext())
			{
				numName = numEnumerator.Current;
				
				newNumChecks.Remove(numName);
			}
			
			string strName = "";
			var strEnumerator = gsvn.GetEnumerator();
			while (strEnumerator.MoveNext())
			{
				strName = strEnumerator.Current;
				
				newStrChecks.Remove(strName);
			}
			
			resNumNames = new HashSet<string>();
			
			HashSet<string> resStrNames;
			
			HashSet<string> resObjNames;
			
			resStrNames = new HashSet<string>();
			
			resObjNames = new HashSet<string>();
			
			// The global sets serve as both the known names and the global type context.
			expr.DeduseVarsTypes(gnvn, gsvn, govn, gnvn, gsvn, govn, resNumNames, resStrNames, resObjNames, true, true, newNumChecks, newStrChecks);
			
			// Surviving checks pin a name's type globally and also remove it from the object set.
			string numCheck = "";
			var numCheckEnumerator = newNumChecks.Keys.GetEnumerator();
			while (numCheckEnumerator.MoveNext())
			{
				numCheck = numCheckEnumerator.Current;
				
				gnvn.Add(numCheck);
				
				gsvn.Remove(numCheck);
				
				govn.Remove(numCheck);
			}
			
			string strCheck = "";
			var strCheckEnumerator = newStrChecks.Keys.GetEnumerator();
			while (strCheckEnumerator.MoveNext())
			{
				strCheck = strCheckEnumerator.Current;
				
				gnvn.Remove(strCheck);
				
				gsvn.Add(strCheck);
				
				govn.Remove(strCheck);
			}
			
			double[] newthis_n_vars = PABCSystem.PABCSystem.ArrFill<double>(resNumNames.Count, 0d);
			
			string[] newthis_s_vars = PABCSystem.PABCSystem.ArrFill<string>(resStrNames.Count, "");
			
			object[] newthis_o_vars = PABCSystem.PABCSystem.ArrFill<object>(resObjNames.Count, null);
			
			string[] newthis_n_vars_names = resNumNames.ToArray();
			
			string[] newthis_s_vars_names = resStrNames.ToArray();
			
			string[] newthis_o_vars_names = resObjNames.ToArray();
			
			// FinalFixVarExprs replaces FixVarExprs here; the rest of the rebuild matches
			// Optimize.
			expr = expr.FinalFixVarExprs(newthis_n_vars, newthis_s_vars, newthis_o_vars, newthis_n_vars_names, newthis_s_vars_names, newthis_o_vars_names);
			
			expr = expr.Optimize(newthis_n_vars_names, newthis_s_vars_names, newthis_o_vars_names);
			
			var newthis = GetOptInst(expr, newNumChecks, newStrChecks);
			
			if (newthis == this)
			{
				return newthis;
			}
			newthis.NumChecks = newNumChecks;
			newthis.StrChecks = newStrChecks;
			newthis.n_vars_names = newthis_n_vars_names;
			newthis.s_vars_names = newthis_s_vars_names;
			newthis.o_vars_names = newthis_o_vars_names;
			newthis.n_vars = newthis_n_vars;
			newthis.s_vars = newthis_s_vars;
			newthis.o_vars = newthis_o_vars;
			expr.ClampLists();
			return newthis;
		}
		
		/// <summary>
		/// Substitutes expression oe for variable vn in place; envn, esvn and eovn are oe's own
		/// name arrays, used to unbind it before merging.
		/// </summary>
		public void ReplaceVar(string vn, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
		{
			// Both expressions are unbound to names first, so the replacement's slots are not tied
			// to another wrapper's arrays.
			OptExprBase replacement = oe.UnFixVarExprs(envn, esvn, eovn) as OptExprBase;
			
			IOptExpr expr = GetMain().UnFixVarExprs(n_vars_names, s_vars_names, o_vars_names);
			
			expr = expr.ReplaceVar(vn, replacement);
			
			var resNumNames = new HashSet<string>();
			
			var resStrNames = new HashSet<string>();
			
			var resObjNames = new HashSet<string>();
			
			var numNames = new HashSet<string>(n_vars_names);
			
			var strNames = new HashSet<string>(s_vars_names);
			
			var objNames = new HashSet<string>(o_vars_names);
			
			double[] newthis_n_vars;
			string[] newthis_s_vars;
			object[] newthis_o_vars;
			
			string[] newthis_n_vars_names, newthis_s_vars_names, newthis_o_vars_names;
			
			// The replacement's numeric names join this wrapper's, and a name already typed as
			// string throws; string names do the reverse below.
			string numName = "";
			IEnumerator<string> numEnumerator = ((IEnumerable<string>)envn).GetEnumerator();
			while (numEnumerator.MoveNext())
			{
				numName = numEnumerator.Current;
				
				if (strNames.Contains(numName))
				{
					throw new ConflictingExprTypesException(null, null);
				}
				
				objNames.Remove(numName);
				
				numNames.Add(numName);
			}
			
			string strName = "";
			IEnumerator<string> strEnumerator = ((IEnumerable<string>)esvn).GetEnumerator();
			while (strEnumerator.MoveNext())
			{
				strName = strEnumerator.Current;
				
				if (numNames.Contains(strName))
				{
					throw new ConflictingExprTypesException(null, null);
				}
				
				objNames.Remove(strName);
				
				strNames.Add(strName);
			}
			
			// Object names from the replacement are added only when neither side gives them a
			// concrete type.
			string objName = "";
			IEnumerator<string> objEnumerator = ((IEnumerable<string>)eovn).GetEnumerator();
			while (objEnumerator.MoveNext())
			{
				objName = objEnumerator.Current;
				
				if (!numNames.Contains(objName) && !strNames.Contains(objName))
				{
					objNames.Add(objName);
				}
			}
			
			// Global sets are empty here, and the wrapper's own check dictionaries are passed
			// directly, so deduction may change them in place.
			expr.DeduseVarsTypes(numNames, strNames, objNames, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), resNumNames, resStrNames, resObjNames, true, true, NumChecks, StrChecks);
			
			newthis_n_vars = PABCSystem.PABCSystem.ArrFill<double>(resNumNames.Count, 0d);
			
			newthis_s_vars = PABCSystem.PABCSystem.ArrFill<string>(resStrNames.Count, "");
			
			newthis_o_vars = PABCSystem.PABCSystem.ArrFill<object>(resObjNames.Count, null);
			
			newthis_n_vars_names = resNumNames.ToArray();
			
			newthis_s_vars_names = resStrNames.ToArray();
			
			newthis_o_vars_names = resObjNames.ToArray();
			
			expr = expr.FixVarExprs(newthis_n_vars, newthis_s_vars, newthis_o_vars, newthis_n_vars_names, newthis_s_vars_names, newthis_o_vars_names);
			
			expr = expr.Optimize(newthis_n_vars_names, newthis_s_vars_names, newthis_o_vars_names);
			
			// The main expression and all slot and name arrays are replaced on this instance, not
			// on a new wrapper.
			SetMain(expr as OptExprBase);
			
			n_vars_names = newthis_n_vars_names;
			s_vars_names = newthis_s_vars_names;
			o_vars_names = newthis_o_vars_names;
			n_vars = newthis_n_vars;
			s_vars = newthis_s_vars;
			o_vars = newthis_o_vars;
			
			expr.ClampLists();
		}
		
		public void ReplaceVar(string vn, OptExprWrapper oe)
		{
			ReplaceVar(vn, oe.GetMain(), oe.n_vars_names, oe.s_vars_names, oe.o_vars_names);
		}
		
		/// <summary>
		/// Reflects the names kept by the last rebuild, so a variable optimised away is reported as
		/// unused.
		/// </summary>
		public bool DoesUseVar(string vn)
		{
			return 
				n_vars_names.Contains(vn) ||
				s_vars_names.Contains(vn) ||
				o_vars_names.Contains(vn)
			;
		}
		
		public void ResetCalc()
		{
			// Delegate.Combine chains the parts into one multicast delegate in sequence order; an
			// empty sequence gives null, and a non-Action result also leaves MainCalcProc null.
			MainCalcProc = Delegate.Combine(GetMain().GetCalc().Cast<Delegate>().ToArray()) is System.Action calc ? new CalcCallback(calc.Invoke) : null;
		}
		
		/// <summary>
		/// The parameters shadow the n_vars and s_vars fields, so the field writes below go through
		/// this.
		/// </summary>
		protected internal void StartCalc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
		{
			// A NumChecks name supplied as a string fails with ValueCannotBeStr; a StrChecks name
			// supplied as a number fails with ValueCannotBeNum below.
			string numCheck = "";
			var numCheckEnumerator = NumChecks.Keys.GetEnumerator();
			while (numCheckEnumerator.MoveNext())
			{
				numCheck = numCheckEnumerator.Current;
				
				if (s_vars.ContainsKey(numCheck))
				{
					throw new ValueCannotBeStr();
				}
			}
			
			string strCheck = "";
			var strCheckEnumerator = StrChecks.Keys.GetEnumerator();
			while (strCheckEnumerator.MoveNext())
			{
				strCheck = strCheckEnumerator.Current;
				
				if (n_vars.ContainsKey(strCheck))
				{
					throw new ValueCannotBeNum();
				}
			}
			
			// Slots are filled by index from the inputs; for example names ["x","y"] with input
			// {x:2} give n_vars = [2, 0], a missing name getting 0.
			int numIndex;
			int numLast = n_vars_names.Length - 1;
			for (numIndex = 0; numIndex <= numLast; numIndex++)
			{
				string numName = n_vars_names[numIndex];
				
				if (n_vars.ContainsKey(numName))
				{
					this.n_vars[numIndex] = n_vars[numName];
				}
				else
				{
					this.n_vars[numIndex] = 0;
				}
			}
			
			int strIndex;
			int strLast = s_vars_names.Length - 1;
			for (strIndex = 0; strIndex <= strLast; strIndex++)
			{
				string strName = s_vars_names[strIndex];
				
				if (s_vars.ContainsKey(strName))
				{
					this.s_vars[strIndex] = s_vars[strName];
				}
				else
				{
					this.s_vars[strIndex] = "";
				}
			}
			
			// Object slots take the numeric input first, then the string input, else null; a name
			// present in both gets the boxed number.
			int objIndex;
			int objLast = o_vars_names.Length - 1;
			for (objIndex = 0; objIndex <= objLast; objIndex++)
			{
				string objName = o_vars_names[objIndex];
				
				if (n_vars.ContainsKey(objName))
				{
					o_vars[objIndex] = n_vars[objName];
				}
				else if (s_vars.ContainsKey(objName))
				{
					o_vars[objIndex] = s_vars[objName];
				}
				else
				{
					o_vars[objIndex] = null;
				}
			}
			
			// Runs only after ResetCalc has built the delegate; otherwise the slots are filled and
			// nothing is computed.
			if (MainCalcProc != null)
				MainCalcProc();
		}
		
		public static OptExprWrapper FromExpr(Expr e, Func<OptExprBase, OptExprBase> conv)
		{
			return new ExprParser_implementation______.OptConverter().GetOptExprWrapper(e, conv);
		}
		
		/// <summary>
		/// Layout: NumChecks count and keys, StrChecks count and keys, then count and names for the
		/// numeric, string and object arrays, then the main expression; Load reads it back in that
		/// order.
		/// </summary>
		public void Save(System.IO.BinaryWriter bw)
		{
			bw.Write(NumChecks.Count);
			
			string numCheck = "";
			var numCheckEnumerator = NumChecks.Keys.GetEnumerator();
			while (numCheckEnumerator.MoveNext())
			{
				numCheck = numCheckEnumerator.Current;
				
				bw.Write(numCheck);
			}
			
			bw.Write(StrChecks.Count);
			
			string strCheck = "";
			var strCheckEnumerator = StrChecks.Keys.GetEnumerator();
			while (strCheckEnumerator.MoveNext())
			{
				strCheck = strCheckEnumerator.Current;
				
				bw.Write(strCheck);
			}
			
			bw.Write(n_vars_names.Length);
			
			string numName = "";
			
			IEnumerator<string> numEnumerator = ((IEnumerable<string>)n_vars_names).GetEnumerator();
			while (numEnumerator.MoveNext())
			{
				numName = numEnumerator.Current;
				
				bw.Write(numName);
			}
			
			bw.Write(s_vars_names.Length);
			
			string strName = "";
			
			IEnumerator<string> strEnumerator = ((IEnumerable<string>)s_vars_names).GetEnumerator();
			while (strEnumerator.MoveNext())
			{
				strName = strEnumerator.Current;
				
				bw.Write(strName);
			}
			
			bw.Write(o_vars_names.Length);
			
			string objName = "";
			
			IEnumerator<string> objEnumerator = ((IEnumerable<string>)o_vars_names).GetEnumerator();
			while (objEnumerator.MoveNext())
			{
				objName = objEnumerator.Current;
				
				bw.Write(objName);
			}
			
			GetMain().Save(bw);
		}
		
		/// <summary>
		/// Check values are not stored, so loaded checks carry null values like those built by
		/// Optimize.
		/// </summary>
		public static OptExprWrapper Load(System.IO.BinaryReader br)
		{
			OptExprWrapper res;
			
			Dictionary<string, ExprContextArea> NumChecks = new Dictionary<string, ExprContextArea>();
			
			Dictionary<string, ExprContextArea> StrChecks;
			
			string[] n_vars_names,s_vars_names,o_vars_names;
			
			double[] newthis_n_vars;
			string[] newthis_s_vars;
			object[] newthis_o_vars;
			
			OptExprBase main;
			
			int numCheckIndex;
			int numCheckCount = br.ReadInt32();
			// The counter runs from 1 to the count, reading exactly numCheckCount keys; a repeated
			// key is simply overwritten.
			for (numCheckIndex = 1; numCheckIndex <= numCheckCount; numCheckIndex++)
			{
				string numCheck = br.ReadString();
				
				NumChecks[numCheck] = null;
			}
			
			StrChecks = new Dictionary<string, ExprContextArea>();
			
			int strCheckIndex;
			int strCheckCount = br.ReadInt32();
			for (strCheckIndex = 1; strCheckIndex <= strCheckCount; strCheckIndex++)
			{
				string strCheck = br.ReadString();
				
				StrChecks[strCheck] = null;
			}
			
			// Each name array is pre-filled with "" and then overwritten by the names read from
			// the stream.
			int numCount = br.ReadInt32();
			string[] numNames = new string[numCount];
			for (int fillIndex = 0; fillIndex < numCount; fillIndex++)
			{
				numNames[fillIndex] = "";
			}
			
			n_vars_names = numNames;
			
			int numIndex;
			int numLast = n_vars_names.Length - 1;
			for (numIndex = 0; numIndex <= numLast; numIndex++)
			{
				n_vars_names[numIndex] = br.ReadString();
			}
			
			int strCount = br.ReadInt32();
			string[] strNames = new string[strCount];
			for (int fillIndex = 0; fillIndex < strCount; fillIndex++)
			{
				strNames[fillIndex] = "";
			}
			
			s_vars_names = strNames;
			
			int strLast = s_vars_names.Length - 1;
			for (int strIndex = 0; strIndex <= strLast; strIndex++)
			{
				s_vars_names[strIndex] = br.ReadString();
			}
			
			int objCount = br.ReadInt32();
			string[] objNames = new string[objCount];
			for (int fillIndex = 0; fillIndex < objCount; fillIndex++)
			{
				objNames[fillIndex] = "";
			}
			
			o_vars_names = objNames;
			
			int objLast = o_vars_names.Length - 1;
			for (int objIndex = 0; objIndex <= objLast; objIndex++)
			{
				o_vars_names[objIndex] = br.ReadString();
			}
			
			// Slot arrays are sized from the name arrays just read, keeping index alignment.
			newthis_n_vars = PABCSystem.PABCSystem.ArrFill<double>(n_vars_names.Length, 0d);
			
			newthis_s_vars = PABCSystem.PABCSystem.ArrFill<string>(s_vars_names.Length, "");
			
			newthis_o_vars = PABCSystem.PABCSystem.ArrFill<object>(o_vars_names.Length, null);
			
			// The expression is loaded directly against the new slot arrays, and its runtime type
			// picks the wrapper subtype.
			main = OptExprBase.Load(br, newthis_n_vars, newthis_s_vars, newthis_o_vars);
			if (main is OptNExprBase)
			{
				res = new OptNExprWrapper(main as OptNExprBase);
			}
			else if (main is OptSExprBase)
			{
				res = new OptSExprWrapper(main as OptSExprBase);
			}
			else
			{
				res = new OptOExprWrapper(main as OptOExprBase);
			}
			
			res.NumChecks = NumChecks;
			res.StrChecks = StrChecks;
			res.n_vars_names = n_vars_names;
			res.s_vars_names = s_vars_names;
			res.o_vars_names = o_vars_names;
			res.n_vars = newthis_n_vars;
			res.s_vars = newthis_s_vars;
			res.o_vars = newthis_o_vars;
			
			return res;
		}
		
		/// <summary>
		/// The main expression is rendered with the name arrays so slot references print as
		/// variable names.
		/// </summary>
		public override string ToString()
		{
			string res = "";
			res = GetMain().ToString(n_vars_names, s_vars_names, o_vars_names);
			return res;
		}
		public string DebugStr
		{
			get
			{
				return ToString();
			}
		}
	}
}
