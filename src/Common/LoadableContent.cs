/*
 * Describes downloadable content by its URL and an expected hash, with a key supplied by
 * subclasses. Equality and hashing use only the URL, the hash and the exact runtime type.
 * ResourceLoader relies on this equality to merge requests for the same content.
 */
using System;
using ZENRIVAN.Common.Extensions;

namespace ZENRIVAN.ResourceSystem.Common
{
    public abstract class LoadableContent
    {
        public const string HashCodeParam = "hashCode";

        public abstract string GetKey();
        
        public string DownloadUrl { get; set; }
        public string HashCode { get; set; }

        protected LoadableContent(string downloadUrl, string hashCode)
        {
            DownloadUrl = downloadUrl;
            HashCode = hashCode;
        }

        /// <summary>
        /// Takes the hash from the URL parameter named by HashCodeParam, through GetUrlParam. The
        /// full URL, with that parameter still in it, becomes DownloadUrl. new Uri throws on a null
        /// or unparsable string.
        /// </summary>
        protected LoadableContent(string downloadUrlWithHashCode)
        {
            var uri = new Uri(downloadUrlWithHashCode);
            HashCode = uri.GetUrlParam(HashCodeParam);
            DownloadUrl = downloadUrlWithHashCode;
        }

        protected bool Equals(LoadableContent other)
        {
            return string.Equals(DownloadUrl, other.DownloadUrl) && string.Equals(HashCode, other.HashCode);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Instances of different subclasses never compare equal, even when their URL and hash
            // match.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((LoadableContent) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((DownloadUrl != null ? DownloadUrl.GetHashCode() : 0) * 397) ^ (HashCode != null ? HashCode.GetHashCode() : 0);
            }
        }
    }
}
