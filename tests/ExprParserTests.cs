/*
 * Tests the expression engine end to end: W parses text with Expr.FromString and wraps it, and
 * Calc fills the number and string dictionaries and computes. The cases check precedence, +
 * joining numbers and strings from left to right, variable typing, constant folding, and that
 * wrapping already reaches an optimization fixpoint. They also check variable replacement, save,
 * load and copy, type conflicts and parse errors.
 */
using ExprParser;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
	public class ExprParserTests
	{
		static OptExprWrapper W(string text) => OptExprWrapper.FromExpr(Expr.FromString(text), null);

		static HashSet<string> None() => new HashSet<string>();

		// vars: name, value pairs (a string goes to svs, a number to nvs, null leaves the name unset)
		static object Calc(OptExprWrapper w, params object[] vars)
		{
			var n = new Dictionary<string, double>();
			var s = new Dictionary<string, string>();
			for (var i = 0; i < vars.Length; i += 2)
			{
				// A null value leaves the name unset; in VariablesByType an unset x in x*2+1 gives
				// 1.0.
				if (vars[i + 1] is string v) s[(string)vars[i]] = v;
				else if (vars[i + 1] != null) n[(string)vars[i]] = Convert.ToDouble(vars[i + 1]);
			}
			// The same wrapper is computed several times with other values, so each call resets it
			// first.
			w.ResetCalc();
			return w.Calc(n, s);
		}

		/// <summary>
		/// With x = 2: 1+5*9 = 46, -(5)*4 = -20, 0/0 = NaN, and -2^2+2^-1 = -4+0.5 = -3.5.
		/// </summary>
		[Theory]
		[InlineData("1+5*3^2", 46.0)]
		[InlineData("-(x+3)*4", -20.0)]
		[InlineData("7/x", 3.5)]
		[InlineData("1/0", double.PositiveInfinity)]
		[InlineData("(x-2)/(x-2)", double.NaN)]
		[InlineData("null*x+1", 1.0)]
		[InlineData("-2^2+x^-1", -3.5)]
		public void Arithmetic(string text, double expected)
		{
			Assert.Equal(expected, Calc(W(text), "x", 2));
		}

		/// <summary>
		/// Numbers add until a string appears, and from then on everything joins: with x = 0.5,
		/// x+1+"a"+2 gives 1.5, then "1.5a", then "1.5a2".
		/// </summary>
		[Theory]
		[InlineData("\"a\"+1+2", null, "a12")]
		[InlineData("1+2+\"a\"", null, "3a")]
		[InlineData("null+\"hi\"", null, "hi")]
		[InlineData("5+null", null, 5.0)]
		[InlineData("x+1+2", "s", "s12")]
		[InlineData("x+1+2", 1, 4.0)]
		[InlineData("x+1+\"a\"+2", 0.5, "1.5a2")]
		[InlineData("x+\"a\"", null, "a")]
		[InlineData("1-2+\"a\"", null, "-1a")]
		[InlineData("x-1+\"a\"+x", 3, "2a3")]
		public void PlusJoinsLeftToRight(string text, object x, object expected)
		{
			Assert.Equal(expected, Calc(W(text), "x", x));
		}

		[Fact]
		public void VariablesByType()
		{
			var w = W("x*2+1");
			Assert.Equal(9.0, Calc(w, "x", 4));
			Assert.Throws<ValueCannotBeStr>(() => Calc(w, "x", "s"));
			Assert.Equal(1.0, Calc(w));
			Assert.Equal("a1", Calc(W("x+y"), "x", "a", "y", 1));
		}

		[Fact]
		public void OneSlotKindPerName()
		{
			// x is used in both a sum and a product, yet it gets only a number slot.
			var w = W("x+x*2");
			Assert.Equal(new[] { "x" }, w.n_vars_names);
			Assert.Empty(w.o_vars_names);
			Assert.Equal(9.0, Calc(w, "x", 3));
		}

		[Fact]
		public void OptimizeFoldsConstants()
		{
			var w = W("2*3+x").Optimize(None(), None());
			Assert.Contains("6", w.ToString());
			Assert.Contains("x", w.ToString());
			Assert.DoesNotContain("2*3", w.ToString());
			Assert.Equal(7.0, Calc(w, "x", 1));
			var ab = W("\"a\"+\"b\"").Optimize(None(), None()).GetMain();
			Assert.IsAssignableFrom<IOptLiteralExpr>(ab);
			Assert.Equal("ab", ab.GetRes());
			// Without an explicit Optimize call, the wrapper text already shows "a"+1 folded to
			// "a1".
			Assert.Equal("x+\"a1\"", W("x+\"a\"+1").ToString());
		}

		[Theory]
		[InlineData("x*2+1")]
		[InlineData("y*2+x+z-x*3")]
		[InlineData("x+1+2+\"a\"+y+3")]
		[InlineData("-x/y^2")]
		public void OptimizeReachesFixpoint(string text)
		{
			var w = W(text);
			// A fresh wrapper is already optimized, so both passes must return the same instance.
			Assert.Same(w, w.Optimize(None(), None()));
			Assert.Same(w, w.FinalOptimize(None(), None(), None()));
		}

		[Fact]
		public void ReplaceVar()
		{
			var w = W("x*x");
			w.ReplaceVar("x", new OptNLiteralExpr(5), new string[0], new string[0], new string[0]);
			Assert.Equal(25.0, Calc(w));
			var v = W("x*2");
			// With y = 3 the replacement gives (3+1)*2 = 8.
			v.ReplaceVar("x", W("y+1"));
			Assert.Equal(8.0, Calc(v, "y", 3));
		}

		[Theory]
		[InlineData("x*2+1", 3)]
		[InlineData("\"a\"+x+1", "b")]
		[InlineData("-x^2/(x-1)+null", 3)]
		public void SaveLoadAndCopy(string text, object x)
		{
			var w = W(text);
			var ms = new MemoryStream();
			w.Save(new BinaryWriter(ms));
			ms.Position = 0;
			var l = OptExprWrapper.Load(new BinaryReader(ms));
			Assert.Equal(w.ToString(), l.ToString());
			Assert.Equal(Calc(w, "x", x), Calc(l, "x", x));
			Assert.True(l.IsSame(w));
			Assert.True(w.Copy().IsSame(w));
			Assert.False(W(text + "+1").IsSame(w));
		}

		[Fact]
		public void TypeConflicts()
		{
			Assert.Throws<ConflictingExprTypesException>(() => W("\"a\"*2"));
			Assert.Throws<ConflictingExprTypesException>(() => W("-(\"a\"+x)"));
			var w = W("y*2");
			Assert.Throws<ConflictingExprTypesException>(() => w.ReplaceVar("y", new OptVarExpr("x"), new string[0], new[] { "x" }, new string[0]));
		}

		[Theory]
		[InlineData("1+")]
		[InlineData("(2")]
		[InlineData("\"open")]
		[InlineData("1 2")]
		[InlineData("x$")]
		public void ParseErrors(string text)
		{
			// The failures are a missing operand, a missing ')', an unclosed quote, and text left
			// over after a whole sum.
			Assert.Throws<InvalidExprException>(() => Expr.FromString(text));
		}
	}
}
