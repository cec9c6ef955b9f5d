using ZENRIVAN.Common.Responses;

namespace ZENRIVAN.ResourceSystem.Infrastructure
{
    /// <summary>
    /// One running load that hands its progress and its result on to every listener.
    /// </summary>
    public abstract class LoadingRequest<TResourceType>
    {
        public event OnProgress ProgressChanged;
        public event OnResponse<TResourceType> LoadComplete;

        public void OnProgressChanged(float progress)
        {
            ProgressChanged?.Invoke(progress);
        }

        public void OnLoadComplete(ObjectResponse<TResourceType> response)
        {
            LoadComplete?.Invoke(response);
        }
    }
}
