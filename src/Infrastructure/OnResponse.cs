/*
 * Completion callbacks: an untyped one for downloads, and a typed one that carries the loaded
 * resource.
 */
using ZENRIVAN.Common.Responses;

namespace ZENRIVAN.ResourceSystem.Infrastructure
{
    public delegate void OnResponse(SimpleResponse response);
	public delegate void OnResponse<TResourceType>(ObjectResponse<TResourceType> response);
}
