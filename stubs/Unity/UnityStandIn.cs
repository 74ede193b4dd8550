// Stand-in for the Unity engine (not Unity): the types, members and behaviour that src/ uses, written from its callers.
namespace UnityEngine
{
}
