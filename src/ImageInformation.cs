/*
 * One image entry of the XML metadata. Its BitSize attributes describe the block header written
 * before each payload, with size 0 for fields not written as such.
 */
using System.Xml.Serialization;

namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi
{
    [XmlType("ImageInformation")]
    public class ImageInformation
    {
        [BitSize(4), XmlIgnore]
        public uint InterfaceVersion => (uint) ((InterfaceVersionMajor << 16) + InterfaceVersionMinor);

        [BitSize(4)] public FirmwarePackageImageType ImageType;
        [BitSize(4)] public uint EepromOffset;
        [BitSize(0, null)] public string ImageFile;
        [BitSize(4)] public uint ImageSize;

        [BitSize(4)] public uint MajorVersion;
        [BitSize(4)] public uint MinorVersion;
        [BitSize(4)] public uint Build;
        [BitSize(4)] public uint Branch;
        [BitSize(0, null)] public int InterfaceVersionMajor;
        [BitSize(0, null)] public int InterfaceVersionMinor;

        [BitSize(4, "v6")] public uint BaseMajorVersion;
        [BitSize(4, "v6")] public uint BaseMinorVersion;
        [BitSize(4, "v6")] public uint BaseBuild;
        [BitSize(4, "v6")] public uint BaseBranch;

        [BitSize(4), XmlIgnore] public int CrcDummyPlaceHolder;
        /// <summary>
        /// Ungrouped fields give 36 bytes; adding the v6 base version gives 52.
        /// </summary>
        public static uint ImageHeaderLength = BitSize.Calculate(typeof(ImageInformation), new string[1]);
        public static uint ImageHeaderLengthV6 = BitSize.Calculate(typeof(ImageInformation), new[] { null, "v6" });

    }
}
