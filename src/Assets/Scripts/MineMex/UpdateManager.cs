/*
 * Data shapes for a release query and for the outcome of an update check. The two Serializable
 * classes hold the response as fields, with one platform entry per build in the platforms array.
 * The third class is a plain, non-serializable result that gathers the current version, the chosen
 * platform's file details and a user-facing message.
 */
using System;

namespace MineMex
{
    /// <summary>
    /// Field names double as the JSON keys when filled by Unity's field-based serializer, so
    /// renaming a field stops it from being read.
    /// </summary>
    [Serializable]
    public sealed class SelbeDexLatestReleaseResponse
    {
        public bool success;
        public string product;
        public string productId;
        public string publisher;
        public string latestVersion;
        public string releaseTag;
        public string publishedAt;
        public string updatePageUrl;
        public string supportUrl;
        /// <summary>
        /// The array holds one entry per platform build and may be null if the response omits it.
        /// </summary>
        public SelbeDexPlatformRelease[] platforms;
        public string error;
        public string message;
    }

    [Serializable]
    public sealed class SelbeDexPlatformRelease
    {
        public string id;
        public string title;
        public string platform;
        public bool available;
        public string latestVersion;
        public string releaseTag;
        public string publishedAt;
        public string fileName;
        /// <summary>
        /// sizeBytes is the numeric size and size is a separate string form of it; nothing here
        /// keeps the two in sync.
        /// </summary>
        public long sizeBytes;
        public string size;
        public string sha256;
        public string downloadUrl;
        public string installBehavior;
        public string error;
    }

    /// <summary>
    /// Unlike the two classes above, this one is not marked Serializable, so Unity's serializers
    /// will not store or fill it.
    /// </summary>
    public sealed class SelbeDexUpdateCheckResult
    {
        public bool success;
        public bool updateAvailable;
        public bool canCompareVersion;
        public bool storeManagedUpdates;
        public string distributionChannel;
        public string currentVersion;
        public string latestVersion;
        public string releaseTag;
        public string platformId;
        public string platformLabel;
        public string fileName;
        public string size;
        public string sha256;
        public string downloadUrl;
        public string updatePageUrl;
        public string installBehavior;
        public string message;
    }
}
