/*
 * Root of the XML metadata that the builder turns into the package header; ImageInformations gives
 * the images in the order their blocks are written.
 */
using System.Xml.Serialization;

namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi
{
    [XmlRoot("Meta")]
    public class MetaData
    {
        public uint Version;
        public uint SysID;
        public uint DianaMasks;
        public uint FelixMasks;
        public uint VersionFlags;
        public uint PayloadSize;
        public string Commentary;
        public PkgContentType PkgContentType;
        public uint RFMask;

        [XmlElement("ImageInformation")]
        public ImageInformation[] ImageInformations { get; set; }
    }
}
