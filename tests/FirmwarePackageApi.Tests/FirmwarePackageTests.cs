/*
 * Round-trip tests for the firmware package builder and reader. Most tests write an XML
 * description, build a package into a MemoryStream with image bytes served from an in-memory
 * name-to-bytes map, and read it back through FirmwarePackageReaderFactory. They then check header
 * fields, the generated commentary, per-image descriptors and payloads. Other tests cover a
 * version 1 package written by hand, metadata filling from XML, the CRC routine, rejected
 * versions, corrupted bytes, comment truncation, and images that are empty, missing or shorter
 * than declared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DORVINIX.SAT.Alnedex.FirmwarePackageApi;
using Xunit;
using static System.Environment;
using Crc32 = DORVINIX.SAT.FwUpdateApi.Crc32;

namespace FirmwarePackageApi.Tests
{
    public class FirmwarePackageTests
    {
        /// <summary>
        /// Distinct byte patterns (0..39 here and 100..123 below) make a payload that was swapped
        /// between images or shifted fail the equality checks.
        /// </summary>
        private static readonly byte[] HiData = Enumerable.Range(0, 40).Select(i => (byte) i).ToArray();
        private static readonly byte[] RfData = Enumerable.Range(100, 24).Select(i => (byte) i).ToArray();

        /// <summary>
        /// HI entry (type 2) with every version field set, including a base version, so it can be
        /// checked against both the version 5 and version 6 layouts.
        /// </summary>
        private const string HiEntry =
            "<ImageInformation><ImageType>2</ImageType><EepromOffset>4096</EepromOffset><ImageFile>hi.bin</ImageFile>" +
            "<MajorVersion>1</MajorVersion><MinorVersion>2</MinorVersion><Build>3</Build><Branch>4</Branch>" +
            "<InterfaceVersionMajor>5</InterfaceVersionMajor><InterfaceVersionMinor>6</InterfaceVersionMinor>" +
            "<BaseMajorVersion>1</BaseMajorVersion><BaseMinorVersion>1</BaseMinorVersion><BaseBuild>7</BaseBuild><BaseBranch>8</BaseBranch>" +
            "</ImageInformation>";

        private const string RfEntry =
            "<ImageInformation><ImageType>8</ImageType><EepromOffset>64</EepromOffset><ImageFile>rf.bin</ImageFile>" +
            "<MajorVersion>2</MajorVersion><Build>1</Build></ImageInformation>";

        /// <summary>
        /// The fixed header values (SysID 7, masks 3 and 5, flags 9, content type 1, RF mask 17)
        /// leave only the format version, the comment and the image entries for each test to vary.
        /// </summary>
        private static string Description(uint version, string comment, params string[] entries) =>
            $"<Meta><Version>{version}</Version><SysID>7</SysID><DianaMasks>3</DianaMasks><FelixMasks>5</FelixMasks>" +
            $"<VersionFlags>9</VersionFlags><Commentary>{comment}</Commentary><PkgContentType>1</PkgContentType>" +
            $"<RFMask>17</RFMask>{string.Concat(entries)}</Meta>";

        /// <summary>
        /// Unknown names return a null stream, and the builder treats that as an image left out
        /// rather than as an error.
        /// </summary>
        private static Func<FirmwarePackageImageType, string, Stream> Files(Dictionary<string, byte[]> files) =>
            (type, name) => files.TryGetValue(name, out var data) ? new MemoryStream(data) : null;

        private static readonly Func<FirmwarePackageImageType, string, Stream> HiAndRf =
            Files(new Dictionary<string, byte[]> { ["hi.bin"] = HiData, ["rf.bin"] = RfData });

        /// <summary>
        /// ToArray copies everything written to the MemoryStream, whatever the stream's final
        /// position is.
        /// </summary>
        private static byte[] Build(string description, Func<FirmwarePackageImageType, string, Stream> files)
        {
            var output = new MemoryStream();
            new FirmwarePackageBuilderImpl(output, files, new FirmwareXmlBinaryCombinedPackageReaderImpl()).WritePackage(description);
            return output.ToArray();
        }

        private static IFirmwarePackageReader Read(byte[] package) => FirmwarePackageReaderFactory.Create(new MemoryStream(package));

        /// <summary>
        /// Each InlineData pairs a format version with its per-image descriptor length: 52 bytes in
        /// version 6 and 36 in version 5.
        /// </summary>
        [Theory]
        [InlineData(6u, 52u)]
        [InlineData(5u, 36u)]
        public void BuiltPackageReadsBack(uint version, uint descriptorLength)
        {
            byte[] package = Build(Description(version, "release", HiEntry, RfEntry), HiAndRf);

            using var reader = Read(package);
            FirmwarePackageImageHeader header = reader.Header;
            // The payload holds the image bytes plus one descriptor per image: 40 + 24 + 2 * 52 =
            // 168 for version 6, and 64 + 72 = 136 for version 5.
            uint payloadSize = (uint) (HiData.Length + RfData.Length) + 2 * descriptorLength;
            Assert.Equal(version, header.Version);
            Assert.Equal(7u, header.SystemID);
            Assert.Equal(3u, header.DianaMasks);
            Assert.Equal(5u, header.FelixMasks);
            Assert.Equal(9u, header.VersionFlags);
            // The header's image and interface versions match the HIFirmware entry's
            // Major.Minor.Build.Branch and interface fields.
            Assert.Equal(new Version(1, 2, 3, 4), header.ImageVersion);
            Assert.Equal(new Version(5, 6), header.InterfaceVersion);
            Assert.Equal(payloadSize, header.PayloadSize);
            // The file is a 1136-byte header followed by the payload, so 1304 bytes for version 6
            // and 1272 for version 5.
            Assert.Equal(1136 + payloadSize, (uint) package.Length);
            // IncludedImages is the OR of the entries' type flags, 2 | 8 here.
            Assert.Equal(FirmwarePackageImageType.HIFirmware | FirmwarePackageImageType.RFFirmware, header.IncludedImages);
            Assert.Equal(17u, header.RFMask);
            bool v6 = version == 6;
            // PkgContentType from the XML is kept only in version 6; version 5 reads it back as 0.
            Assert.Equal(v6 ? 1u : 0u, header.PkgContentType);
            // After the given comment, the builder appends a Fossa line (version 6 only) and then
            // one summary line per image with its versions, the base version in version 6, and the
            // byte size in parentheses.
            Assert.Equal($"release{NewLine}" + (v6 ? $"Fossa{NewLine}" : "") +
                         $"HIFirmware: 1.2.3.4, Interface: 5.6{(v6 ? ", Base: 1.1.7.8" : "")} (40){NewLine}" +
                         $"RFFirmware: 2.0.1.0 (24){NewLine}", header.Commentary);

            var hi = reader.Images[FirmwarePackageImageType.HIFirmware];
            var rf = reader.Images[FirmwarePackageImageType.RFFirmware];
            Assert.Equal(2, reader.Images.Count);
            Assert.Equal((4096u, 40u), (hi.EepromOffset, hi.ImageSize));
            Assert.Equal((64u, 24u), (rf.EepromOffset, rf.ImageSize));
            Assert.Equal(HiData, hi.PayLoad);
            Assert.Equal(RfData, rf.PayLoad);
            Assert.Equal(new Version(1, 2, 3, 4), hi.ImageVersion);
            Assert.Equal(new Version(5, 6), hi.InterfaceVersion);
            Assert.Equal(new Version(2, 0, 1, 0), rf.ImageVersion);
            Assert.Equal(new Version(0, 0), rf.InterfaceVersion);
            // Version 5 descriptors carry no base version, so BaseVersion is null; in version 6
            // the RF entry, which names no base, reads back as 0.0.0.0.
            Assert.Equal(v6 ? new Version(1, 1, 7, 8) : null, hi.BaseVersion);
            Assert.Equal(v6 ? new Version(0, 0, 0, 0) : null, rf.BaseVersion);
        }

        [Fact]
        public void LegacyFormat1PackageReadsItsRawPayload()
        {
            byte[] payload = Enumerable.Range(0, 50).Select(i => (byte) (i * 3)).ToArray();
            // Version 1 is written by hand: WriteHeader needs neither an image callback nor an XML
            // reader, and the raw payload and its CRC are appended after the header.
            var metaData = new MetaData
            {
                Version = 1, SysID = 11, Commentary = "legacy",
                ImageInformations = new[]
                {
                    // The header counts a 36-byte descriptor on top of ImageSize.
                    new ImageInformation { ImageType = FirmwarePackageImageType.HIFirmware, ImageSize = 14, MajorVersion = 3, MinorVersion = 1, Build = 9, Branch = 2 }
                }
            };
            var output = new MemoryStream();
            new FirmwarePackageBuilderImpl(output, null, null).WriteHeader(metaData);
            output.Write(payload);
            // The CRC of the raw payload is stored with its bytes reversed from BitConverter's
            // order, which is big-endian on a little-endian machine.
            output.Write(BitConverter.GetBytes(new Crc32().Calc(payload)).Reverse().ToArray());

            using var reader = Read(output.ToArray());
            Assert.Equal(11u, reader.Header.SystemID);
            Assert.Equal(FirmwarePackageImageType.HIFirmware, reader.Header.IncludedImages);
            // The reader returns all 50 bytes (14 declared plus the 36 the header counts) as the
            // one image's payload, and the image takes its versions from the header.
            var image = Assert.Single(reader.Images).Value;
            Assert.Equal(FirmwarePackageImageType.HIFirmware, image.ImageType);
            Assert.Equal(payload, image.PayLoad);
            Assert.Equal(new Version(3, 1, 9, 2), image.ImageVersion);
            Assert.Equal(reader.Header.ImageVersion, image.ImageVersion);
            Assert.Equal(reader.Header.InterfaceVersion, image.InterfaceVersion);
        }

        [Fact]
        public void ReadMetaDataFillsVersionSizesAndNames()
        {
            // The GATT entry has no ImageFile, and the test expects the opened file's name to be
            // written back into it, so a real temporary file is used.
            string gattPath = Path.Combine(Path.GetTempPath(), $"gatt-{Guid.NewGuid():N}.bin");
            File.WriteAllBytes(gattPath, new byte[5]);
            try
            {
                string description = "<Meta>" +
                    "<ImageInformation><ImageType>2</ImageType><ImageFile>hi.bin</ImageFile></ImageInformation>" +
                    "<ImageInformation><ImageType>8</ImageType><ImageFile>rf.bin</ImageFile><ImageSize>3</ImageSize></ImageInformation>" +
                    "<ImageInformation><ImageType>16</ImageType></ImageInformation></Meta>";
                // The callback serves the GATT type (16) from the temporary file and every other
                // type from the in-memory map.
                MetaData metaData = new FirmwareXmlBinaryCombinedPackageReaderImpl().ReadMetaData(description,
                    (type, name) => type == FirmwarePackageImageType.GattConfiguration ? File.OpenRead(gattPath) : HiAndRf(type, name));

                // A description without a Version element gets version 1.
                Assert.Equal(1u, metaData.Version);
                // A missing ImageSize is taken from the stream (40 for hi.bin), while an explicit
                // ImageSize of 3 is kept even though rf.bin has 24 bytes.
                Assert.Equal(40u, metaData.ImageInformations[0].ImageSize);
                Assert.Equal(3u, metaData.ImageInformations[1].ImageSize);
                Assert.Equal(Path.GetFileName(gattPath), metaData.ImageInformations[2].ImageFile);
                Assert.Equal(5u, metaData.ImageInformations[2].ImageSize);
            }
            finally
            {
                File.Delete(gattPath);
            }
        }

        [Fact]
        public void Crc32MatchesAnIndependentCalculation()
        {
            // Computed bit by bit outside the project: MSB first, polynomial 0x04C11DB7,
            // start value 0xC704DD7B, no final XOR.
            Assert.Equal(0x373C5870u, new Crc32().Calc(Encoding.ASCII.GetBytes("123456789")));
            // Empty input returns the start value unchanged, which fits the absence of a final
            // XOR.
            Assert.Equal(0xC704DD7Bu, new Crc32().Calc(Array.Empty<byte>()));
        }

        [Theory]
        [InlineData(2u)]
        [InlineData(7u)]
        public void BuilderRefusesUnsupportedVersions(uint version)
        {
            var error = Assert.Throws<FirmwarePackageException>(() => Build(Description(version, "x", HiEntry), HiAndRf));
            // Version 2 is reported as obsolete; version 7 is refused with a different message.
            Assert.Equal(version == 2, error.Message.Contains("obsolete"));
        }

        [Theory]
        [InlineData(0u)]
        [InlineData(2u)]
        [InlineData(7u)]
        public void ReaderRefusesUnsupportedVersions(uint version)
        {
            byte[] package = Build(Description(5, "x", HiEntry), HiAndRf);
            // Overwrites the package's first four bytes, where the reader finds the format
            // version, with the value under test in BitConverter's byte order.
            BitConverter.GetBytes(version).CopyTo(package, 0);

            var error = Assert.Throws<FirmwarePackageException>(() => Read(package).Header);
            // The reader wraps the version error, so the obsolete text is checked on the inner
            // exception.
            Assert.Equal(version == 2, error.InnerException.Message.Contains("obsolete"));
        }

        [Fact]
        public void DamagedHeaderOrImageIsRefused()
        {
            byte[] package = Build(Description(6, "x", HiEntry, RfEntry), HiAndRf);
            byte[] badHeader = (byte[]) package.Clone();
            // Flipping one bit inside the header is enough for reading the header to fail.
            badHeader[8] ^= 1;
            byte[] badImage = (byte[]) package.Clone();
            badImage[1136 + 48 + 10] ^= 1; // inside HIFirmware's data, after its 48-byte descriptor

            Assert.Throws<FirmwarePackageException>(() => Read(badHeader).Header);
            // Header and images are checked apart: the damaged image still lets Header read, and
            // only accessing Images throws.
            using var reader = Read(badImage);
            Assert.Equal(6u, reader.Header.Version);
            Assert.Throws<FirmwarePackageException>(() => reader.Images);
        }

        [Fact]
        public void LongCommentIsCutToItsBlock()
        {
            // 1100 characters is more than the 1024-character comment block.
            string comment = new string('c', 1100);
            using var reader = Read(Build(Description(6, comment, HiEntry, RfEntry), HiAndRf));

            // The stored comment is exactly its first 1024 characters, so the generated Fossa and
            // summary lines are cut away as well, while both images stay readable.
            Assert.Equal(comment.Substring(0, 1024), reader.Header.Commentary);
            Assert.Equal(2, reader.Images.Count);
        }

        [Fact]
        public void ZeroSizeDeltaMissingStreamAndShortFileKeepTheOtherImages()
        {
            // delta.bin exists but is empty, which gives the delta entry (type 64) a size of zero.
            var files = Files(new Dictionary<string, byte[]> { ["hi.bin"] = HiData, ["delta.bin"] = new byte[0], ["rf.bin"] = RfData });
            string delta = "<ImageInformation><ImageType>64</ImageType><ImageFile>delta.bin</ImageFile></ImageInformation>";
            string missing = "<ImageInformation><ImageType>16</ImageType><ImageFile>missing.bin</ImageFile></ImageInformation>";
            string shortRf = RfEntry.Replace("</ImageInformation>", "<ImageSize>30</ImageSize></ImageInformation>");

            using var withDelta = Read(Build(Description(6, "x", HiEntry, delta, RfEntry), files));
            // The zero-size delta entry is left out of the package, and the images on both sides
            // of it survive.
            Assert.Equal(new[] { FirmwarePackageImageType.HIFirmware, FirmwarePackageImageType.RFFirmware }, withDelta.Images.Keys);

            using var withMissing = Read(Build(Description(6, "x", HiEntry, missing, RfEntry), files));
            // The null stream for missing.bin drops that entry in the same way.
            Assert.Equal(new[] { FirmwarePackageImageType.HIFirmware, FirmwarePackageImageType.RFFirmware }, withMissing.Images.Keys);

            // The description's size wins; a shorter file is padded with zeros.
            using var padded = Read(Build(Description(6, "x", shortRf, HiEntry), files));
            // ImageSize 30 against 24 file bytes leaves 6 zero bytes at the end of the RF payload;
            // listing RF first also shows that the HI image after it is not shifted.
            Assert.Equal(RfData.Concat(new byte[6]), padded.Images[FirmwarePackageImageType.RFFirmware].PayLoad);
            Assert.Equal(HiData, padded.Images[FirmwarePackageImageType.HIFirmware].PayLoad);
        }

        [Fact]
        public void NonAsciiCommentKeepsThePackageReadable()
        {
            // The comment contains non-ASCII characters.
            using var reader = Read(Build(Description(5, "Prüfung ©", HiEntry, RfEntry), HiAndRf));

            // Only the ASCII parts are asserted, so the test does not depend on how ü and © end up
            // stored.
            Assert.StartsWith("Pr", reader.Header.Commentary);
            Assert.Contains("fung ", reader.Header.Commentary);
            Assert.Equal(2, reader.Images.Count);
        }
    }
}
