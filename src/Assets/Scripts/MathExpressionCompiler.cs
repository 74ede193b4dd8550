/*
 * Compiles a text formula in x, y and t into postfix form once, so it can be evaluated many times
 * without parsing again. TryCompile runs its stages in order. First it splits the text into
 * numbers, names, operators, parentheses and commas. Then it inserts implied multiplication,
 * converts to reverse Polish with the shunting-yard method (unary minus becomes "neg"), and checks
 * that the postfix leaves exactly one value. Each stage stops at the first problem and reports it
 * in the error string. Evaluation never throws: division by near zero, out-of-domain roots and
 * logs, and NaN or infinite results all become 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public static class MathExpressionCompiler
{
    public enum TokenType
    {
        Number,
        Variable,
        Function,
        Operator,
        LeftParen,
        RightParen,
        Comma
    }

    /// <summary>
    /// For Number tokens, including pi and e, Number holds the parsed value. For every other token
    /// type it is 0.
    /// </summary>
    private readonly struct Token
    {
        public readonly TokenType Type;
        public readonly string Text;
        public readonly float Number;

        public Token(TokenType type, string text, float number = 0f)
        {
            Type = type;
            Text = text;
            Number = number;
        }
    }

    /// <summary>
    /// Has the same shape as Token, but is public because the CompiledMathExpression constructor
    /// takes a list of them.
    /// </summary>
    public readonly struct RpnToken
    {
        public readonly TokenType Type;
        public readonly string Text;
        public readonly float Number;

        public RpnToken(TokenType type, string text, float number = 0f)
        {
            Type = type;
            Text = text;
            Number = number;
        }
    }

    public sealed class CompiledMathExpression
    {
        private readonly RpnToken[] rpn;

        /// <summary>
        /// ToArray copies the list, so later changes to the caller's list do not affect this
        /// expression.
        /// </summary>
        public CompiledMathExpression(List<RpnToken> rpnTokens)
        {
            rpn = rpnTokens.ToArray();
        }

        /// <summary>
        /// Runs as a stack machine. Numbers and variables push a value, binary operators pop b then
        /// a and push a op b, and neg and functions replace the top value. Example "2*x-1" with x=3
        /// compiles to 2 x * 1 -: push 2, push 3, multiply to 6, push 1, subtract to give 5.
        /// </summary>
        public float Evaluate(float x, float y, float t)
        {
            if (rpn.Length == 0)
            {
                return 0f;
            }

            // Reasonable upper bound for operand stack in generated expressions.
            float[] stack = new float[rpn.Length + 8];
            int sp = 0;

            for (int i = 0; i < rpn.Length; i++)
            {
                RpnToken token = rpn[i];
                switch (token.Type)
                {
                    case TokenType.Number:
                        stack[sp++] = token.Number;
                        break;
                    case TokenType.Variable:
                        stack[sp++] = token.Text switch
                        {
                            "x" => x,
                            "y" => y,
                            "t" => t,
                            _ => 0f
                        };
                        break;
                    case TokenType.Operator:
                        // Unary minus negates the top value in place, leaving the stack depth
                        // unchanged.
                        if (token.Text == "neg")
                        {
                            if (sp < 1)
                            {
                                return 0f;
                            }

                            stack[sp - 1] = -stack[sp - 1];
                        }
                        else
                        {
                            // On stack underflow the whole result is 0 rather than an exception.
                            // HasValidOperandCount keeps this from happening for any expression
                            // that TryCompile accepts.
                            if (sp < 2)
                            {
                                return 0f;
                            }

                            float b = stack[--sp];
                            float a = stack[--sp];
                            // Division by a value with magnitude below 1e-6 gives 0. For ^, a base
                            // that close to zero is treated as exactly 0, so a negative exponent
                            // gives infinity from Mathf.Pow.
                            float result = token.Text switch
                            {
                                "+" => a + b,
                                "-" => a - b,
                                "*" => a * b,
                                "/" => Mathf.Abs(b) < 1e-6f ? 0f : a / b,
                                "^" => Mathf.Pow(Mathf.Abs(a) < 1e-6f ? 0f : a, b),
                                _ => 0f
                            };
                            stack[sp++] = result;
                        }
                        break;
                    case TokenType.Function:
                        if (sp < 1)
                        {
                            return 0f;
                        }

                        float v = stack[--sp];
                        stack[sp++] = ApplyFunction(token.Text, v);
                        break;
                }
            }

            if (sp < 1)
            {
                return 0f;
            }

            float output = stack[sp - 1];
            // Only the final value is checked. A NaN or infinity reaching the end returns 0, while
            // one absorbed along the way, as in 1/(0^-1), leaves a finite result.
            if (float.IsNaN(output) || float.IsInfinity(output))
            {
                return 0f;
            }

            return output;
        }

        /// <summary>
        /// Guards the domains. asin and acos clamp their input to [-1, 1], and sqrt of a negative
        /// or log/ln of a non-positive value returns 0. log and ln are both the natural log. tanh
        /// uses exp(-2|v|), so large inputs tend to ±1 instead of becoming infinity over infinity;
        /// tanh(1) ≈ (1-0.135)/(1+0.135) ≈ 0.762. Unknown names return 0.
        /// </summary>
        private static float ApplyFunction(string functionName, float value)
        {
            return functionName switch
            {
                "sin" => Mathf.Sin(value),
                "cos" => Mathf.Cos(value),
                "tan" => Mathf.Tan(value),
                "asin" => Mathf.Asin(Mathf.Clamp(value, -1f, 1f)),
                "acos" => Mathf.Acos(Mathf.Clamp(value, -1f, 1f)),
                "atan" => Mathf.Atan(value),
                "sinh" => (Mathf.Exp(value) - Mathf.Exp(-value)) * 0.5f,
                "cosh" => (Mathf.Exp(value) + Mathf.Exp(-value)) * 0.5f,
                "tanh" => Mathf.Abs(Mathf.Exp(2f * value) + 1f) < 1e-6f
                    ? 0f
                    : Mathf.Sign(value) * (1f - Mathf.Exp(-2f * Mathf.Abs(value))) / (Mathf.Exp(-2f * Mathf.Abs(value)) + 1f),
                "sqrt" => value < 0f ? 0f : Mathf.Sqrt(value),
                "abs" => Mathf.Abs(value),
                "exp" => Mathf.Exp(value),
                "log" => value <= 0f ? 0f : Mathf.Log(value),
                "ln" => value <= 0f ? 0f : Mathf.Log(value),
                "floor" => Mathf.Floor(value),
                "ceil" => Mathf.Ceil(value),
                "round" => Mathf.Round(value),
                "sign" => Mathf.Sign(value),
                _ => 0f
            };
        }
    }

    /// <summary>
    /// Names that TryBuildRpn accepts as functions; any other word the tokenizer marks as a
    /// function is rejected there.
    /// </summary>
    private static readonly HashSet<string> SupportedFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "sin", "cos", "tan",
        "asin", "acos", "atan",
        "sinh", "cosh", "tanh",
        "sqrt", "abs", "exp", "log", "ln",
        "floor", "ceil", "round", "sign"
    };

    /// <summary>
    /// On failure returns false, leaves compiled null and puts the first problem found in error. On
    /// success error stays empty.
    /// </summary>
    public static bool TryCompile(string expression, out CompiledMathExpression compiled, out string error)
    {
        compiled = null;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(expression))
        {
            error = "Equation is empty.";
            return false;
        }

        if (!TryTokenize(expression, out var tokens, out error))
        {
            return false;
        }

        InsertImplicitMultiplication(tokens);

        if (!TryBuildRpn(tokens, out var postfix, out error))
        {
            return false;
        }

        if (!HasValidOperandCount(postfix))
        {
            error = "Equation has missing or extra operands.";
            return false;
        }

        compiled = new CompiledMathExpression(postfix);
        return true;
    }

    /// <summary>
    /// A number is a run of digits and dots parsed with the invariant culture, so "1.2.3" is
    /// rejected and a comma is never a decimal mark. Exponent notation splits apart: "1e3" becomes
    /// 1 followed by the word "e3", which is later rejected as an unsupported function.
    /// </summary>
    private static bool TryTokenize(string expression, out List<Token> tokens, out string error)
    {
        tokens = new List<Token>(128);
        error = string.Empty;

        int index = 0;
        while (index < expression.Length)
        {
            char c = expression[index];
            if (char.IsWhiteSpace(c))
            {
                index++;
                continue;
            }

            if (char.IsDigit(c) || c == '.')
            {
                int start = index;
                index++;
                while (index < expression.Length && (char.IsDigit(expression[index]) || expression[index] == '.'))
                {
                    index++;
                }

                string slice = expression.Substring(start, index - start);
                if (!float.TryParse(slice, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
                {
                    error = $"Invalid number '{slice}'.";
                    return false;
                }

                tokens.Add(new Token(TokenType.Number, slice, number));
                continue;
            }

            if (char.IsLetter(c) || c == '_')
            {
                int start = index;
                index++;
                while (index < expression.Length && (char.IsLetterOrDigit(expression[index]) || expression[index] == '_'))
                {
                    index++;
                }

                // Words are lowercased, so "X" and "SIN" are accepted. Any word other than x, y,
                // t, pi or e becomes a Function token, and only TryBuildRpn checks whether it is
                // supported.
                string word = expression.Substring(start, index - start).ToLowerInvariant();
                switch (word)
                {
                    case "x":
                    case "y":
                    case "t":
                        tokens.Add(new Token(TokenType.Variable, word));
                        break;
                    case "pi":
                        tokens.Add(new Token(TokenType.Number, word, Mathf.PI));
                        break;
                    case "e":
                        // Euler's number, about 2.718.
                        tokens.Add(new Token(TokenType.Number, word, Mathf.Exp(1f)));
                        break;
                    default:
                        tokens.Add(new Token(TokenType.Function, word));
                        break;
                }

                continue;
            }

            switch (c)
            {
                case '+':
                case '-':
                case '*':
                case '/':
                case '^':
                    tokens.Add(new Token(TokenType.Operator, c.ToString()));
                    index++;
                    break;
                case '(':
                    tokens.Add(new Token(TokenType.LeftParen, "("));
                    index++;
                    break;
                case ')':
                    tokens.Add(new Token(TokenType.RightParen, ")"));
                    index++;
                    break;
                case ',':
                    tokens.Add(new Token(TokenType.Comma, ","));
                    index++;
                    break;
                default:
                    error = $"Unsupported character '{c}'.";
                    return false;
            }
        }

        if (tokens.Count == 0)
        {
            error = "Equation has no parseable tokens.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Inserts "*" wherever a token that ends a value is followed by one that starts a value: "2x"
    /// becomes 2*x, "2(x+1)" becomes 2*(x+1), ")(" becomes ")*(" and "x sin(t)" becomes x*sin(t). A
    /// function name is never treated as ending a value, so "sin(" is left alone. i++ skips the
    /// inserted operator, and tokens.Count grows with each insert, so the loop still reaches the
    /// last pair.
    /// </summary>
    private static void InsertImplicitMultiplication(List<Token> tokens)
    {
        static bool CanEndValue(TokenType type) =>
            type == TokenType.Number || type == TokenType.Variable || type == TokenType.RightParen;

        static bool CanBeginValue(TokenType type) =>
            type == TokenType.Number || type == TokenType.Variable || type == TokenType.LeftParen || type == TokenType.Function;

        for (int i = 0; i < tokens.Count - 1; i++)
        {
            Token left = tokens[i];
            Token right = tokens[i + 1];

            if (CanEndValue(left.Type) && CanBeginValue(right.Type))
            {
                tokens.Insert(i + 1, new Token(TokenType.Operator, "*"));
                i++;
            }
        }
    }

    /// <summary>
    /// Builds postfix with the shunting-yard method. Numbers and variables go straight to the
    /// output, while operators, "(" and function names wait on a stack until precedence or a
    /// closing parenthesis releases them.
    /// </summary>
    private static bool TryBuildRpn(List<Token> tokens, out List<RpnToken> output, out string error)
    {
        output = new List<RpnToken>(tokens.Count * 2);
        error = string.Empty;
        var operators = new Stack<Token>();
        Token previous = default;
        bool hasPrevious = false;

        for (int i = 0; i < tokens.Count; i++)
        {
            Token token = tokens[i];
            switch (token.Type)
            {
                case TokenType.Number:
                case TokenType.Variable:
                    output.Add(new RpnToken(token.Type, token.Text, token.Number));
                    break;
                case TokenType.Function:
                    if (!SupportedFunctions.Contains(token.Text))
                    {
                        error = $"Unsupported function '{token.Text}'.";
                        return false;
                    }

                    operators.Push(token);
                    break;
                // A comma moves operators to the output back to the nearest "(" but does not count
                // arguments. Every supported function takes one value, so "sin(1,2)" compiles to 1
                // 2 sin, which leaves two values and fails the operand check.
                case TokenType.Comma:
                    while (operators.Count > 0 && operators.Peek().Type != TokenType.LeftParen)
                    {
                        Token op = operators.Pop();
                        output.Add(new RpnToken(op.Type, op.Text, op.Number));
                    }

                    if (operators.Count == 0 || operators.Peek().Type != TokenType.LeftParen)
                    {
                        error = "Unexpected function argument separator.";
                        return false;
                    }

                    break;
                case TokenType.Operator:
                    string currentOp = token.Text;
                    // A minus is unary at the start or after an operator, "(" or comma. In "-x^2",
                    // ^ (precedence 5) does not pop neg (4), giving x 2 ^ neg, which is -(x^2). In
                    // "2^-x" it gives 2 x neg ^.
                    if (currentOp == "-" &&
                        (!hasPrevious ||
                         previous.Type == TokenType.Operator ||
                         previous.Type == TokenType.LeftParen ||
                         previous.Type == TokenType.Comma))
                    {
                        currentOp = "neg";
                    }

                    // neg never pops anything, because its operand has not been read yet. A binary
                    // operator pops operators of higher precedence, and of equal precedence unless
                    // it is right-associative. So "8-3-2" gives 8 3 - 2 -, which is 3, while
                    // "2^3^2" gives 2 3 2 ^ ^, which is 2^9.
                    while (currentOp != "neg" && operators.Count > 0 && operators.Peek().Type == TokenType.Operator)
                    {
                        string stackOp = operators.Peek().Text;
                        bool shouldPop = IsRightAssociative(currentOp)
                            ? Precedence(currentOp) < Precedence(stackOp)
                            : Precedence(currentOp) <= Precedence(stackOp);

                        if (!shouldPop)
                        {
                            break;
                        }

                        Token op = operators.Pop();
                        output.Add(new RpnToken(TokenType.Operator, op.Text));
                    }

                    operators.Push(new Token(TokenType.Operator, currentOp));
                    break;
                case TokenType.LeftParen:
                    operators.Push(token);
                    break;
                // Operators go to the output until the matching "(". If a function name sits
                // beneath that "(", it follows them out, so "sin(x+1)" becomes x 1 + sin.
                case TokenType.RightParen:
                    bool foundLeftParen = false;
                    while (operators.Count > 0)
                    {
                        Token top = operators.Pop();
                        if (top.Type == TokenType.LeftParen)
                        {
                            foundLeftParen = true;
                            break;
                        }

                        output.Add(new RpnToken(top.Type, top.Text, top.Number));
                    }

                    if (!foundLeftParen)
                    {
                        error = "Mismatched closing parenthesis.";
                        return false;
                    }

                    if (operators.Count > 0 && operators.Peek().Type == TokenType.Function)
                    {
                        Token fn = operators.Pop();
                        output.Add(new RpnToken(TokenType.Function, fn.Text));
                    }

                    break;
            }

            previous = token;
            hasPrevious = true;
        }

        // A "(" still on the stack here was never closed, so the expression is rejected.
        while (operators.Count > 0)
        {
            Token op = operators.Pop();
            if (op.Type == TokenType.LeftParen || op.Type == TokenType.RightParen)
            {
                error = "Mismatched parenthesis.";
                return false;
            }

            output.Add(new RpnToken(op.Type, op.Text, op.Number));
        }

        if (output.Count == 0)
        {
            error = "Equation reduced to an empty expression.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// neg binds tighter than * and / but looser than ^. The fallback value 1 is below every listed
    /// operator.
    /// </summary>
    private static int Precedence(string op)
    {
        return op switch
        {
            "^" => 5,
            "neg" => 4,
            "*" or "/" => 3,
            "+" or "-" => 2,
            _ => 1
        };
    }

    private static bool IsRightAssociative(string op)
    {
        return op == "^";
    }

    /// <summary>
    /// Tracks stack depth without computing values. Operands add one, functions and neg need at
    /// least one and leave the depth unchanged, and binary operators need two and remove one. The
    /// expression is valid only if exactly one value remains: "3+" gives 3 +, where + sees depth 1
    /// and fails.
    /// </summary>
    private static bool HasValidOperandCount(List<RpnToken> rpn)
    {
        int depth = 0;
        foreach (RpnToken token in rpn)
        {
            if (token.Type == TokenType.Number || token.Type == TokenType.Variable)
            {
                depth++;
            }
            else if (token.Type == TokenType.Function || (token.Type == TokenType.Operator && token.Text == "neg"))
            {
                if (depth < 1)
                {
                    return false;
                }
            }
            else if (token.Type == TokenType.Operator)
            {
                if (depth < 2)
                {
                    return false;
                }

                depth--;
            }
        }

        return depth == 1;
    }
}
