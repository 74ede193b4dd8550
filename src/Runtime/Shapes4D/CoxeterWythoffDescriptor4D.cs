/// <summary>
/// Settable data for one Coxeter/Wythoff shape: labels, runtime shape (Custom by default), Coxeter
/// matrix, active nodes and scale (1 by default), with no validation.
/// </summary>
public sealed class CoxeterWythoffDescriptor4D
{
    public string Name { get; set; }
    public string TopologyId { get; set; }
    public string Schlafli { get; set; }
    public Shape4D.Shape4DType RuntimeShape { get; set; } = Shape4D.Shape4DType.Custom;
    public int[,] CoxeterMatrix { get; set; }
    public int[] ActiveNodes { get; set; }
    public float Scale { get; set; } = 1f;
}
