/*
 * Provider base class; ResourceSystem stays null until the system calls Bind on it.
 */
namespace ZENRIVAN.ResourceSystem.Infrastructure
{
    public abstract class ResourceProvider
    {
        public ResourceSystem ResourceSystem { get; private set; }
        
        internal void Bind(ResourceSystem resourceSystem)
        {
            ResourceSystem = resourceSystem;
        }
    }
}
