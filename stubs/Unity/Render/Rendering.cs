// Stand-in for Unity's UnityEngine.Rendering enums (not Unity), with Unity's numeric values.
namespace UnityEngine.Rendering
{
    /// <summary>
    /// These enums declare only some of Unity's members.
    /// </summary>
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }

    public enum CompareFunction
    {
        Disabled = 0,
        LessEqual = 4,
        Always = 8
    }

    public enum RenderQueue
    {
        Geometry = 2000,
        Transparent = 3000
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }
}
