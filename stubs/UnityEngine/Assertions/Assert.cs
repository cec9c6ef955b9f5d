// Unity stand-in: not the Unity engine. src/ names this namespace in a using directive but calls
// none of its members.
namespace UnityEngine.Assertions
{
    public static class Assert
    {
    }
}
