/*
 * Chooses whether a load may download. ResourceLoader refuses downloads only in Offline mode.
 */
namespace ZENRIVAN.ResourceSystem.Common
{
    public enum LoadMode
    {
        Default,
        Online,
        Offline
    }
}
