/*
 * Holds a fixed, in-memory catalog of 33 math surface presets grouped by course id, plus the order
 * in which courses are listed. Each preset pairs display text with a formula string in x and y,
 * and some formulas also use t. Callers read the course list, then count or collect one course's
 * presets. Both lookups scan the whole preset array with the same case-sensitive, exact id match,
 * so a count and a collected list for the same id always agree.
 */
using System;
using System.Collections.Generic;

public static class MathCoursePresetCatalog
{
    /// <summary>
    /// An immutable value type: every field is readonly and set only by the constructor, so a
    /// preset copied into a caller's list cannot be changed through that copy.
    /// </summary>
    public readonly struct CoursePreset
    {
        public readonly string CourseId;
        public readonly string CourseName;
        public readonly string Title;
        public readonly string ProblemPrompt;
        /// <summary>
        /// Formula text written with ^ for powers and named functions such as sin, abs, sqrt and
        /// exp; it is stored as given and not checked here.
        /// </summary>
        public readonly string Expression;

        public CoursePreset(
            string courseId,
            string courseName,
            string title,
            string problemPrompt,
            string expression)
        {
            CourseId = courseId;
            CourseName = courseName;
            Title = title;
            ProblemPrompt = problemPrompt;
            Expression = expression;
        }
    }

    /// <summary>
    /// Each CourseId used in Presets appears here exactly once, and Presets lists the courses in
    /// this same order.
    /// </summary>
    private static readonly string[] CourseOrder =
    {
        "alg1",
        "alg2",
        "trig",
        "calc1",
        "calc2",
        "calc3",
        "real",
        "complex"
    };

    /// <summary>
    /// A course's entries sit next to each other, and lookups return them in this order. Several
    /// denominators add a small constant so the origin stays finite; for example, x/(x^2+y^2+0.05)
    /// at (0,0) gives 0/0.05 = 0. Identical formulas under different courses, such as x^2+y^2 in
    /// calc1 and calc3, are kept as separate entries.
    /// </summary>
    private static readonly CoursePreset[] Presets =
    {
        new CoursePreset("alg1", "Algebra I", "Linear Model Plane", "Model a linear relationship from slope/intercept data.", "2*x-3*y+1"),
        new CoursePreset("alg1", "Algebra I", "Absolute Value Distance", "Graph a Manhattan-style absolute value objective.", "abs(x)+abs(y)"),
        new CoursePreset("alg1", "Algebra I", "System Residual Surface", "Visualize mismatch between two linear equations.", "abs((2*x+1)-(-y+3))"),
        new CoursePreset("alg1", "Algebra I", "Symmetric Abs Combination", "Use absolute value identities to compare quadrants.", "0.5*(abs(x+y)+abs(x-y))"),

        new CoursePreset("alg2", "Algebra II", "Vertex Form Quadratic", "Shifted quadratic bowl in vertex form.", "(x-1)^2+(y+2)^2-3"),
        new CoursePreset("alg2", "Algebra II", "Difference of Squares", "Classic conic-family difference of squares.", "x^2-y^2"),
        new CoursePreset("alg2", "Algebra II", "Rational Asymptote Model", "Rational function with denominator growth.", "(x^2-1)/(x^2+y^2+1)"),
        new CoursePreset("alg2", "Algebra II", "Exponential Growth/Decay", "Contrast growth in x vs decay in y.", "exp(0.3*x)-exp(-0.3*y)"),

        new CoursePreset("trig", "Trigonometry", "Sum of Sin/Cos Waves", "Basic trig sum from introductory identities.", "sin(x)+cos(y)"),
        new CoursePreset("trig", "Trigonometry", "Frequency Mix Surface", "Combine different frequencies in x and y.", "sin(2*x)*cos(3*y)"),
        new CoursePreset("trig", "Trigonometry", "Phase Shift with Time", "Track phase drift using the t variable.", "sin(x+0.7*t)+cos(y-0.4*t)"),
        new CoursePreset("trig", "Trigonometry", "Tangent Composite", "Practice tangent behavior with bounded modulation.", "tan(0.3*x)*cos(0.4*y)"),

        new CoursePreset("calc1", "Calculus I", "Sinc-Style Limit Ridge", "Limit-style behavior near x=0.", "sin(x)/(x+0.001)"),
        new CoursePreset("calc1", "Calculus I", "Secant Approximation", "Finite-difference secant approximation of x^3.", "((x+0.2)^3-x^3)/0.2+0.3*y"),
        new CoursePreset("calc1", "Calculus I", "Optimization Bowl", "Single global minimum example.", "x^2+y^2"),
        new CoursePreset("calc1", "Calculus I", "Derivative Magnitude Proxy", "Magnitude-style derivative practice target.", "abs(3*x^2-2*y)"),

        new CoursePreset("calc2", "Calculus II", "Gaussian Integrand", "Canonical double-integral bell integrand.", "exp(-(x^2+y^2))"),
        new CoursePreset("calc2", "Calculus II", "Oscillatory Integrand", "Oscillatory numerator with decaying denominator.", "sin(x*y)/(1+x^2+y^2)"),
        new CoursePreset("calc2", "Calculus II", "Radial Bump", "Polar-coordinate style radial expression.", "sqrt(x^2+y^2)*exp(-0.6*(x^2+y^2))"),
        new CoursePreset("calc2", "Calculus II", "Partial Fourier Surface", "Finite trigonometric series approximation.", "sin(x)+0.5*sin(2*x)+0.25*sin(4*x)+0.3*cos(y)"),

        new CoursePreset("calc3", "Calculus III", "Paraboloid", "Standard multivariable quadratic surface.", "x^2+y^2"),
        new CoursePreset("calc3", "Calculus III", "Saddle", "Mixed-curvature critical point example.", "x^2-y^2"),
        new CoursePreset("calc3", "Calculus III", "Mixed Partial Field", "Cross-term field with radial damping.", "x*y*exp(-0.1*(x^2+y^2))"),
        new CoursePreset("calc3", "Calculus III", "Potential Function Sample", "Potential-like scalar field for gradient intuition.", "sin(x)+y^2+0.4*x*y"),

        new CoursePreset("real", "Real Analysis", "Sequence-Dependent Uniform Bound", "Sequence-index behavior via t parameter.", "sin((t+1)*x)/(t+1)+cos(y)/(t+1)"),
        new CoursePreset("real", "Real Analysis", "Nondifferentiable Cusp", "Continuity without differentiability at the origin.", "abs(x)+abs(y)"),
        new CoursePreset("real", "Real Analysis", "Holder-Type Growth", "Sublinear growth from fractional exponents.", "sqrt(abs(x))+sqrt(abs(y))"),
        new CoursePreset("real", "Real Analysis", "Bounded Variation Style", "Bounded trigonometric variation mix.", "abs(sin(x))+abs(cos(y))"),

        new CoursePreset("complex", "Complex Analysis", "Re(z^2)", "Real part of (x+iy)^2.", "x^2-y^2"),
        new CoursePreset("complex", "Complex Analysis", "Im(z^2)", "Imaginary part of (x+iy)^2.", "2*x*y"),
        new CoursePreset("complex", "Complex Analysis", "|z| Modulus", "Complex modulus magnitude surface.", "sqrt(x^2+y^2)"),
        new CoursePreset("complex", "Complex Analysis", "Re(1/z)", "Real part of reciprocal map.", "x/(x^2+y^2+0.05)"),
        new CoursePreset("complex", "Complex Analysis", "Im(1/z)", "Imaginary part of reciprocal map.", "-y/(x^2+y^2+0.05)")
    };

    /// <summary>
    /// Returns the backing array itself, typed as read-only, so no copy is made on each access.
    /// </summary>
    public static IReadOnlyList<string> Courses => CourseOrder;
    /// <summary>
    /// Currently 33: four presets in each of seven courses and five in "complex".
    /// </summary>
    public static int TotalPresetCount => Presets.Length;

    /// <summary>
    /// Returns 0 for an unknown id, a differently cased id such as "Alg1", or null, since no preset
    /// has a null id; "complex" returns 5.
    /// </summary>
    public static int CountForCourse(string courseId)
    {
        int count = 0;
        for (int i = 0; i < Presets.Length; i++)
        {
            if (string.Equals(Presets[i].CourseId, courseId))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Fills a list the caller owns, so one buffer can be reused across calls instead of allocating
    /// a new list each time. A null list is ignored without any error.
    /// </summary>
    public static void GetPresetsForCourse(string courseId, List<CoursePreset> output)
    {
        if (output == null)
        {
            return;
        }

        // Clearing first makes each call replace the previous results rather than append to them;
        // an unmatched id leaves the list empty.
        output.Clear();
        for (int i = 0; i < Presets.Length; i++)
        {
            CoursePreset preset = Presets[i];
            // Uses the same match as CountForCourse, so afterwards output.Count equals
            // CountForCourse(courseId).
            if (string.Equals(preset.CourseId, courseId))
            {
                output.Add(preset);
            }
        }
    }
}
