/*
 * Describes the package header. Its properties hold what the reader parses, and their BitSize
 * attributes give each field's byte count in the stream, from which the header length is computed.
 * The version checks here are used by both reader and builder.
 */
using System;

namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi
{
    public class FirmwarePackageImageHeader
    {
        public const int CommentaryLength = 1024;
        public const int ReservedLength = 56;
        public const int MinHeaderVersion = 1;
        private const int MaxHeaderVersion = 6;
        private const int NotExistingVersion = 2;
        public const int FirstFossaVersion = 6;

        /// <summary>
        /// The v6 group holds only PkgContentType, so version 6 keeps 56 - 4 = 52 reserved bytes.
        /// </summary>
        public static readonly int ReservedLengthV6 = ReservedLength - (int)BitSize.Calculate(typeof(FirmwarePackageImageHeader), new [] { "v6" });
        /// <summary>
        /// One null element selects every ungrouped field: 1136 bytes, the same for all versions.
        /// </summary>
        public static readonly uint HeaderLength = BitSize.Calculate(typeof(FirmwarePackageImageHeader), new string[1]);

        [BitSize(4)] public uint Version { get; set; }
        [BitSize(4)] public uint SystemID { get; set; }
        [BitSize(4)] public uint DianaMasks { get; set; }
        [BitSize(4)] public uint FelixMasks { get; set; }
        [BitSize(4)] public uint VersionFlags { get; set; }
        [BitSize(16)] public Version ImageVersion { get; set; }
        [BitSize(4)] public Version InterfaceVersion { get; set; }
        [BitSize(4)] public uint PayloadSize { get; set; }
        [BitSize(CommentaryLength)] public string Commentary { get; set; }
        [BitSize(4, "v6")] public uint PkgContentType { get; set; }
        [BitSize(4)] public FirmwarePackageImageType IncludedImages { get; set; }
        [BitSize(4)] public uint RFMask { get; set; }
        /// <summary>
        /// Sizes count stream bytes, not the property's type: 56 reserved bytes here, 1024 ASCII
        /// chars for Commentary.
        /// </summary>
        [BitSize(ReservedLength)] public uint ReservedFields { get; set; }
        [BitSize(4)] public uint HeaderCRC { get; set; }

        public static int GetReservedLength(uint version)
        {
            
            return version >= FirstFossaVersion ? ReservedLengthV6 : ReservedLength;
        }

        public static void CheckHeaderVersion(uint headerVersion)
        {
            // Accepted versions are 1 and 3 through 6.
            if (headerVersion == NotExistingVersion)
            {
                throw new FirmwarePackageException("Invalid header/file version 2. The version 2 container is obsolete and not supported anymore.");
            }

            if (headerVersion < MinHeaderVersion || headerVersion > MaxHeaderVersion)
            {
                throw new FirmwarePackageException($"Invalid header/file version {headerVersion}");
            }
        }

    }
}
