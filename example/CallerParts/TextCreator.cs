/*
 * Decodes downloaded bytes as UTF-8 into a string; Program registers it as the creator for string
 * resources.
 */
using System.Text;
using ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider.Infrastructure;

namespace ZENRIVAN.ResourceSystem.Example.CallerParts
{
    /// <summary>
    /// Bytes to a UTF-8 text.
    /// </summary>
    public class TextCreator : IResourceCreator
    {
        public object Create(byte[] data)
        {
            return Encoding.UTF8.GetString(data);
        }
    }
}
