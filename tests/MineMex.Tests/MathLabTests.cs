using Xunit;

public class MathLabTests
{
    [Fact]
    public void TypedSurfaceExpressionCompilesEvaluatesAndMalformedOnesAreRefused()
    {
        // At (3, 2, 0): 9 - 4 + sqrt(6) + sin(0). At (-1, -1, 0.5): 1 + 2 + 1 + sin(pi/2).
        Assert.True(MathExpressionCompiler.TryCompile("x^2 - 2y + sqrt(abs(x*y)) + sin(pi*t)", out var surface, out string error), error);
        Assert.Equal(9f - 4f + 2.4494898f, surface.Evaluate(3f, 2f, 0f), 4);
        Assert.Equal(1f + 2f + 1f + 1f, surface.Evaluate(-1f, -1f, 0.5f), 4);

        // Unary minus binds below ^: -x^2 is -(x^2), and a power may have a negative exponent.
        Assert.True(MathExpressionCompiler.TryCompile("-x^2/4 + y * 2^-x", out surface, out error), error);
        // At (2, 3): -(4)/4 = -1, plus 3 * 2^-2 = 0.75.
        Assert.Equal(-1f + 3f * 0.25f, surface.Evaluate(2f, 3f, 0f), 4);

        Assert.False(MathExpressionCompiler.TryCompile("sin(x + 1", out _, out error));
        Assert.Contains("parenthesis", error);
        Assert.False(MathExpressionCompiler.TryCompile("foo(x) + y", out _, out error));
        Assert.Contains("foo", error);
        // The compiler takes a bare expression and refuses an equals sign. The normalizer below is
        // what strips "z =".
        Assert.False(MathExpressionCompiler.TryCompile("x = y", out _, out _));

        // A dangling operator or a second function argument is refused; tanh of a large value is 1, not an overflow.
        Assert.False(MathExpressionCompiler.TryCompile("x * y +", out _, out _));
        Assert.False(MathExpressionCompiler.TryCompile("sin(x, y)", out _, out _));
        Assert.True(MathExpressionCompiler.TryCompile("tanh(x)", out surface, out error), error);
        Assert.Equal(1f, surface.Evaluate(50f, 0f, 0f), 4);

        // An unbraced fraction argument is one character.
        Assert.Equal("((x)/(2))+y", EquationTextNormalizer.NormalizeToExpression("z = \\frac{x}2+y"));
    }
}
