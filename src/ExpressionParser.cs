/**
ExpressionParser breaks a line of code into tokens, taking into account the language 
and its quirks: e.g. to tell the difference between how to parse the expression

	b && a->b[i -c.d]*e

When evaluating an expression in a particular context in an inline watch, it is valid
to take the subexpression before a comma, view, curly bracket or equals sign, however, 
certain tokens should be rejected.  These particular tokens are part of the expression
in which the user clicked, and in the context in which it was evaluated.  It would be 
confusing for the user, for example, if we evaluated the whole expression in a different
context just because they clicked on something in the expression.

Examples: consider evaluating the expression "b && a->b[i - c.d]".

	valid	invalid		reason
						(operators need an operand after them unless explicitly excluded, otherwise we report null for an operator)
	b			&&
	b			a->		(arrows are like dots, no context certainty, 'b' may be a field defined in another class)
	b			[			(the value of b is unknown, could be null or undefined)
	b i 		-			
	b i  		-c.		"
	b i  		-c		"
	b i - c		.		(dot is like an arrow, no context certainty: 'd' may be a field defined in another class, or 'c' may be non-primary type such as struct or union)
	a			-					
	a->b[i-c.d] *
	a			->
	a->b[i-c.d]	invalid [		(due to using [] as an operator)
	a			->b
*/

using System;
using System.Collections.Generic;

namespace IxreLix
{
	/// <summary>
	/// Reads a line's tokens in pairs and returns the longest leading part that forms a complete
	/// expression. backtrack is how many appended tokens lie beyond that part, and overhang is how
	/// many characters of the last kept raw token were left out.
	/// </summary>
	internal class ExpressionParser
	{
		enum TokenType {identifier, number, op, unknown};
		enum Awaiting {identifier, op, greater, colon, close_bracket, close_paren, anything};

		private bool _isFirstToken;
		private List<string> _tokens;
		private int _validLength;
		private int _overhang;
		private Awaiting _awaiting;

		private TokenType GetTokenType(string token, string classification)
		{
			if (classification == "identifier" || (classification == "keyword" && token == "this"))
				return TokenType.identifier;
			else if (classification == "number")
				return TokenType.number;
			else if (classification == "operator")
				return TokenType.op;
			else if (classification == "punctuation")
				return TokenType.op;
			else
				return TokenType.unknown;
		}

		public ExpressionParser()
		{
			Reset();
		}

		public void Reset()
		{
			_isFirstToken = true;
			_tokens = new List<string>();
			_validLength = 0;
			_overhang = 0;
			_awaiting = Awaiting.identifier;
		}

		private void Append(string token)
		{
			_tokens.Add(token);
		}

		/// <summary>
		/// Marks everything appended so far as the valid prefix. For the raw token "]." only "]" is
		/// appended first, so overhang becomes 1.
		/// </summary>
		private void Mark(string token)
		{
			_validLength = _tokens.Count;
			_overhang = token.Length - _tokens[_tokens.Count - 1].Length;
		}

		/// <summary>
		/// Builds the result from the first _validLength tokens and then resets, so one parser can
		/// be reused for the next expression.
		/// </summary>
		private string Commit(string token, out int backtrack, out int overhang)
		{
			bool hangingDot = false;

			// single-level hanging dot
			if (token == "(" && _validLength >= 3)
				if (_tokens.Count == _validLength)			// e.g. after "." and before "(" at end of line
					if (_tokens[_validLength - 2] == "." || _tokens[_validLength - 2] == "->")
					{
						// This handles "a.b(" at the end of the line: "b" is being called, so the
						// "." and "b" are dropped and "a" is committed.
						_validLength -= 2;
						_overhang = 0;
						hangingDot = true;
					}

			// mark "fn()" as not valid: unwanted function call (although if we are not mid-expression we are free to do so)
			if (!hangingDot && token.StartsWith("("))
				if(token != "()")
					if (_validLength == 1)
					{
						// A bare identifier followed by an opening bracket with arguments would be
						// a function call, so nothing is returned.
						_validLength = 0;
						_overhang = 0;
					}

			// "fn()" mid-expression as we middle-click on fn()
			if (!hangingDot && _validLength == 2 && _tokens[1] == "()")
			{
				// "fn()" followed by anything yields nothing, so clicking fn never evaluates the
				// call.
				_validLength = 0;
				_overhang = 0;
			}

			string expression = string.Join("", _tokens.ToArray(), 0, _validLength);
			backtrack = _tokens.Count - _validLength;
			overhang = _overhang;
			Reset();
			return expression;
		}

		/// <summary>
		/// token is the current token and nextToken the one after it. The first call also feeds
		/// token itself.
		/// </summary>
		public string Take(string token, string classification, string nextToken, string nextClassification, out int backtrack, out int overhang)
		{
			if (_isFirstToken)
			{
				_Take(token, classification, out backtrack, out overhang);
				_isFirstToken = false;
			}

			// A null nextClassification marks the last token on the line and commits whatever is
			// held.
			if (nextClassification == null)
				return Commit("", out backtrack, out overhang);

			if (_validLength == 0)
				if (_awaiting == Awaiting.identifier)
					if (token.EndsWith(".") || token.EndsWith("->"))
						if (nextClassification == "identifier")
						{
							// We have "a->b", for example, and the user middle-clicked on 'b'.  We don't want to watch 'a'.
							// There is special logic in InlineWatch()._watchExpression() designed to attempt to cater for
							// this case, when we normally return null.
							backtrack = 0;
							overhang = 0;
							return "";
						}

			return _Take(nextToken, nextClassification, out backtrack, out overhang);
		}

		private string _Take(string token, string classification, out int backtrack, out int overhang)
		{
			string committed = "";
			backtrack = 0;
			overhang = 0;
			TokenType tokenType = GetTokenType(token, classification);
			Awaiting priorAwaiting = _awaiting;
			bool keepGoing = false;

			// If a token leaves _awaiting unchanged, the expression ends and is committed. Inside
			// brackets, keepGoing lets operands and operators accumulate without changing state.
			switch (_awaiting)
			{
				case Awaiting.identifier:
					if (tokenType == TokenType.identifier)
					{
						Append(token);
						Mark(token);

						_awaiting = Awaiting.op;
					}
					break;

				case Awaiting.op:
					// "-" and ":" are held until the next token shows whether they form "->" or
					// "::". Held tokens are never marked, so a lone one is left out of the result
					// and counted in backtrack.
					if (tokenType == TokenType.op && token == "-")
					{
						Append(token);
						_awaiting = Awaiting.greater;
					}
					else if (tokenType == TokenType.op && token == ":")
					{
						Append(token);
						_awaiting = Awaiting.colon;
					}
					else if (tokenType == TokenType.op && (token == "->" || token == "::" || token == "."))
					{
						Append(token);
						_awaiting = Awaiting.identifier;
					}
					else if (tokenType == TokenType.op && token.StartsWith("()"))
					{
						Append("()");
						Mark(token);
						_awaiting = Awaiting.anything;
					}
					else if (tokenType == TokenType.op && token == "[")
					{
						Append(token);
						_awaiting = Awaiting.close_bracket;
					}
					break;

				case Awaiting.greater:
					if (tokenType == TokenType.op && token == ">")
					{
						Append(token);
						_awaiting = Awaiting.identifier;
					}
					break;

				case Awaiting.colon:
					if (tokenType == TokenType.op && token == ":")
					{
						Append(":");
						_awaiting = Awaiting.identifier;
					}
					break;

				case Awaiting.close_bracket:
					// Index contents are appended but not marked, so an unclosed "[" leaves the
					// valid prefix at the array name.
					if (tokenType == TokenType.identifier || tokenType == TokenType.number || IsExpressionOp(token))
					{
						Append(token);
						keepGoing = true;
					}
					else if (tokenType == TokenType.op && token.StartsWith("]"))
					{
						Append("]");
						Mark(token);

						// A "]" may arrive fused with "." or "->". The tail is appended after
						// Mark, so it counts as overhang and backtrack, not as committed text.
						if (token == "].")
						{
							Append(".");
							_awaiting = Awaiting.identifier;
						}
						else if (token == "]->")
						{
							Append("->");
							_awaiting = Awaiting.identifier;
						}
						else
							_awaiting = Awaiting.op;
					}
					break;
			}

			if (_awaiting == priorAwaiting)
				if (!keepGoing)
					committed = Commit(token, out backtrack, out overhang);
			
			return committed;
		}

		/// <summary>
		/// These are the only operators allowed inside an index; any other token there ends the
		/// expression.
		/// </summary>
		private static bool IsExpressionOp(string token)
		{
			return token == "+" || token == "-" || token == "*" || token == "/" || token == "%" ||
					token == "++" || token == "--" || token == "**" || token == "." || token == "->";
		}
	}
}
