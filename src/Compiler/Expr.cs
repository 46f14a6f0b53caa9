/*
 * Turns expression text into a tree of OptExprBase nodes by recursive descent, one method per
 * precedence level: Sum, then Product, then Unary, then Power, then Atom. All of them share the
 * cursor p, which Peek, Eat and Take only move forward, and Peek skips whitespace first. The
 * constructor throws InvalidExprException unless Sum consumes the whole text.
 */
using ExprParser_implementation______;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ExprParser
{
	///<summary>
	///A parsed expression: its tree with named variables
	///</summary>
	public sealed class Expr
	{
		internal readonly OptExprBase Main;
		readonly string text;
		int p;
		
		Expr(string text)
		{
			this.text = text;
			Main = Sum();
			// Text left over after a full Sum, such as the 2 in "1 2", makes the expression
			// invalid.
			if (Peek() != '\0')
				throw new InvalidExprException(text);
		}
		
		public static Expr FromString(string text) => new Expr(text);
		
		#region Reading
		
		char Peek()
		{
			while (p < text.Length && char.IsWhiteSpace(text[p]))
				p++;
			return p < text.Length ? text[p] : '\0';
		}
		
		bool Eat(char c)
		{
			var res = Peek() == c;
			if (res)
				p++;
			return res;
		}
		
		///<summary>Reads the characters that fit from p on</summary>
		string Take(Func<char, bool> fits)
		{
			// Take does not skip whitespace, so a string literal keeps its spaces; Atom calls Peek
			// before it reads numbers and names.
			var start = p;
			while (p < text.Length && fits(text[p]))
				p++;
			return text.Substring(start, p - start);
		}
		
		#endregion
		
		#region Grammar
		
		OptExprBase Sum() => Chain(ArithOp.plus, "+-", Product);
		
		OptExprBase Product() => Chain(ArithOp.mlt, "*/", Unary);
		
		///<summary>Operands joined by signs[0] (positive) and signs[1] (negative)</summary>
		OptExprBase Chain(ArithOp op, string signs, Func<OptExprBase> operand)
		{
			OptExprBase res;
			var pos = new List<OptExprBase> { operand() };
			var neg = new List<OptExprBase>();
			for (;;)
			{
				if (Eat(signs[0]))
				{
					var a = operand();
					// a string joins the difference so far: left to right
					if (neg.Count > 0 && a.GetResType() == typeof(string))
					{
						// For 1-2+"a", pos is [1] and neg is [2] when "a" arrives, so the two fold
						// into one node 1-2 first and the result is "-1a".
						pos = new List<OptExprBase> { OptExprBase.Make(op, pos.ToArray(), neg.ToArray()) };
						neg.Clear();
					}
					pos.Add(a);
				}
				else if (Eat(signs[1]))
					neg.Add(operand());
				else
					break;
			}
			// A lone operand with no signs is returned as it is, so "x" yields the variable node
			// itself.
			res = pos.Count == 1 && neg.Count == 0 ? pos[0] : OptExprBase.Make(op, pos.ToArray(), neg.ToArray());
			return res;
		}
		
		/// <summary>
		/// A leading minus becomes a plus node with no positive operand and one negative one;
		/// because it wraps Power, -2^2 is -(2^2) = -4.
		/// </summary>
		OptExprBase Unary() => Eat('-') ? OptExprBase.Make(ArithOp.plus, OptExprBase.none, new[] { Unary() }) : Power();
		
		OptExprBase Power()
		{
			var res = Atom();
			// Unary reads the exponent, so x^-1 parses and 2^3^2 groups to the right.
			if (Eat('^'))
				res = OptExprBase.Make(ArithOp.pow, new[] { res, Unary() }, OptExprBase.none);
			return res;
		}
		
		OptExprBase Atom()
		{
			OptExprBase res;
			var c = Peek();
			if (Eat('('))
			{
				res = Sum();
				if (!Eat(')'))
					throw new InvalidExprException(text);
			}
			else if (Eat('"'))
			{
				res = new OptSLiteralExpr(Take(ch => ch != '"'));
				// Steps over the closing quote; if the text ended first, as in "open, the literal
				// is unclosed.
				if (p++ >= text.Length)
					throw new InvalidExprException(text);
			}
			else if (char.IsDigit(c) || c == '.')
			{
				if (!double.TryParse(Take(ch => char.IsDigit(ch) || ch == '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d))
					throw new InvalidExprException(text);
				res = new OptNLiteralExpr(d);
			}
			else if (char.IsLetter(c) || c == '_')
			{
				var name = Take(ch => char.IsLetterOrDigit(ch) || ch == '_');
				res = name == "null" ? new OptNullLiteralExpr() : (OptExprBase)new OptVarExpr(name);
			}
			else
				throw new InvalidExprException(text);
			return res;
		}
		
		#endregion
	}
}
