/*
 * Request priority levels, ordered from Low to Critical.
 */
namespace ZENRIVAN.ResourceSystem.Infrastructure
{  
    public enum RequestPriority
    {
        Low,
        Medium,
        High,
        Critical
    }
}
