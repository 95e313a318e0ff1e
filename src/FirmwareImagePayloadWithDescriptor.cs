/*
 * Holds one image as parsed from a package: its block header fields, payload bytes and stored CRC;
 * BaseVersion stays null before version 6.
 */
using System;

namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi
{
    public class FirmwareImagePayloadWithDescriptor
    {
        public Version ImageVersion { get; set; }
        public Version InterfaceVersion { get; set; }
        public Version BaseVersion { get; set; }
        public FirmwarePackageImageType ImageType { get; set; }
        public uint EepromOffset { get; set; }
        public uint ImageSize { get; set; }
        public byte[] PayLoad { get; set; }
        public uint CrC { get; set; }
    }
}
