/*
 * Builds an executable program from script source or precompiled binary data. Statements are held
 * in blocks keyed by file path plus label, and file-level constants and typed variables are
 * tracked alongside them. The public constructor resets state, then reads the entry file through
 * ReadFile, which either parses text into blocks or hands "!PreComp=" files to LoadAdd. It then
 * checks definitions and runs Optimize, which inlines constants and repeatedly prunes, inlines and
 * reorders statements until two passes in a row change nothing. SaveContent and LoadContent write
 * and read the same field order, with paths made relative to main_path, and Execute runs from a
 * registered block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace StmParser {

	public sealed class Script {
		internal static System.Globalization.NumberFormatInfo NumberFormat;
		/// <summary>
		/// Full path of the entry file, possibly ending in "#label"; Execute() uses it as the
		/// default entry point and SaveContent takes the start file name from it.
		/// </summary>
		public string read_start_lbl_name;
		/// <summary>
		/// Directory of the entry file with any label removed; SaveContent and ToString write every
		/// path relative to it.
		/// </summary>
		internal string main_path;
		/// <summary>
		/// Only ever OR-ed to true by LoadContent; when set, Execute must start at a StartPos block
		/// and Optimize may walk only from start blocks.
		/// </summary>
		public bool start_pos_def;

		public MiscData.ExecParams settings;
		public SuppressedIOData SupprIO;

		public OutputBuffer Output;

		public SuspendedCallSet susp_called;
		public StopCallback stoped;
        

		/// <summary>
		/// Paths already read, without their "#label" part, so ReadFile parses each file once;
		/// Optimize sets it to null once every block reference is static.
		/// </summary>
		public HashSet<string> LoadedFiles;
		/// <summary>
		/// Key is file path plus label, and a label always starts with "#", e.g.
		/// "C:\s\main.txt#go"; unlabeled continuation blocks are not keys and are reached only
		/// through next.
		/// </summary>
		public Dictionary<string, StmBlock> Blocks;


		/// <summary>
		/// Constant values (double, string or null), filled by AddSngDef with init_only access.
		/// </summary>
		public Dictionary<string, object> SngDefConsts;
		/// <summary>
		/// Variable name mapped to (read-only flag, defining file); strings use SngDefStrs below,
		/// and a name can be in only one of the two.
		/// </summary>
		public Dictionary<string, Tuple<bool, string>> SngDefNums;
		public Dictionary<string, Tuple<bool, string>> SngDefStrs;

		internal static char[] ArgSeparators;
		internal static char[] LineSeparators;
		internal static char[] ExprSeparators;
		internal static char[] LabelSeparators;
		internal static char[] ValueSeparators;
		internal static char[] IndentChars;
		public static char[] CommentStarts;
		public static char[] KeywordSeparators;
		public static char[] OperatorChars;
		public static char[] ParenChars;
		public static char[] QuoteChars;
		public static char[] SpaceChars;
		public static char[] DelimiterChars;
		public static char[] TerminatorChars;
		public static char[] EscapeChars;

		/// <summary>
		/// Turns a null name or path into "" but keeps non-empty ones, and replaces every
		/// collection, so all previously loaded blocks and definitions are discarded.
		/// </summary>
		public void ResetState() {
			if(string.IsNullOrEmpty(read_start_lbl_name)) read_start_lbl_name = "";
			if(string.IsNullOrEmpty(main_path)) main_path = "";
			start_pos_def = false;

            settings.SetDefaults();
            
			LoadedFiles = new HashSet<string>();
			Blocks = new Dictionary<string,StmBlock>();

			SngDefConsts = new Dictionary<string, object>();
			SngDefNums = new Dictionary<string, Tuple<bool, string>>();
			SngDefStrs = new Dictionary<string, Tuple<bool, string>>();
		}

		#region Filepath thingies
		/// <summary>
		/// Each leading "..\" drops one directory from p1 and three characters from p2, e.g.
		/// "C:\a\b" with "..\c.txt" becomes "C:\a" with "c.txt", giving "C:\a\c.txt".
		/// </summary>
		internal static string CombinePaths(string p1, string p2) {
			string res = "";
            
			while(p2.StartsWith(".." + Path.DirectorySeparatorChar)) {
				p1 = Path.GetDirectoryName(p1);
				p2 = p2.Remove(0, 3);
			}
			res = Path.Combine(p1, p2);

			return res;
		}

		/// <summary>
		/// Counts the shared leading segments, adds one "..\" per remaining segment of p1, then
		/// appends the rest of p2; e.g. "C:\a\b" and "C:\a\c\d.txt" share 2 segments, giving
		/// "..\c\d.txt".
		/// </summary>
		internal static string GetRelativePath(string p1, string p2) {
			string res = "";

			var res_arr = new StringBuilder();

			var d1 = p1.Split(Path.DirectorySeparatorChar); var d2 = p2.Split(Path.DirectorySeparatorChar);
			var i = d1.Zip(d2, Tuple.Create).TakeWhile(t => t.Item1 == t.Item2).Count();
			for (var j = d1.Length - i; j >= 1; --j) res_arr.Append(".." + Path.DirectorySeparatorChar);
			foreach (var s in d2.Skip(i)) { res_arr.Append(s); res_arr.Append(Path.DirectorySeparatorChar); }
			// Drops the separator appended after the last segment.
			--res_arr.Length;
			res = res_arr.ToString();
           
			return res;
		}

		/// <summary>
		/// Returns true only if this call loaded the file; the "#label" part is cut off so labels
		/// in one file share a single load.
		/// </summary>
		internal bool ReadFile(object context, string lbl) {
			bool not_existed = false;

			lbl = lbl.Split('#')[0];
            
			if(LoadedFiles.Add(lbl)) {
				not_existed = true;
                
				var fi = new FileInfo(lbl);
				if(!fi.Exists) throw new RefFileNotFound(context, fi.FullName);
				var fname = fi.FullName;
                
				var fs = fi.OpenRead();
				var sr = new StreamReader(fs);
				var pc = "!PreComp=";
				var check = new char[pc.Length];
                
				sr.ReadBlock(check, 0, check.Length);
				// A file starting with the marker is binary data from SaveLib; the stream is moved
				// past the marker's character count so LoadAdd reads the flag that follows it.
				if(new string(check) == pc) {
					fs.Position = check.Length;
					var br = new BinaryReader(fs);
					LoadAdd(fname, br);
				} else {
					// A new reader is needed because the first one has already buffered data from
					// the old position.
					fs.Position = 0;
					sr = new StreamReader(fs);
					var content = sr.ReadToEnd();

					// Removing carriage returns lets CRLF and LF files both split on '\n'.
					content = content.Replace("\r", "");
                    
					var lines = Array.ConvertAll(content.Split('\n'), TrimLineIndent);

					sr.Close();
					
					// Top-level code before any label is registered as fname + "#", which Execute
					// selects when an entry point has no label.
					var cur_block = new StmBlock(this);

					cur_block.lbl = "#";
					cur_block.fname = fname;
					
					// Set after a context-jump statement; until the next label, further lines are
					// ignored and the next labeled block is not linked through next.
					var new_if_context = false;

					foreach(var s in lines) {
						if(s == "") continue;

						var directive = s.SmartSplit(" ", 2)[0];

						if(directive.StartsWith("#")) {
							// Finishes the current block before a label starts a new one;
							// unlabeled blocks are sealed but not registered.
							if(cur_block.lbl != "") Blocks.Add(cur_block.fname + cur_block.lbl, cur_block);
							if(new_if_context) {
								cur_block.Seal();
								cur_block = new StmBlock(this);
							} else {
								cur_block.Seal();
								cur_block.next = new StmBlock(this);
								cur_block = cur_block.next;
							}

							new_if_context = false;

							cur_block.lbl = directive;
							cur_block.fname = fname;

							// Checked before the block is added, so a repeated label in the same
							// file raises this exception with its name.
							if(Blocks.ContainsKey(cur_block.fname + cur_block.lbl)) throw new DuplicateLabelNameException(context, directive);
						} else if(directive != "" && !new_if_context) {
							var cur_stm = StmBase.FromString(cur_block, directive, s.SmartSplit(" ", -1));
							// Lines for which FromString returns null add no statement.
							if(cur_stm == null) continue;

							cur_block.stms.Add(cur_stm);

							// A call statement closes the block, and the statements after it go
							// into a fresh unlabeled block linked through next.
							if(cur_stm is ICallOper) {
								if(cur_block.lbl != "") Blocks.Add(cur_block.fname + cur_block.lbl, cur_block);
								cur_block.Seal();
								cur_block.next = new StmBlock(this);
								cur_block = cur_block.next;
								cur_block.lbl = "";
								cur_block.fname = fname;
							} else if(cur_stm is IContextJumpOper) {
								new_if_context = true;
							}
						}
					}
					// The final block is sealed and registered here, since no further label
					// triggers it.
					cur_block.Seal();
					
					if(cur_block.lbl != "") Blocks.Add(cur_block.fname + cur_block.lbl, cur_block);
				}
			}
            
			return not_existed;
		}

		/// <summary>
		/// Order matters: ResetState clears the collections before WW and WH are added, and
		/// ReadFile must fill Blocks before the definition check and Optimize run.
		/// </summary>
		public Script(string fname, MiscData.ExecParams ep) {
			ResetState();

			settings = ep;
			if(ep.SupprIO) SupprIO = new SuppressedIOData();

			var scr_size = Screen.PrimaryScreen.WorkingArea.Size;
			if(!settings.lib_mode) {
				// Outside library mode, the primary screen's working-area width and height become
				// numeric constants.
				AddSngDef("WW", true, (double)scr_size.Width, VarAccessT.init_only, null);
				AddSngDef("WH", true, (double)scr_size.Height, VarAccessT.init_only, null);
			}

			read_start_lbl_name = Path.GetFullPath(fname);
			// E.g. "C:\s\main.txt#go" gives main_path "C:\s" after GetDirectoryName.
			if(read_start_lbl_name.Contains("#")) main_path = read_start_lbl_name.Remove(read_start_lbl_name.IndexOf('#'));
			else main_path = read_start_lbl_name;
			main_path = Path.GetDirectoryName(main_path);
            
			ReadFile(null, read_start_lbl_name);
			AllCheckSngDef();

			Optimize();
		}

		/// <summary>
		/// For init_only, a name already used by a variable, or by a constant with a different
		/// value, throws; re-adding an equal value is allowed. Otherwise a constant of that name,
		/// or a variable of the other type, throws, and a same-type entry is overwritten.
		/// </summary>
		public void AddSngDef(string vname, bool IsNum, object val, VarAccessT Access, string fname) {
			var same_type_err = false;

			if(Access == VarAccessT.init_only) {
				if((SngDefNums.ContainsKey(vname) || same_type_err || SngDefStrs.ContainsKey(vname))
				   || (SngDefConsts.ContainsKey(vname) && !Equals(SngDefConsts[vname], val))) throw new CannotOverrideConstException(null);
				SngDefConsts[vname] = val;
			} else {
				if(SngDefConsts.ContainsKey(vname)) throw new CannotOverrideConstException(null);
				if((IsNum ? SngDefStrs : SngDefNums).ContainsKey(vname)) throw new ConflictingVarTypesException(null);
				(IsNum ? SngDefNums : SngDefStrs)[vname] = Tuple.Create(Access == VarAccessT.read_only, fname);
			}
		}

		/// <summary>
		/// Visits every labeled block plus the unlabeled blocks chained after it, stopping at the
		/// next labeled block, at null, or at a block whose next is itself.
		/// </summary>
		public void AllCheckSngDef() {
			foreach(var bl in Blocks.Values)
				for(var b = bl; b != null && (b == bl || b.lbl == ""); b = b.next != b ? b.next : null) // and the unlabeled blocks its calls continue into
				foreach(var c in b.stms) c.CheckSngDef();
		}

		/// <summary>
		/// Constants can never be overridden; a read-only variable can be overridden only from its
		/// defining file, and unknown or writable names pass.
		/// </summary>
		public void CheckCanOverride(string vname, string fname) {
			var clean_strict = true;

			if(SngDefConsts.ContainsKey(vname)) throw new CannotOverrideConstException(null);

			Tuple<bool, string> def;
			if(SngDefNums.ContainsKey(vname)) def = SngDefNums[vname];
			else if(SngDefStrs.ContainsKey(vname)) def = SngDefStrs[vname];
			else return;

			if(def.Item1 && clean_strict && def.Item2 != fname) throw new CannotOverrideReadonlyException(null);
		}

		/// <summary>
		/// Each constant becomes a literal of its runtime type and replaces the name in the
		/// expression; any other value type throws WrongConstTypeException.
		/// </summary>
		public void ReplaceAllConstsFor(ExprParser.OptExprWrapper oe) {
			foreach(var p in SngDefConsts) {
				ExprParser.OptExprBase lit = null;
				if(p.Value is double)
					lit = new ExprParser.OptNLiteralExpr((double)p.Value);
				else if(p.Value is string)
					lit = new ExprParser.OptSLiteralExpr((string)p.Value);
				else if(p.Value == null) lit = new ExprParser.OptNullLiteralExpr();

				else throw new WrongConstTypeException(null);
				oe.ReplaceVar(p.Key, lit, new string[0], new string[0], new string[0]);
			}
		}

		public void Optimize() {
			var forced_jump_removal = false;
			var remove_unused_for_framework = true;

			// Uses the same walk as AllCheckSngDef so expressions in unlabeled continuation blocks
			// are also covered.
			foreach(var bl in Blocks.Values)
			for(var b = bl; b != null && (b == bl || b.lbl == ""); b = b.next != b ? b.next : null) { // and the unlabeled blocks its calls continue into
				foreach(var stm in b.stms) {
					var exs = stm.GetAllExprs();
					foreach(var e in exs) ReplaceAllConstsFor(e);
				}
			}
			// After inlining, only the values are cleared, so the names still block redefinition;
			// library mode keeps values for SaveContent.
			if(!settings.lib_mode) foreach(var a in SngDefConsts.Keys.ToArray()) SngDefConsts[a] = null;

			var modified = true;
			var use_forced_jump_removal = true;
			var last_refs = new List<StmBlockRef>();
			// The flag copies the previous pass's result, so the loop ends only after two
			// consecutive passes with no change.
			for(;;) {
				if(!(modified || forced_jump_removal || use_forced_jump_removal)) break;
				use_forced_jump_removal = modified;

				foreach(var b in Blocks.Values) {
					// Every block is checked against max_block_size on each pass, since inlining
					// and moves can grow blocks.
					if(b.stms.Count > settings.max_block_size) throw new BlockTooBigException(null, GetRelativePath(b.scr.main_path, b.fname + b.lbl), b.stms.Count, settings.max_block_size);
				}

				var used_stms = new HashSet<StmBlock>();
				// Walking only from start blocks needs start positions; it is used when the last
				// pass changed something or when every reference from a start block is static.
				var only_starts = start_pos_def && (modified || forced_jump_removal || Blocks.Values.Where(a => a.StartPos).SelectMany(a => a.GetAllFRefs()).All(a => a is StaticStmBlockRef));
				var todo_forced_jump_removal = new HashSet<StmBlock>(only_starts ? Blocks.Values.Where(a => a.StartPos) : Blocks.Values);

				var refs = Blocks.Values.SelectMany(a => a.GetAllFRefs()).Where(a => a is DynamicStmBlockRef).ToList();
				// While dynamic references exist and differ from the previous pass's list, another
				// pass is forced.
				modified = refs.Count > 0 && !last_refs.SequenceEqual(refs);
				last_refs = refs;

				var single_jmp = new List<StmBlock>();

				// With no dynamic references, every reference can be cast to static; single_jmp
				// keeps the seed blocks that no seed block references or reaches through next.
				if(last_refs.Count == 0 && remove_unused_for_framework) {
					single_jmp.AddRange(todo_forced_jump_removal);
					foreach(var item in todo_forced_jump_removal) {
						foreach(var r in item.GetAllFRefs()) single_jmp.Remove(((StaticStmBlockRef)r).bl);

						single_jmp.Remove(item.next);
					}
				}

				while(todo_forced_jump_removal.Count != 0) {
					var cur_block = todo_forced_jump_removal.First();
					todo_forced_jump_removal.Remove(cur_block);

					if(cur_block == null) continue;
					// used_stms makes each block processed once per pass and, at the end, lists
					// the reached blocks.
					if(!used_stms.Add(cur_block)) continue;

					var include_this_block = new List<StmBase>();
					// GetBlockChain fills include_this_block with the statements the block keeps
					// and reports how the block ends, which decides next below.
					var term_type = cur_block.GetBlockChain(cur_block, new List<StmBlock>(), include_this_block, new List<int>(), single_jmp.Contains(cur_block));
					switch(term_type) {
						case StmBlock.EndT.leave_prg:
						case StmBlock.EndT.inconditional_first_stm_cont:
						case StmBlock.EndT.conditional:
							cur_block.next = null;
							break;
						case StmBlock.EndT.stay_in_place:
							cur_block.next = cur_block;
							break;
						case StmBlock.EndT.var_jump:
						default:
							break;
					}

					// Any change in count, or any statement that IsSame rejects, marks the pass as
					// modified.
					modified = modified || cur_block.stms.Count != include_this_block.Count || !cur_block.stms.Zip(include_this_block, (a, b) => a.IsSame(b)).All(a => a);
					cur_block.stms = include_this_block;

					// Without only_starts every block was seeded already; with it, reachability
					// grows through static references and next.
					if(only_starts) {
						foreach(var b in cur_block.GetAllFRefs().Select(a => a as StaticStmBlockRef).Where(a => a != null).Select(a=>a.bl))
							todo_forced_jump_removal.Add(b);
						todo_forced_jump_removal.Add(cur_block.next);
					}
					// Unlabeled continuations are not in Blocks, so they are queued here in either
					// mode.
					if(cur_block.next != null && cur_block.next.lbl == "") todo_forced_jump_removal.Add(cur_block.next);
					if(cur_block.lbl == "") cur_block.Seal();
				}

				// Unreached blocks are removed only in a stable pass outside library mode, and
				// only when no reached block jumps dynamically, since such a target cannot be
				// known.
				if(!settings.lib_mode && !modified) {
					if(!used_stms.Any(a => a.GetAllFRefs().Any(d => d is DynamicStmBlockRef))) {
						foreach(var p in Blocks.ToList()) {
							if(!used_stms.Contains(p.Value)) Blocks.Remove(p.Key);
						}
					}
				}

				foreach(var a in Blocks.Values) {
					// ToList copies the list because the loop below inserts into and removes from
					// a.stms.
					foreach(var stm in a.stms.OfType<ExprStm>().ToList()) {
						var e = new {
							e = stm,
							vars = new HashSet<string>()
						};
						// e.vars gathers every variable the assigned expression reads.
						e.vars.UnionWith(e.e.e.n_vars_names);
						e.vars.UnionWith(e.e.e.s_vars_names);
						e.vars.UnionWith(e.e.e.o_vars_names);
                        
                        
						var todo = new List<Tuple<StmBase, ExprParser.OptExprWrapper>>();
						int c = -1;

						var stomped = false;
						// Scans the statements after the assignment, collecting uses of the
						// assigned variable until it is rewritten (stomped) or one of its inputs
						// is rewritten (c = that index).
						foreach(var s in a.stms.SkipWhile(aa => aa != e.e).Skip(1)) {
							var usages = s.FindVarUsages(e.e.vname).Where(aa => aa != null);
							todo.AddRange(usages.Select(b => Tuple.Create(s, b)));
							if(s.DoesRewriteVar(e.e.vname)) {
								stomped = true;
								break;
							}

							if(e.vars.Any(v => s.DoesRewriteVar(v))) {
								c = a.stms.IndexOf(s);
								break;
							}
						}

						var e_lost = false;
						// e_lost means the value may be read after this block: with no next it is
						// lost unless the block ends in OperHalt or the variable is rewritten;
						// otherwise the following statements are walked until a read, a rewrite, a
						// null or a repeat.
						if(a.next == null) {
							e_lost = !(a.stms.LastOrDefault() is OperHalt) && !stomped;
						} else {
							var check_cyc = new HashSet<StmBase>(a.stms);
							foreach(var s in a.next.EnumrNextStms()) {
								if(!check_cyc.Add(s)) break;
								if(s == null || forced_jump_removal || s.FindVarUsages(e.e.vname).Any(aa => aa != null)) {
									e_lost = true;
									break;
								}
								if(s.DoesRewriteVar(e.e.vname)) break;
							}
						}

						// No use in this block: move the assignment just before an input rewrite,
						// e.g. [s0,A,s2,s3,R] becomes [s0,s2,s3,A,R]; delete it if the value is
						// not lost; or push it to the start of a non-start next block that does
						// not loop to itself.
						if(todo.Count == 0) {
							if(c != -1) {
								var index = a.stms.IndexOf(e.e);
								if(index != c - 1) {
									a.stms.Insert(c, e.e);
									a.stms.RemoveAt(index);
								}
							} else if(!e_lost) {
								a.stms.Remove(e.e);
								modified = true;
							} else if(a.next != null && start_pos_def && !a.next.StartPos && a.next.next != a.next){
                                a.stms.Remove(e.e);
                                a.next.stms.Insert(0, e.e);
                                modified = true;
							}
						} else if(e.e.e.GetMain() is ExprParser.IOptSimpleExpr) {
							if(todo.Any()) modified = true;
							foreach(var t in todo) {
								t.Item2.ReplaceVar(e.e.vname, e.e.e);
							}
							if(c != -1) {
								var index = a.stms.IndexOf(e.e);
								if(index != c - 1) {
									a.stms.Insert(c, e.e);
									a.stms.RemoveAt(index);
								}
							} else if(e_lost) {

                                    if(a.next != null && start_pos_def && !a.next.StartPos && a.next.next != a.next) {
                                        a.stms.Remove(e.e);
                                        a.next.stms.Insert(0, e.e);
                                        modified = true;
                                    }
							} else {
								a.stms.Remove(e.e);
								modified = true;
							}
						} else if(todo.Count == 1 && c == -1
								 && remove_unused_for_framework && single_jmp.Contains(a) && !e_lost) {
							a.stms.Remove(e.e);
							todo[0].Item2.ReplaceVar(e.e.vname, e.e.e);
							modified = true;
						} else {
							// Otherwise the assignment is moved directly before its first use in
							// the same block.
							var usage = todo[0];

							var stms = usage.Item1.bl.stms;
							var index = stms.IndexOf(usage.Item1);
							var cur_index = stms.IndexOf(e.e);
							if(cur_index != index - 1) {
								stms.Insert(index, e.e);
								stms.RemoveAt(cur_index);
							}
						}
					}
				}
			}

			// With only static references, no file can be requested later by name, so the load
			// list is dropped and SaveContent skips its resolving loop.
			if(Blocks.Values.SelectMany(a => a.GetAllFRefs()).All(a => a is StaticStmBlockRef)) LoadedFiles = null;
			foreach(var a in Blocks.Values) a.Seal();
		}

		public void Execute() {
			Execute(read_start_lbl_name);
		}

		public void Execute(string entry_point) {
			if(settings.lib_mode) throw new CannotExecInLibModeException(null);

			// A bare file path selects that file's top-level "#" block; keys hold full paths, so
			// entry_point must be one too.
			if(!entry_point.Contains("#")) entry_point += "#";

			if(!Blocks.ContainsKey(entry_point)) throw new EntryPointNotFoundException(null);

			var ec = new ExecutingContext(this, Blocks[entry_point], 10000);
			if(start_pos_def && !ec.curr.StartPos) throw new CanOnlyStartFromStartPosException(null);
			while(ec.ExecuteNext()) ;
			if(stoped != null) stoped();
		}

		#endregion

        

		#region Serialization
		
		/// <summary>
		/// While LoadedFiles is kept, dynamic references whose string optimizes to a constant input
		/// are loaded as files; this repeats until a round loads nothing, since new files can add
		/// new references.
		/// </summary>
		public void SaveContent(BinaryWriter bw) {
			if(LoadedFiles != null) {
				bool no_files = false;
				do {
					no_files = true;
					var refs = Blocks.Values.SelectMany(a => a.GetAllFRefs()).OfType<DynamicStmBlockRef>().Select(a => a.s).ToList();
					foreach(var r in refs) {
						var opted_r = r.Optimize(new HashSet<string>(), new HashSet<string>());
						if(opted_r is SInputSValue && ReadFile(null, opted_r.res)) {
							no_files = false;
							AllCheckSngDef();
						}
					}
				} while(!no_files);
			}

			// E.g. "C:\s\main.txt#go" is written as "main.txt"; LoadContent maps this name to the
			// file it is loaded as.
			var name = read_start_lbl_name.Substring(read_start_lbl_name.LastIndexOf(Path.DirectorySeparatorChar) + 1);
			bw.Write(!name.Contains("#") ? name : name.Remove(name.IndexOf('#')));
			bw.Write(start_pos_def);

			bw.Write(SngDefConsts.Count);
			foreach(var c in SngDefConsts) {
				bw.Write(c.Key);

				var type = 0;
				if(c.Value is double) type = 1;
				else if(c.Value is string) type = 2;

				// Type tags: 1 for null, 2 for string, 3 for double, matching LoadContent's
				// switch.
				if(type == 2) { bw.Write((byte)2); bw.Write(c.Value as string); continue; }
				if(type == 1) { bw.Write((byte)3); bw.Write((double)c.Value); continue; }
				
				bw.Write((byte)1);
			}

			bw.Write(SngDefStrs.Count);
			foreach(var c in SngDefStrs) {
				bw.Write(c.Key);
				bw.Write(c.Value.Item1);
				bw.Write(GetRelativePath(main_path, c.Value.Item2));
			}

			bw.Write(SngDefNums.Count);
			foreach(var c in SngDefNums) {
				bw.Write(c.Key);
				bw.Write(c.Value.Item1);
				bw.Write(GetRelativePath(main_path, c.Value.Item2));
			}

			bw.Write(Blocks.Count);
            
			// Keys split at their first '#', e.g. "C:\s\lib.txt#init" gives file "C:\s\lib.txt"
			// and label "init"; LoadContent adds the '#' back.
			var grouped_bls = Blocks.Select(a=>{ var parts = a.Key.Split(new[] { '#' }, 2); return Tuple.Create(parts, a.Value); }).GroupBy(a => a.Item1[0], a => Tuple.Create(a.Item1[1], a.Item2)).ToList();

			bw.Write(grouped_bls.Count);

			foreach(var fname in grouped_bls) {
				bw.Write(GetRelativePath(main_path, fname.Key));
				var grouped_bls_w = fname.ToList();
                
				bw.Write(grouped_bls_w.Count);

				foreach(var aa in grouped_bls_w) {
					aa.Item2.SaveId(bw);

					bw.Write(aa.Item1);

					aa.Item2.Save(bw);
				}
			}
		}

		public void SaveLib(string fname) {
			if(!settings.lib_mode) throw new CannotSerializeInExecModeException(null);

			// The marker is flushed before the BinaryWriter writes to the same stream, so it comes
			// first, followed by the true flag that LoadAdd requires.
			var fs = File.Create(fname);

			var sw = new StreamWriter(fs);
			sw.Write("!PreComp=");
			sw.Flush();

			var bw = new BinaryWriter(fs);
			bw.Write(true);

			SaveContent(bw);

			fs.Close();
		}

		public void Serialize(Stream str) {
			var bw = new BinaryWriter(str);
			// False marks the data as not loadable through LoadAdd; LoadNew reads the flag without
			// checking it.
			bw.Write(false);

			SaveContent(bw);
		}

		/// <summary>
		/// Reads in SaveContent order. With virtual_path "C:\x\lib.bin", file_name is "C:\x" and
		/// the saved start name maps to "C:\x\lib.bin"; other files resolve relative to "C:\x".
		/// </summary>
		internal void LoadContent(string virtual_path, BinaryReader br) {
			var old_start_name = br.ReadString();
			var start_name = virtual_path.Split(Path.DirectorySeparatorChar).Last();

			var file_name = Path.GetDirectoryName(virtual_path);
			Func<string, string> load_path = f => CombinePaths(file_name, f == old_start_name ? start_name : f);

			start_pos_def = br.ReadBoolean() || start_pos_def;

			for(int i = 1, _to = br.ReadInt32(); i <= _to; ++i) {
				var name = br.ReadString();

				var type = br.ReadByte();
				object val = null;
				switch(type) {
					case 1: val = null; break;
					case 2: val = br.ReadString(); break;
					case 3: val = br.ReadDouble(); break;
				}
				// Constants go through AddSngDef, so a clash with a constant or variable already
				// loaded throws.
				AddSngDef(name, val is double, val, VarAccessT.init_only, null);
			}

			for(int i = 1, _to = br.ReadInt32(); i <= _to; ++i) {
				var name = br.ReadString();
				var read_only = br.ReadBoolean();
				var fname = CombinePaths(file_name, br.ReadString());
				AddSngDef(name, false, null, read_only ? VarAccessT.read_only : VarAccessT.write_only, fname);
			}

			for(int i = 1, _to = br.ReadInt32(); i <= _to; ++i) {
				var name = br.ReadString();
				var read_only = br.ReadBoolean();
				var fname = CombinePaths(file_name, br.ReadString());
				AddSngDef(name, true, null, read_only ? VarAccessT.read_only : VarAccessT.write_only, fname);
			}

			// All blocks are created first so Load can link references by index to blocks not yet
			// read.
			var blocks = new StmBlock[br.ReadInt32()];
			for(int i = 0, _to = blocks.Length - 1; i <= _to; ++i) {
				blocks[i] = new StmBlock(this);
			}

			for(int q = 1, q_to = br.ReadInt32(); q <= q_to; ++q) {
				var fname = load_path(br.ReadString());

				var total_blocks = br.ReadInt32();
				for(int i = 1, _to = total_blocks; i <= _to; ++i) {
					var index = br.ReadInt32();
					blocks[index].fname = fname;
					blocks[index].lbl = "#" + br.ReadString();
					blocks[index].Load(br, blocks, load_path);
				}
			}

			// Registers blocks under file plus label; a name already present from another load
			// throws.
			for(int i = 0, _to = blocks.Length - 1; i <= _to; ++i) {
				var b_name = blocks[i].fname + blocks[i].lbl;
				if(!Blocks.ContainsKey(b_name)) Blocks.Add(b_name, blocks[i]);
				else throw new DuplicateLabelNameException(null, b_name);
			}

			// Optimizes again across the merged set of blocks.
			Optimize();
		}

		public void LoadAdd(string virtual_path, BinaryReader br) {
			if(!br.ReadBoolean()) throw new CannotLoadAddSerializedScript(null);

			LoadContent(virtual_path, br);
		}

		/// <summary>
		/// Sets paths like the public constructor but without GetFullPath and without the WW and WH
		/// constants; the leading flag is read and ignored.
		/// </summary>
		public static Script LoadNew(string virtual_path, Stream str, MiscData.ExecParams ep) {
			var res = new Script();
			res.settings = ep;
			if(ep.SupprIO) res.SupprIO = new SuppressedIOData();

			res.read_start_lbl_name = virtual_path;
			if(res.read_start_lbl_name.Contains("#")) res.main_path = res.read_start_lbl_name.Remove(res.read_start_lbl_name.IndexOf('#'));
			else res.main_path = res.read_start_lbl_name;
			res.main_path = Path.GetDirectoryName(res.main_path);

			var br = new BinaryReader(str);
			br.ReadBoolean();

			res.LoadContent(virtual_path, br);

			return res;
		}

		#endregion
		/// <summary>
		/// Prints each file's relative path, then each registered label and its block; unlabeled
		/// blocks are not keys, so they get no entry of their own.
		/// </summary>
		public override string ToString() {
			var res = "";

			var str = new StringBuilder();
			var grouped_bls = Blocks.Values.GroupBy(a => a.fname);
			foreach(var fname in grouped_bls) {
				str.Append(" (file " + GetRelativePath(main_path, fname.Key) + ")");
				str.Append("\n");

				foreach(var a in fname) {
					str.Append(a.lbl);
					str.Append("\n");
					str.Append(a.ToString());
					str.Append("\n");
				}
			}
			res = str.ToString();

			return res;
		}

		#region Helpers
		
		/// <summary>
		/// Only resets state; the caller must set settings before use, as LoadNew does.
		/// </summary>
		protected internal Script() {
			ResetState();
		}

		protected internal static bool IsEqualPair(Tuple<string, string> a) {
			bool res;
			res = a.Item1 == a.Item2;
			return res;
		}

		protected internal string MainDirectory {
			get {
				return main_path;
			}
			set {
				main_path = value;
			}
		}

		protected internal string GetBlockFileName(StmBlock a) {
			string res = "";
			res = a.fname;
			return res;
		}

		/// <summary>
		/// Removes leading tabs only; leading spaces stay on the line.
		/// </summary>
		internal string TrimLineIndent(string a) {
			string res = "";
			res = a.TrimStart("\t".ToCharArray());
			return res;
		}

		public bool IsBlockStartPos(StmBlock a) {
			bool res;
			res = a.StartPos;
			return res;
		}

		public IEnumerable<StmBlockRef> GetBlockRefs(StmBlock a) {
			IEnumerable<StmBlockRef> res;
			res = a.GetAllFRefs();
			return res;
		}

		public bool IsStaticRef(StmBlockRef a) {
			bool res;
			res = a is StaticStmBlockRef;
			return res;
		}

		public bool IsBlockStart(StmBlock a) {
			bool res;
			res = a.StartPos;
			return res;
		}

		public IEnumerable<StmBlockRef> GetBlockFRefs(StmBlock a) {
			IEnumerable<StmBlockRef> res;
			res = a.GetAllFRefs();
			return res;
		}

		public bool IsDynamicRef(StmBlockRef a) {
			bool res;
			res = a is DynamicStmBlockRef;
			return res;
		}

		public bool AreStmsSame(StmBase a, StmBase b) {
			bool res;
			res = a.IsSame(b);
			return res;
		}

		public bool Identity(bool a) {
			bool res;
			res = a;
			return res;
		}

		public StaticStmBlockRef AsStaticRef(StmBlockRef a) {
			StaticStmBlockRef res;
			res = a as StaticStmBlockRef;
			return res;
		}

		public bool IsNotNullStaticRef(StaticStmBlockRef a) {
			bool res;
			res = a != null;
			return res;
		}

		public StmBlock GetStaticRefBlock(StaticStmBlockRef a) {
			StmBlock res;
			res = a.bl;
			return res;
		}

		public bool HasDynamicRef(StmBlock a) {
			bool res;
			res = a.GetAllFRefs().Any(r => r is DynamicStmBlockRef);
			return res;
		}

		public bool IsWrapperPresent(ExprParser.OptExprWrapper a) {
			bool res;
			res = a != null;
			return res;
		}

		public bool IsWrapperSet(ExprParser.OptExprWrapper a) {
			bool res;
			res = a != null;
			return res;
		}

		public IEnumerable<StmBlockRef> GetBlockRefList(StmBlock a) {
			IEnumerable<StmBlockRef> res;
			res = a.GetAllFRefs();
			return res;
		}

		public bool IsStaticBlockRef(StmBlockRef a) {
			bool res;
			res = a is StaticStmBlockRef;
			return res;
		}

		public string MainDirectoryPath {
			get {
				return main_path;
			}
			set {
				main_path = value;
			}
		}

		/// <summary>
		/// A new NumberFormatInfo has culture-independent defaults rather than those of the current
		/// culture.
		/// </summary>
		static Script() {
			NumberFormat = new System.Globalization.NumberFormatInfo();
		}
		#endregion
	} 
}
