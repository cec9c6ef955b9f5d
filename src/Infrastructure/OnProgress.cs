/*
 * Progress callback. ResourceLoader scales and averages it as a fraction from 0 to 1.
 */
namespace ZENRIVAN.ResourceSystem.Infrastructure
{
    public delegate void OnProgress(float progress);
}
