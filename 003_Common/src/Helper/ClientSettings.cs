using System;

namespace Common.Helper
{
    public static class ClientSettings
    {
        /// <summary>
        /// Edge lengths in pixels of the square that profile pictures and sent pictures are scaled into.
        /// </summary>
        public const uint ContactThumbnailSize = 180;
        public const uint SendFileSize = 800;

        public static readonly DateTime AboutDate = new DateTime(2026, 8, 1);
    }
}
