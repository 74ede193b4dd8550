/// <summary>
/// Immutable record tying a topology id and family name to a CoxeterWythoffSupportRoute4D, an
/// active-node array and a group element count; the array is stored as passed, not copied.
/// </summary>
public readonly struct CoxeterWythoffSupportProfile4D
{
    public readonly string topologyId;
    public readonly string familyName;
    public readonly CoxeterWythoffSupportRoute4D route;
    public readonly int[] activeNodes;
    public readonly int groupElementCount;

    public CoxeterWythoffSupportProfile4D(
        string topologyId,
        string familyName,
        CoxeterWythoffSupportRoute4D route,
        int[] activeNodes,
        int groupElementCount)
    {
        this.topologyId = topologyId;
        this.familyName = familyName;
        this.route = route;
        this.activeNodes = activeNodes;
        this.groupElementCount = groupElementCount;
    }
}
