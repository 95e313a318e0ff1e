/*
 * Parses a binary firmware package from a seekable stream. Header and Images are parsed on first
 * access and cached; Images reads Header first, since the header version decides the image layout.
 * Each parser sets the stream position itself, so the properties may be read in any order. Every
 * parse error, CRC mismatches included, reaches the caller as a FirmwarePackageException wrapping
 * the cause, and a failed parse is not cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi
{
    public static class FirmwarePackageReaderFactory
    {
        public static IFirmwarePackageReader Create(Stream stream)
        {
            return new FirmwarePackageReader(stream);
        }
    }

    public class FirmwarePackageReader : IFirmwarePackageReader
    {
        private readonly Stream _stream;
        private readonly BinaryReader _reader;

        private FirmwarePackageImageHeader _header;
        private Dictionary<FirmwarePackageImageType, FirmwareImagePayloadWithDescriptor> _images;

        public FirmwarePackageImageHeader Header => _header ?? (_header = ParseHeader());

        public Dictionary<FirmwarePackageImageType, FirmwareImagePayloadWithDescriptor> Images => _images ?? (_images = ParseFirmwareImages());

        public FirmwarePackageReader(Stream stream)
        {
            _stream = stream;
            _reader = new BinaryReader(stream);
        }

        #region parsing methods

        private FirmwarePackageImageHeader ParseHeader()
        {
            try
            {
                var header = new FirmwarePackageImageHeader();
                _stream.Position = 0;
                header.Version = _reader.ReadUInt32();
                // Checks the version before reading further, so versions 0, 2 and above 6 fail
                // early.
                FirmwarePackageImageHeader.CheckHeaderVersion(header.Version);
                header.SystemID = _reader.ReadUInt32();
                header.DianaMasks = _reader.ReadUInt32();
                header.FelixMasks = _reader.ReadUInt32();
                header.VersionFlags = _reader.ReadUInt32();
                header.ImageVersion = ReadImageVersion();
                header.InterfaceVersion = ReadInterfaceVersion();
                header.PayloadSize = _reader.ReadUInt32();
                header.Commentary = Encoding.ASCII.GetString(_reader.ReadBytes(FirmwarePackageImageHeader.CommentaryLength)).TrimEnd('\0');
                // Only version 6 has this field; earlier headers have 4 more reserved bytes
                // instead.
                if (header.Version == FirmwarePackageImageHeader.FirstFossaVersion)
                {
                    header.PkgContentType = _reader.ReadUInt32();
                }

                var includedImages = _reader.ReadUInt32();
                // Format 1 packages always hold one HIFirmware image, whatever this field says.
                header.IncludedImages = header.Version == 1 ? FirmwarePackageImageType.HIFirmware : (FirmwarePackageImageType)includedImages;
                header.RFMask = _reader.ReadUInt32();
                _reader.ReadBytes(FirmwarePackageImageHeader.GetReservedLength(header.Version));
                header.HeaderCRC = _reader.ReadUInt32();

                // Covers the first 1132 bytes, everything before the CRC field, and leaves the
                // stream position there rather than after the CRC.
                CheckCrc(0, (int) FirmwarePackageImageHeader.HeaderLength - 4, header.HeaderCRC);

                return header;
            }
            catch (Exception e)
            {
                throw new FirmwarePackageException("ParseHeader error.", e);
            }
        }

        private Dictionary<FirmwarePackageImageType, FirmwareImagePayloadWithDescriptor> ParseFirmwareImages()
        {
            try
            {
                if (Header.Version == 1)
                {
                    return ParseFirmwareImageVersion1();
                }

                var images = new Dictionary<FirmwarePackageImageType, FirmwareImagePayloadWithDescriptor>();

                // Repositions past the 1136-byte header, because the header CRC check left the
                // position 4 bytes earlier.
                _stream.Position = FirmwarePackageImageHeader.HeaderLength;
                // Reads blocks until no bytes remain; a truncated block ends in
                // EndOfStreamException.
                while (_stream.Length - _stream.Position > 0)
                {
                    FirmwareImagePayloadWithDescriptor current = ReadSingleImageFromStream();
                    // Add throws on a second image of the same type, which fails the whole parse.
                    images.Add(current.ImageType, current);
                }

                return images;
            }
            catch (Exception e)
            {
                throw new FirmwarePackageException("ParseFirmwareImages error.", e);
            }
        }

        private Dictionary<FirmwarePackageImageType, FirmwareImagePayloadWithDescriptor> ParseFirmwareImageVersion1()
        {
            // Version 1 has one raw payload after the header, with no image block header.
            _stream.Position = FirmwarePackageImageHeader.HeaderLength;

            var image = new FirmwareImagePayloadWithDescriptor
            {
                ImageVersion = Header.ImageVersion,
                InterfaceVersion = Header.InterfaceVersion,
                ImageType = FirmwarePackageImageType.HIFirmware,
                EepromOffset = 0,
                ImageSize = Header.PayloadSize,
                PayLoad = _reader.ReadBytes((int) Header.PayloadSize)
            };

            byte[] crc = _reader.ReadBytes(4);
            // Reversing the bytes before BitConverter means that on a little-endian machine this
            // CRC is read most significant byte first, unlike fields read by BinaryReader.
            Array.Reverse(crc);
            image.CrC = BitConverter.ToUInt32(crc, 0);

            // Version 1 checks the CRC over the payload only.
            CheckCrc(image.PayLoad, image.CrC);

            return new Dictionary<FirmwarePackageImageType, FirmwareImagePayloadWithDescriptor> {{FirmwarePackageImageType.HIFirmware, image}};
        }

        private FirmwareImagePayloadWithDescriptor ReadSingleImageFromStream()
        {
            long start = _stream.Position;
            bool readBaseVersion = Header.Version >= FirmwarePackageImageHeader.FirstFossaVersion; //Fossa
            var image = new FirmwareImagePayloadWithDescriptor
            {
                ImageType = (FirmwarePackageImageType) _reader.ReadUInt32(),
                EepromOffset = _reader.ReadUInt32(),
                ImageSize = _reader.ReadUInt32(),
                ImageVersion = ReadImageVersion(),
                InterfaceVersion = ReadInterfaceVersion(),
                BaseVersion = readBaseVersion ? ReadImageVersion() : null //V6
            };

            image.PayLoad = _reader.ReadBytes((int) image.ImageSize);
            image.CrC = _reader.ReadUInt32();
            long end = _stream.Position;

            // The CRC covers the block from its type field through the payload, without the 4 CRC
            // bytes.
            CheckCrc(start, (int) (end - start - 4), image.CrC);
            // CheckCrc went back to the block start and read up to the CRC, so this skips the CRC
            // again to reach the next block.
            _reader.ReadUInt32();

            return image;
        }

        private Version ReadImageVersion()
        {
            uint major = _reader.ReadUInt32();
            uint minor = _reader.ReadUInt32();
            uint branch = _reader.ReadUInt32();
            uint build = _reader.ReadUInt32();

            // The stream holds branch before build, but Version takes build third and branch
            // fourth, so ToString shows major.minor.build.branch.
            return new Version((int) major, (int) minor, (int) build, (int) branch);
        }

        private Version ReadInterfaceVersion()
        {
            uint interfaceVersion = _reader.ReadUInt32();
            // The cast applies before the shift: 0x00020003 gives 2.3; a value with the top bit
            // set gives a negative major, which Version rejects.
            return new Version((int) interfaceVersion >> 16, (int) interfaceVersion & 0xFFFF);
        }

        private void CheckCrc(long startPosition, int readCount, uint storedCrc)
        {
            _stream.Position = startPosition;
            CheckCrc(_reader.ReadBytes(readCount), storedCrc);
        }

        private void CheckCrc(byte[] buffer, uint storedCrc)
        {
            uint crcCalculated = new DORVINIX.SAT.FwUpdateApi.Crc32().Calc(buffer);

            if (storedCrc != crcCalculated)
            {
                throw new FirmwarePackageException($"CRC {storedCrc} of header not correct. Should be {crcCalculated}");
            }
        }

        #endregion

        /// <summary>
        /// Disposing also disposes the stream given to the constructor.
        /// </summary>
        public void Dispose()
        {
            _stream?.Dispose();
            _reader?.Dispose();
        }
    }
}
