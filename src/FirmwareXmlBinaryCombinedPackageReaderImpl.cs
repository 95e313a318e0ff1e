using System;
using System.IO;
using System.Xml.Serialization;

namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi
{

    public class FirmwareXmlBinaryCombinedPackageReaderImpl : FirmwareXmlBinaryCombinedPackageReader
    {
        public MetaData ReadMetaData(string fileContent, Func<FirmwarePackageImageType, string, Stream> getBinaryStreamFunc)
        {
            // Deserialize
            var xmlSerializer = new XmlSerializer(typeof(MetaData));
            var stringReader = new StringReader(fileContent);
            var metaData = (MetaData)xmlSerializer.Deserialize(stringReader);

            // A missing or zero Version in the XML is treated as format 1.
            if (metaData.Version == 0)
            {
                metaData.Version = 1;
            }

            foreach (var imageInformationItem in metaData.ImageInformations)
            {
                // With no file name given, the name comes from the stream the callback returns;
                // that stream must be a FileStream, or fileStream is null and Name throws.
                if (string.IsNullOrEmpty(imageInformationItem.ImageFile))
                {
                    using (var fileStream = getBinaryStreamFunc.Invoke(imageInformationItem.ImageType, imageInformationItem.ImageFile) as FileStream)
                    {
                        imageInformationItem.ImageFile = Path.GetFileName(fileStream.Name);
                    }
                }

                imageInformationItem.ImageSize = GetImageSize(imageInformationItem, getBinaryStreamFunc);
            }

            return metaData;
        }

        private static uint GetImageSize(ImageInformation information, Func<FirmwarePackageImageType, string, Stream> getBinaryStreamFunc)
        {
            // A size given in the XML wins over the actual file length.
            if (information.ImageSize > 0) return information.ImageSize;
            using (var dumpStream = getBinaryStreamFunc.Invoke(information.ImageType, information.ImageFile))
            {
                if (dumpStream != null)
                    return (uint)dumpStream.Length;
            }

            // No stream means size zero; WriteImages also leaves out an image with a null stream.
            return 0;
        }
    }
}
