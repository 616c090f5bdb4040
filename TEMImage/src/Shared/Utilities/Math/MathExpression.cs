/*
 * Evaluates a numeric expression string to a double by recursive descent over one shared read
 * position. TryEvaluate creates a Parser and asks it for a full expression. It accepts the result
 * only if the whole text was consumed and the value is finite. Any exception becomes a false
 * return with value 0. Precedence comes from the call chain: ParseExpression handles + and -,
 * ParseTerm handles * and /, ParsePower handles ^, ParseUnary handles leading signs, and
 * ParsePrimary handles parentheses, numbers and the names e and pi.
 */
using System;
using System.Globalization;

namespace TEMImage.Shared.Utilities.Math;

/// <summary>Tiny recursive-descent evaluator for plain numeric expressions: + - * / ^ parentheses, unary minus, decimal/scientific notation.</summary>
public static class MathExpression
{
    /// <summary>
    /// Null, empty or whitespace text returns false without parsing. For example, "1/0" gives
    /// infinity and fails the finiteness check, and "2 3" stops after 2 with text left over, so it
    /// returns false.
    /// </summary>
    public static bool TryEvaluate(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            var parser = new Parser(text);
            value = parser.ParseExpression();
            parser.SkipWhitespace();
            return parser.AtEnd && double.IsFinite(value);
        }
        catch
        {
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// Every method reads and advances _i; the number rule rewinds it on a failed match so
    /// ParsePrimary can try the identifier rule from the same spot.
    /// </summary>
    private sealed class Parser
    {
        private readonly string _s;
        private int _i;

        public Parser(string s)
        {
            this._s = s;
            this._i = 0;
        }

        public bool AtEnd => this._i >= this._s.Length;

        public void SkipWhitespace()
        {
            while (this._i < this._s.Length && char.IsWhiteSpace(this._s[this._i]))
                this._i++;
        }

        /// <summary>
        /// Lowest precedence, left-associative, so 5-2-1 is (5-2)-1 = 2.
        /// </summary>
        public double ParseExpression()
        {
            var value = this.ParseTerm();
            while (true)
            {
                this.SkipWhitespace();
                if (this.TryConsume('+')) value += this.ParseTerm();
                else if (this.TryConsume('-')) value -= this.ParseTerm();
                else break;
            }
            return value;
        }

        /// <summary>
        /// Left-associative, so 8/4/2 is (8/4)/2 = 1. Division by zero gives infinity or NaN
        /// instead of throwing, and TryEvaluate then rejects the result.
        /// </summary>
        private double ParseTerm()
        {
            var value = this.ParsePower();
            while (true)
            {
                this.SkipWhitespace();
                if (this.TryConsume('*')) value *= this.ParsePower();
                else if (this.TryConsume('/')) value /= this.ParsePower();
                else break;
            }
            return value;
        }

        /// <summary>
        /// Right-associative because the exponent recurses into ParsePower, so 2^3^2 is 2^9 = 512.
        /// The base comes from ParseUnary, so -2^2 is (-2)^2 = 4.
        /// </summary>
        private double ParsePower()
        {
            var value = this.ParseUnary();
            this.SkipWhitespace();
            if (this.TryConsume('^'))
            {
                var exponent = this.ParsePower();
                value = System.Math.Pow(value, exponent);
            }
            return value;
        }

        /// <summary>
        /// Any run of signs folds recursively, so --3 gives 3 and +-3 gives -3.
        /// </summary>
        private double ParseUnary()
        {
            this.SkipWhitespace();
            if (this.TryConsume('+')) return this.ParseUnary();
            if (this.TryConsume('-')) return -this.ParseUnary();
            return this.ParsePrimary();
        }

        private double ParsePrimary()
        {
            this.SkipWhitespace();
            if (this.TryConsume('('))
            {
                var value = this.ParseExpression();
                this.SkipWhitespace();
                // An unmatched '(' throws, and TryEvaluate turns that into false.
                if (!this.TryConsume(')')) throw new FormatException("Missing ')'");
                return value;
            }

            if (this.TryParseNumber(out var number)) return number;

            // Names match case-insensitively, so E and PI also work, and any other run of letters
            // throws.
            if (this.TryParseIdentifier(out var identifier))
            {
                if (string.Equals(identifier, "e", StringComparison.OrdinalIgnoreCase)) return System.Math.E;
                if (string.Equals(identifier, "pi", StringComparison.OrdinalIgnoreCase)) return System.Math.PI;
                throw new FormatException($"Unknown identifier '{identifier}'");
            }

            throw new FormatException("Unexpected token");
        }

        /// <summary>
        /// Skips whitespace itself and advances the cursor only on a match.
        /// </summary>
        private bool TryConsume(char c)
        {
            this.SkipWhitespace();
            if (this._i < this._s.Length && this._s[this._i] == c)
            {
                this._i++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads letters only, so "pi2" yields pi with "2" left over, and evaluation then fails.
        /// </summary>
        private bool TryParseIdentifier(out string ident)
        {
            this.SkipWhitespace();
            var start = this._i;
            while (this._i < this._s.Length && char.IsLetter(this._s[this._i]))
                this._i++;
            if (this._i == start)
            {
                ident = string.Empty;
                return false;
            }
            ident = this._s.Substring(start, this._i - start);
            return true;
        }

        /// <summary>
        /// Scans digits, an optional fraction and an optional exponent to find where the number
        /// ends, then parses that substring with the invariant culture. A digit must appear on at
        /// least one side of the point, so ".5" and "5." pass but "." alone does not.
        /// </summary>
        private bool TryParseNumber(out double value)
        {
            this.SkipWhitespace();
            var start = this._i;
            var sawDigit = false;
            while (this._i < this._s.Length && char.IsDigit(this._s[this._i]))
            {
                this._i++;
                sawDigit = true;
            }
            if (this._i < this._s.Length && this._s[this._i] == '.')
            {
                this._i++;
                while (this._i < this._s.Length && char.IsDigit(this._s[this._i]))
                {
                    this._i++;
                    sawDigit = true;
                }
            }
            if (!sawDigit)
            {
                value = 0;
                this._i = start;
                return false;
            }
            // An 'e' with no digits after it is not part of the number. In "2e" the cursor returns
            // to the 'e', so the number is 2 and the leftover 'e' makes evaluation fail.
            if (this._i < this._s.Length && (this._s[this._i] == 'e' || this._s[this._i] == 'E'))
            {
                var expStart = this._i;
                this._i++;
                if (this._i < this._s.Length && (this._s[this._i] == '+' || this._s[this._i] == '-'))
                    this._i++;
                var digitStart = this._i;
                while (this._i < this._s.Length && char.IsDigit(this._s[this._i]))
                    this._i++;
                if (this._i == digitStart)
                    this._i = expStart;
            }
            // char.IsDigit also matches non-ASCII decimal digits, which the invariant parse
            // rejects. The cursor then rewinds, and ParsePrimary falls through to the identifier
            // rule.
            if (!double.TryParse(this._s.Substring(start, this._i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                value = 0;
                this._i = start;
                return false;
            }
            return true;
        }
    }
}
