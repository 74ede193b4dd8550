/*
 * Turns raw recognized text, possibly written in LaTeX, into a compact expression string.
 * NormalizeToExpression first picks the most equation-like line through ExtractCandidateEquation.
 * It then maps Unicode symbols and LaTeX commands to plain operators and names, and rewrites \frac
 * groups through ExpandFractions and TryReadGrouped. Finally it keeps only the right-hand side of
 * the last equals sign, trims trailing punctuation and removes spaces. Every member is static, and
 * the only shared state is the read-only replacement table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class EquationTextNormalizer
{
    /// <summary>
    /// Each key is applied with a plain string Replace. \frac is not listed, so it survives with
    /// its braces for ExpandFractions.
    /// </summary>
    private static readonly Dictionary<string, string> LatexReplacements =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "\\sin", "sin" },
            { "\\cos", "cos" },
            { "\\tan", "tan" },
            { "\\asin", "asin" },
            { "\\acos", "acos" },
            { "\\atan", "atan" },
            { "\\sinh", "sinh" },
            { "\\cosh", "cosh" },
            { "\\tanh", "tanh" },
            { "\\sqrt", "sqrt" },
            { "\\exp", "exp" },
            { "\\ln", "ln" },
            { "\\log", "log" },
            { "\\pi", "pi" },
            { "\\cdot", "*" },
            { "\\times", "*" },
            { "\\div", "/" },
            { "\\left", "" },
            { "\\right", "" },
            { "\\operatorname", "" },
            { "\\,", "" },
            { "\\!", "" },
        };

    /// <summary>
    /// Scores each trimmed line as its length plus bonuses: 40 for '=', 24 for x, y or z, and 16
    /// for a backslash. For example, "Solve:" scores 6 while "z = x^2" scores 7+40+24 = 71.
    /// </summary>
    public static string ExtractCandidateEquation(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText)) return string.Empty;

        // Mapping "\r" to "\n" yields empty lines for CRLF text, and the length check below skips
        // them.
        string[] lines = rawText.Replace("\r", "\n").Split('\n');
        string best = string.Empty;
        int bestScore = int.MinValue;

        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length < 2) continue;

            int score = line.Length;
            if (line.IndexOf('=') >= 0) score += 40;
            if (line.IndexOf('x') >= 0 || line.IndexOf('y') >= 0 || line.IndexOf('z') >= 0) score += 24;
            if (line.IndexOf('\\') >= 0) score += 16;

            // The comparison is strict, so among tied lines the earliest one wins.
            if (score > bestScore)
            {
                bestScore = score;
                best = line;
            }
        }

        // If every line is shorter than two characters, the whole trimmed input is returned
        // instead.
        return string.IsNullOrWhiteSpace(best) ? rawText.Trim() : best;
    }

    public static string NormalizeToExpression(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText)) return string.Empty;

        string source = ExtractCandidateEquation(rawText);
        if (string.IsNullOrWhiteSpace(source)) return string.Empty;

        // Maps Unicode minus and dash variants, multiplication dots, the division sign and π to
        // ASCII forms.
        source = source.Replace("$", string.Empty);
        source = source.Replace("−", "-").Replace("–", "-").Replace("—", "-");
        source = source.Replace("×", "*").Replace("·", "*").Replace("⋅", "*").Replace("∙", "*");
        source = source.Replace("÷", "/");
        source = source.Replace("π", "pi");

        foreach (KeyValuePair<string, string> pair in LatexReplacements)
        {
            source = source.Replace(pair.Key, pair.Value);
        }

        // Runs after the table has removed \left and \right, and before the remaining braces
        // become parentheses.
        source = ExpandFractions(source);
        source = source.Replace("{", "(").Replace("}", ")");

        // For "z = x^2 + y^2." this keeps " x^2 + y^2.", and the noise strip and space removal
        // then give "x^2+y^2". A trailing '=' is not split here; StripTrailingNoise removes it
        // instead.
        int equalsIndex = source.LastIndexOf('=');
        if (equalsIndex >= 0 && equalsIndex < source.Length - 1)
        {
            source = source.Substring(equalsIndex + 1);
        }

        source = StripTrailingNoise(source);
        source = source.Trim();

        // Handles a leftover "z=" prefix, e.g. "z=x=" stays whole above, becomes "z=x" after
        // stripping, and ends as "x".
        if (source.StartsWith("z", StringComparison.OrdinalIgnoreCase) &&
            source.Length > 1 &&
            source[1] == '=')
        {
            source = source.Substring(2);
        }

        return source.Replace(" ", string.Empty);
    }

    /// <summary>
    /// Walks back from the end to the last letter, digit, ')' or ']' and cuts everything after it.
    /// The result is empty if no such character exists.
    /// </summary>
    private static string StripTrailingNoise(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;

        int idx = value.Length - 1;
        while (idx >= 0)
        {
            char ch = value[idx];
            if (char.IsLetterOrDigit(ch) || ch == ')' || ch == ']')
            {
                break;
            }

            idx--;
        }

        return idx >= 0 ? value.Substring(0, idx + 1) : string.Empty;
    }

    private static string ExpandFractions(string source)
    {
        if (string.IsNullOrWhiteSpace(source)) return string.Empty;

        int guard = 0;
        string result = source;

        // Caps the work at 64 passes. Nested fractions surface in the numerator or denominator
        // text and are expanded on later passes.
        while (guard++ < 64)
        {
            int fracIndex = result.IndexOf("\\frac", StringComparison.Ordinal);
            if (fracIndex < 0) break;

            int cursor = fracIndex + "\\frac".Length;

            if (!TryReadGrouped(result, cursor, out string numerator, out int numeratorEnd))
            {
                // On a failed read only the keyword is removed, so the next pass moves on to
                // another \frac.
                result = result.Remove(fracIndex, "\\frac".Length);
                continue;
            }

            if (!TryReadGrouped(result, numeratorEnd, out string denominator, out int replacementEnd))
            {
                result = result.Remove(fracIndex, "\\frac".Length);
                continue;
            }

            // "\frac{1}{x}" becomes "((1)/(x))".
            string replacement = "((" + numerator + ")/(" + denominator + "))";
            result = result.Substring(0, fracIndex) + replacement + result.Substring(replacementEnd);
        }

        return result;
    }

    /// <summary>
    /// Skips whitespace, then reads one bracketed group and reports the index just after its
    /// closing bracket.
    /// </summary>
    private static bool TryReadGrouped(string input, int startIndex, out string content, out int nextIndex)
    {
        content = string.Empty;
        nextIndex = startIndex;

        int cursor = startIndex;
        while (cursor < input.Length && char.IsWhiteSpace(input[cursor]))
        {
            cursor++;
        }

        if (cursor >= input.Length) return false;

        char open = input[cursor];
        char close = open switch
        {
            '(' => ')',
            '[' => ']',
            '{' => '}',
            _ => '\0',
        };

        // Without an opening bracket, the content is one character: "\frac12" gives "1" and "2". A
        // '}' here yields empty content and false.
        if (close == '\0')
        {
            int wordStart = cursor;
            if (input[wordStart] != '}')
            {
                wordStart++;
            }

            content = input.Substring(cursor, wordStart - cursor);
            nextIndex = wordStart;
            return content.Length > 0;
        }

        cursor++;
        // Depth counts only the same bracket kind as the opener, and inner brackets are kept in
        // the content.
        int depth = 1;
        StringBuilder builder = new StringBuilder();

        while (cursor < input.Length)
        {
            char c = input[cursor];
            if (c == open)
            {
                depth++;
                builder.Append(c);
            }
            else if (c == close)
            {
                depth--;
                if (depth == 0)
                {
                    nextIndex = cursor + 1;
                    content = builder.ToString();
                    return true;
                }

                builder.Append(c);
            }
            else
            {
                builder.Append(c);
            }

            cursor++;
        }

        // An unmatched group returns false, and the caller then drops that \frac keyword.
        Debug.LogWarning("EquationTextNormalizer: unmatched grouped expression while expanding fraction.");
        return false;
    }
}
