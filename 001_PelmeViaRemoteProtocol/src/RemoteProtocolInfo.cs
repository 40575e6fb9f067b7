/*
 * Shared protocol constants: version numbers, the 20 MiB frame limit used by the secure channel,
 * and a 128 KiB file chunk size.
 */
namespace PelmeVia.Remote.Protocol
{
    public static class RemoteProtocolInfo
    {
        public const int Version = 1;
        public const int GatewayProtocolVersion = 2;
        public const int MaximumEncryptedFrameBytes = 20 * 1024 * 1024;
        public const int FileChunkBytes = 128 * 1024;
    }
}
