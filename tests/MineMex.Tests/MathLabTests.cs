using Xunit;

public class MathLabTests
{
    [Fact]
    public void TypedSurfaceExpressionCompilesEvaluatesAndMalformedOnesAreRefused()
    {
        Assert.True(MathExpressionCompiler.TryCompile("x^2 - 2y + sqrt(abs(x*y)) + sin(pi*t)", out var surface, out string error), error);
        Assert.Equal(9f - 4f + 2.4494898f, surface.Evaluate(3f, 2f, 0f), 4);
        Assert.Equal(1f + 2f + 1f + 1f, surface.Evaluate(-1f, -1f, 0.5f), 4);

        Assert.False(MathExpressionCompiler.TryCompile("sin(x + 1", out _, out error));
        Assert.Contains("parenthesis", error);
        Assert.False(MathExpressionCompiler.TryCompile("foo(x) + y", out _, out error));
        Assert.Contains("foo", error);
        Assert.False(MathExpressionCompiler.TryCompile("x = y", out _, out _));
    }
}
