/*
 * Builds a binary firmware package. The injected reader turns XML metadata into a MetaData object,
 * then a fixed-size header and one block per image are written to the output stream through a
 * single BinaryWriter. The callback is asked for a fresh image stream by type and file name each
 * time one is needed. Each header and image block ends with a CRC computed by reading back what
 * was just written, so the output stream must be readable and seekable, with the header at
 * position 0. WritePackage closes the writer, so one instance builds one package.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using static System.Environment;
using static System.Math;
using Crc32 = DORVINIX.SAT.FwUpdateApi.Crc32;

namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi
{
    public class FirmwarePackageBuilderImpl : FirmwarePackageBuilder
    {
        private readonly Stream _outStream;
        private readonly Func<FirmwarePackageImageType, string, Stream> _getBinaryStreamFunc;
        private readonly FirmwareXmlBinaryCombinedPackageReader _firmwareXmlBinaryCombinedPackageReader;

        private readonly BinaryWriter _writer;

        public FirmwarePackageBuilderImpl(Stream outStream, Func<FirmwarePackageImageType, string, Stream> getBinaryStreamFunc, FirmwareXmlBinaryCombinedPackageReader firmwareXmlBinaryCombinedPackageReader)
        {
            _outStream = outStream;
            _getBinaryStreamFunc = getBinaryStreamFunc;
            _firmwareXmlBinaryCombinedPackageReader = firmwareXmlBinaryCombinedPackageReader;
            _writer    = new BinaryWriter(_outStream);
        }

        public void WritePackage(string metaFileContent)
        {
            // Reading the metadata also fills in each image's size and any missing file name,
            // which the header's payload size depends on.
            MetaData metaData = ReadMetaData(metaFileContent);
            // An unsupported version throws here, before any byte is written.
            FirmwarePackageImageHeader.CheckHeaderVersion(metaData.Version);
            WriteHeader(metaData);
            WriteImages(metaData);
            // Closing the BinaryWriter also closes the output stream.
            _writer.Close();
        }

        private MetaData ReadMetaData(string fileContent)
        {
            return _firmwareXmlBinaryCombinedPackageReader.ReadMetaData(fileContent, _getBinaryStreamFunc);
        }

        public void WriteHeader(MetaData metaData)
        {
            bool fossaVersion = metaData.Version >= FirmwarePackageImageHeader.FirstFossaVersion; //V6
            _writer.Write(metaData.Version);
            _writer.Write(metaData.SysID);
            _writer.Write(metaData.DianaMasks);
            _writer.Write(metaData.FelixMasks);
            _writer.Write(metaData.VersionFlags);

            // The header carries the version of the single HIFirmware image without base version,
            // always 20 bytes; Single throws if there is no HIFirmware image or more than one.
            WriteVersions(metaData.ImageInformations.Single(i => i.ImageType == FirmwarePackageImageType.HIFirmware), false);

            uint payloadSize = CalculatePayloadSizeOfImageInformationChunks(metaData, fossaVersion);
            _writer.Write(payloadSize);

            WriteComment(metaData, fossaVersion);

            if (fossaVersion) //V6
            {
                _writer.Write((int) metaData.PkgContentType);
            }

            _writer.Write(CalculateFlagIndicatingWhichFirmwarePackageImageTypesAreIncluded(metaData));
            _writer.Write(metaData.RFMask);
            // Version 6 takes 4 of the 56 reserved bytes for PkgContentType, so the header length
            // is the same for every version.
            var reservedFields = new byte[FirmwarePackageImageHeader.GetReservedLength(metaData.Version)];
            _writer.Write(reservedFields);
            // Covers every header byte from position 0 up to here, that is, all but the CRC
            // itself.
            _writer.Write(CalcCrc(0));
        }

        private static uint CalculatePayloadSizeOfImageInformationChunks(MetaData metaData, bool fossaVersion)
        {
            // Example: images of 100 and 200 bytes in a version 6 package give (100 + 52) + (200 +
            // 52) = 404.
            return metaData.ImageInformations.Aggregate(0U, (aggregatedSize, information) => aggregatedSize + information.ImageSize + ImageInformationHeaderSize(fossaVersion));
        }

        private static uint ImageInformationHeaderSize(bool fossaVersion)
        {
            return fossaVersion ? ImageInformation.ImageHeaderLengthV6 : ImageInformation.ImageHeaderLength;
        }

        private static uint CalculateFlagIndicatingWhichFirmwarePackageImageTypesAreIncluded(MetaData metaData)
        {
            // ORs every image type bit, e.g. HIFirmware (2) and RFFirmware (8) give 10; duplicate
            // types add nothing.
            return metaData.ImageInformations.Aggregate(0U, (current, information) => current | (uint) information.ImageType);
        }

        private const int ImageCommentLength = FirmwarePackageImageHeader.CommentaryLength;

        private void WriteComment(MetaData metaData, bool fossaVersion)
        {
            // A fixed 1024-char block; unused chars remain '\0', which the reader trims.
            var comment = new char[ImageCommentLength];
            // This changes the passed MetaData; a null Commentary becomes just the line break.
            metaData.Commentary += NewLine;
            int commentLength = Min(metaData.Commentary.Length, ImageCommentLength);
            metaData.Commentary.CopyTo(0, comment, 0, commentLength);

            // Once the 1024 chars are full, the content type line and the image lines are left
            // out.
            if (fossaVersion && commentLength < ImageCommentLength) //V6
            {
                commentLength = AddComment($"{metaData.PkgContentType}{NewLine}", commentLength, comment);
            }

            foreach (var imageInformationItem in metaData.ImageInformations)
            {
                if (commentLength < ImageCommentLength)
                {
                    string imageComment = ImageComment(metaData, imageInformationItem);
                    commentLength       = AddComment(imageComment, commentLength, comment);
                }
            }

            _writer.Write(Encoding.ASCII.GetBytes(comment));
        }

        private string ImageComment(MetaData metaData, ImageInformation imageInformation)
        {
            Version version          = VersionBuilder.BuildVersion(imageInformation);
            Version interfaceVersion = VersionBuilder.BuildInterfaceVersion(imageInformation);
            Version baseVersion = null;
            if (metaData.Version >= FirmwarePackageImageHeader.FirstFossaVersion && imageInformation.BaseMajorVersion > 0)
            {
                baseVersion = VersionBuilder.BuildBaseVersion(imageInformation);
            }

            return $"{imageInformation.ImageType}: {version}" +
                   (imageInformation.InterfaceVersion <= 0 ? "" : $", Interface: {interfaceVersion}") +
                   (baseVersion == null ? "" : $", Base: {baseVersion}") +
                   $" ({imageInformation.ImageSize}){NewLine}";
        }

        private static int AddComment(string newComment, int currentCommentLength, char[] comment)
        {
            // Copies only what fits: with 10 chars left, a 25-char line is cut to 10 and the
            // returned length reaches 1024.
            int commentLength = Min(newComment.Length, ImageCommentLength - currentCommentLength);
            newComment.CopyTo(0, comment, currentCommentLength, commentLength);
            return currentCommentLength + commentLength;
        }

        public void WriteImages(MetaData metaData)
        {
            bool fossaVersion = metaData.Version >= FirmwarePackageImageHeader.FirstFossaVersion; //Fossa
            foreach (var information in metaData.ImageInformations)
            {
                using (Stream dumpStream = _getBinaryStreamFunc.Invoke(information.ImageType, information.ImageFile))
                {
                    // A null stream leaves out this image only; the later ones are still written.
                    if (dumpStream == null) continue;

                    using (var dumpReader = new BinaryReader(dumpStream))
                    {
                        // A delta image of size zero gets no block at all, not even a block
                        // header.
                        if (IsZeroSizeDeltaFile(information)) continue;

                        WriteImage(information, fossaVersion, dumpReader);

                        // A mismatch only produces a warning; WriteImage copies at most ImageSize
                        // bytes and pads a shorter file with zeros up to ImageSize.
                        if (dumpReader.BaseStream.Length != information.ImageSize)
                        {
                            Console.WriteLine("different size: image file({0}) and image size ({1})", dumpReader.BaseStream.Length, information.ImageSize);
                        }
                    }
                }
            }
        }

        private static bool IsZeroSizeDeltaFile(ImageInformation information)
        {
            FirmwarePackageImageType[] deltaTypes =
            {
                FirmwarePackageImageType.FapiRulesetBinaryDelta,
                FirmwarePackageImageType.HIFirmwareBinaryDelta,
                FirmwarePackageImageType.RFFirmwareBinaryDelta
            };
            return deltaTypes.Contains(information.ImageType) && information.ImageSize == 0;
        }

        private void WriteImage(ImageInformation information, bool writeBaseVersion, BinaryReader dumpReader)
        {
            // The image CRC covers this block from its type field through the payload.
            int crcStart = (int)_outStream.Position;
            _writer.Write((uint) information.ImageType);
            _writer.Write(information.EepromOffset);
            _writer.Write(information.ImageSize);
            WriteVersions(information, writeBaseVersion);
            var buffer = dumpReader.ReadBytes((int)information.ImageSize);
            Array.Resize(ref buffer, (int)information.ImageSize);
            _writer.Write(buffer);
            _writer.Write(CalcCrc(crcStart));
        }

        private uint CalcCrc(int start)
        {
            // Asking for Position bytes is at least what remains after start, so ReadBytes stops
            // at the stream end and returns all bytes from start on, leaving Position at the end,
            // where the CRC is then written.
            int crcLength = (int)_outStream.Position;
            _outStream.Position = start;
            // The reader is left undisposed, since disposing a BinaryReader closes its stream.
            var streamReader = new BinaryReader(_outStream);
            var buffer = streamReader.ReadBytes(crcLength);
            return new Crc32().Calc(buffer);
        }

        /// <summary>
        /// Writes major, minor, branch, build, then the packed interface version, the order the
        /// reader expects; with writeBaseVersion the four base fields add 16 bytes.
        /// </summary>
        private void WriteVersions(ImageInformation info, bool writeBaseVersion)
        {
            _writer.Write(info.MajorVersion);
            _writer.Write(info.MinorVersion);
            _writer.Write(info.Branch);
            _writer.Write(info.Build);
            _writer.Write(info.InterfaceVersion);

            if (!writeBaseVersion)
            {
                return;
            }

            _writer.Write(info.BaseMajorVersion);
            _writer.Write(info.BaseMinorVersion);
            _writer.Write(info.BaseBranch);
            _writer.Write(info.BaseBuild);
        }
    }
}
