/*
 * Defines the parser's exceptions, each passing its own class name and chosen arguments to the
 * base, which turns them into the message through LocaleData.GetText while the exception is being
 * constructed. The text thus depends on which locale was loaded before the throw; with no matching
 * key the message is the name plus the comma-joined arguments.
 */
using System;

namespace StmParser
{
	///<summary>
	///Base of the StmParser exceptions: the message comes from the locale by class name, with the arguments
	///</summary>
	public abstract class StmParserException : Exception
	{
		/// <summary>
		/// Because each key comes from nameof, renaming a class changes the locale key it looks up.
		/// E.g. BlockTooBigException with name b, 300 and 256 and no locale text gives
		/// "BlockTooBigException b, 300, 256".
		/// </summary>
		protected StmParserException(string name, params object[] args) : base(LocaleData.LocaleData.GetText(name, args)) { }
	}

	public sealed class RefFileNotFound : StmParserException
	{
		public RefFileNotFound(object context, string fname) : base(nameof(RefFileNotFound), fname) { }
	}

	public sealed class DuplicateLabelNameException : StmParserException
	{
		public DuplicateLabelNameException(object context, string name) : base(nameof(DuplicateLabelNameException), name) { }
	}

	public sealed class CannotOverrideConstException : StmParserException
	{
		public CannotOverrideConstException(object context) : base(nameof(CannotOverrideConstException)) { }
	}

	public sealed class ConflictingVarTypesException : StmParserException
	{
		public ConflictingVarTypesException(object context) : base(nameof(ConflictingVarTypesException)) { }
	}

	public sealed class CannotOverrideReadonlyException : StmParserException
	{
		public CannotOverrideReadonlyException(object context) : base(nameof(CannotOverrideReadonlyException)) { }
	}

	public sealed class WrongConstTypeException : StmParserException
	{
		public WrongConstTypeException(object context) : base(nameof(WrongConstTypeException)) { }
	}

	public sealed class BlockTooBigException : StmParserException
	{
		public BlockTooBigException(object context, string name, int count, int max) : base(nameof(BlockTooBigException), name, count, max) { }
	}

	public sealed class CannotExecInLibModeException : StmParserException
	{
		public CannotExecInLibModeException(object context) : base(nameof(CannotExecInLibModeException)) { }
	}

	public sealed class EntryPointNotFoundException : StmParserException
	{
		public EntryPointNotFoundException(object context) : base(nameof(EntryPointNotFoundException)) { }
	}

	public sealed class CanOnlyStartFromStartPosException : StmParserException
	{
		public CanOnlyStartFromStartPosException(object context) : base(nameof(CanOnlyStartFromStartPosException)) { }
	}

	public sealed class CannotSerializeInExecModeException : StmParserException
	{
		public CannotSerializeInExecModeException(object context) : base(nameof(CannotSerializeInExecModeException)) { }
	}

	public sealed class CannotLoadAddSerializedScript : StmParserException
	{
		public CannotLoadAddSerializedScript(object context) : base(nameof(CannotLoadAddSerializedScript)) { }
	}

	public sealed class InvalidStmBlIdException : StmParserException
	{
		/// <summary>
		/// Thrown by StmBlock.Load when a saved next-block id is neither -1 nor inside 0 to count
		/// minus 1; carries that id and the number of blocks.
		/// </summary>
		public InvalidStmBlIdException(int id, int count) : base(nameof(InvalidStmBlIdException), id, count) { }
	}

	public sealed class InvalidKeyCodeException : StmParserException
	{
		public InvalidKeyCodeException(object context, int key) : base(nameof(InvalidKeyCodeException), key) { }
	}

	public sealed class InsufficientStmParamCount : StmParserException
	{
		/// <summary>
		/// The parameters are joined with spaces into one argument, e.g. par {Jump} with needed 2
		/// gives the arguments 2 and "Jump".
		/// </summary>
		public InsufficientStmParamCount(object context, int needed, string[] par) : base(nameof(InsufficientStmParamCount), needed, string.Join(" ", par)) { }
	}

	public sealed class InvalidCompNameException : StmParserException
	{
		public InvalidCompNameException(object context, string text) : base(nameof(InvalidCompNameException), text) { }
	}

	public sealed class InvalidComprTException : StmParserException
	{
		/// <summary>
		/// The offending byte is boxed as the single format argument.
		/// </summary>
		public InvalidComprTException(byte compr) : base(nameof(InvalidComprTException), compr) { }
	}

	public sealed class UnknownOperatorException : StmParserException
	{
		/// <summary>
		/// StmBase.FromString raises this with par[0] when it names no known operator.
		/// </summary>
		public UnknownOperatorException(object context, string name) : base(nameof(UnknownOperatorException), name) { }
	}

	public sealed class LabelNotFoundException : StmParserException
	{
		public LabelNotFoundException(object context, string lbl) : base(nameof(LabelNotFoundException), lbl) { }
	}

	public sealed class CallStackOverflowException : StmParserException
	{
		/// <summary>
		/// Takes the depth limit as its only format argument.
		/// </summary>
		public CallStackOverflowException(object context, int max_depth) : base(nameof(CallStackOverflowException), max_depth) { }
	}
}
