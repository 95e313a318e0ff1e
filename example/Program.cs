/*
 * Command-line tool that either builds a firmware package file from an XML description and the
 * image files next to it, or opens a package and prints its header fields and one line per image.
 * Main picks the mode from the argument count and the first word. A FirmwarePackageException from
 * either path becomes exit code 1, printed with its message and any inner message. Unrecognised
 * arguments print the usage text and return 2.
 */
using System;
using System.IO;
using static System.Environment;

namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi.Example
{
    /// <summary>
    /// Builds a package from a description XML, or prints what a package holds.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Exit codes are 0 on success, 1 when Build or Read throws a FirmwarePackageException, and
        /// 2 for bad arguments; any other exception type is not caught here.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 3 && args[0] == "build")
                {
                    Build(args[1], args[2]);
                    return 0;
                }

                if (args.Length == 2 && args[0] == "read")
                {
                    Read(args[1]);
                    return 0;
                }
            }
            catch (FirmwarePackageException e)
            {
                // With no inner exception the null-conditional yields null, so only the message
                // and a trailing space are printed.
                Console.Error.WriteLine($"{e.Message} {e.InnerException?.Message}");
                return 1;
            }

            Console.Error.WriteLine("usage: build DESCRIPTION.xml PACKAGE | read PACKAGE");
            return 2;
        }

        private static void Build(string descriptionPath, string packagePath)
        {
            // Image files are looked up beside the description; an entry with no ImageFile
            // opens <ImageType>.bin there.
            string folder = Path.GetDirectoryName(Path.GetFullPath(descriptionPath));
            // FileMode.Create truncates any existing file at this path before the builder writes
            // the new package.
            var output = new FileStream(packagePath, FileMode.Create, FileAccess.ReadWrite);
            // The whole description is read into a string before building, and image bytes reach
            // the builder only through the callback, which resolves names against the
            // description's folder.
            new FirmwarePackageBuilderImpl(output,
                    (imageType, imageFile) => File.OpenRead(Path.Combine(folder, string.IsNullOrEmpty(imageFile) ? $"{imageType}.bin" : imageFile)),
                    new FirmwareXmlBinaryCombinedPackageReaderImpl())
                .WritePackage(File.ReadAllText(descriptionPath));
        }

        private static void Read(string packagePath)
        {
            using (IFirmwarePackageReader reader = FirmwarePackageReaderFactory.Create(File.OpenRead(packagePath)))
            {
                FirmwarePackageImageHeader header = reader.Header;
                Console.WriteLine($"Version {header.Version}, system id {header.SystemID}, Diana masks {header.DianaMasks}, Felix masks {header.FelixMasks}, version flags {header.VersionFlags}");
                Console.WriteLine($"Image version {header.ImageVersion}, interface version {header.InterfaceVersion}, payload size {header.PayloadSize}");
                // The content-type field is printed only for format versions from
                // FirstFossaVersion on; the tests read it back as 0 from a version 5 package.
                if (header.Version >= FirmwarePackageImageHeader.FirstFossaVersion)
                {
                    Console.WriteLine($"Content type {(PkgContentType) header.PkgContentType}");
                }

                Console.WriteLine($"Included images {header.IncludedImages}, RF mask {header.RFMask}");
                // TrimEnd drops trailing whitespace, such as the newline after the last generated
                // summary line.
                Console.WriteLine($"Comment:{NewLine}{header.Commentary.TrimEnd()}");
                foreach (FirmwareImagePayloadWithDescriptor image in reader.Images.Values)
                {
                    // BaseVersion is null for formats without base versions, and then the base
                    // part is left out; the CRC is printed as eight upper-case hex digits.
                    Console.WriteLine($"{image.ImageType}: version {image.ImageVersion}, interface {image.InterfaceVersion}" +
                                      (image.BaseVersion == null ? "" : $", base {image.BaseVersion}") +
                                      $", EEPROM offset {image.EepromOffset}, size {image.ImageSize}, CRC 0x{image.CrC:X8}");
                }
            }
        }
    }
}
