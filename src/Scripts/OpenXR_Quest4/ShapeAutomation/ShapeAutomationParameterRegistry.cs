/*
 * An immutable description of one automatable parameter: its range, value kind, update and export
 * policies, and an optional shape filter. The constructor cleans up its inputs. It requires an id,
 * uses the id when no display name is given, raises the max to the min when it is lower, and
 * clamps and coerces the default. Availability checks the implemented flag first and the shape
 * filter second.
 */
using System;
using System.Linq;
using UnityEngine;

public sealed class ShapeAutomationParameterDefinition
{
    /// <summary>
    /// When this is null, every shape counts as supported, as long as the parameter is implemented.
    /// </summary>
    private readonly Func<Shape4D.Shape4DType, bool> supportPredicate;

    public readonly string id;
    public readonly string displayName;
    public readonly ShapeAutomationParameterGroup group;
    public readonly ShapeAutomationValueKind valueKind;
    public readonly float minValue;
    public readonly float maxValue;
    public readonly float defaultValue;
    public readonly ShapeAutomationUpdatePolicy updatePolicy;
    public readonly ShapeAutomationExportSupport exportSupport;
    public readonly bool supportsCurves;
    public readonly bool currentlyImplemented;
    public readonly string description;

    public ShapeAutomationParameterDefinition(
        string id,
        string displayName,
        ShapeAutomationParameterGroup group,
        ShapeAutomationValueKind valueKind,
        float minValue,
        float maxValue,
        float defaultValue,
        ShapeAutomationUpdatePolicy updatePolicy,
        ShapeAutomationExportSupport exportSupport,
        bool supportsCurves,
        bool currentlyImplemented,
        string description,
        Func<Shape4D.Shape4DType, bool> supportPredicate = null)
    {
        this.id = string.IsNullOrWhiteSpace(id) ? throw new ArgumentException("Parameter id is required.", nameof(id)) : id;
        this.displayName = string.IsNullOrWhiteSpace(displayName) ? id : displayName;
        this.group = group;
        this.valueKind = valueKind;
        this.minValue = minValue;
        // With min 5 and max 2, max becomes 5, so the range collapses to that single value instead
        // of being inverted.
        this.maxValue = Mathf.Max(minValue, maxValue);
        // Coerce reads valueKind, minValue and maxValue, so those must be assigned before this
        // line. For an Integer kind in the range 0..10, a default of 2.6 is stored as 3.
        this.defaultValue = Coerce(Mathf.Clamp(defaultValue, this.minValue, this.maxValue));
        this.updatePolicy = updatePolicy;
        this.exportSupport = exportSupport;
        this.supportsCurves = supportsCurves;
        this.currentlyImplemented = currentlyImplemented;
        this.description = description ?? string.Empty;
        this.supportPredicate = supportPredicate;
    }

    public bool SupportsShape(Shape4D.Shape4DType shape)
    {
        return currentlyImplemented && (supportPredicate == null || supportPredicate(shape));
    }

    public ShapeAutomationParameterAvailability GetAvailability(Shape4D.Shape4DType shape)
    {
        // The implemented flag is checked first, so an unimplemented parameter reports
        // FutureRendererRequired, never ShapeNotSupported.
        if (!currentlyImplemented)
            return ShapeAutomationParameterAvailability.FutureRendererRequired;
        if (!SupportsShape(shape))
            return ShapeAutomationParameterAvailability.ShapeNotSupported;
        return ShapeAutomationParameterAvailability.Available;
    }

    /// <summary>
    /// The value is clamped before the kind rules apply. Bool splits at 0.5, so 0.49 gives 0 and
    /// 0.5 gives 1. Integer, Enum and Discrete round with Mathf.Round, which sends .5 to the even
    /// number, so 2.5 gives 2. Other kinds return the clamped value.
    /// </summary>
    public float Coerce(float value)
    {
        float clamped = Mathf.Clamp(value, minValue, maxValue);
        switch (valueKind)
        {
            case ShapeAutomationValueKind.Bool:
                return clamped >= 0.5f ? 1f : 0f;
            case ShapeAutomationValueKind.Integer:
            case ShapeAutomationValueKind.Enum:
            case ShapeAutomationValueKind.Discrete:
                return Mathf.Round(clamped);
            default:
                return clamped;
        }
    }
}
