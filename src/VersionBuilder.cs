/*
 * Turns the version fields of an ImageInformation into System.Version values for the comment text.
 */
using System;

namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi
{
    public class VersionBuilder
    {
        public static Version BuildInterfaceVersion(ImageInformation imageInformation)
        {
            return new Version(imageInformation.InterfaceVersionMajor, imageInformation.InterfaceVersionMinor);
        }

        public static Version BuildBaseVersion(ImageInformation imageInformation)
        {
            return new Version((int) imageInformation.BaseMajorVersion, (int) imageInformation.BaseMinorVersion, (int) imageInformation.BaseBuild, (int) imageInformation.BaseBranch);
        }

        /// <summary>
        /// Build goes third and branch fourth, so ToString prints major.minor.build.branch; a field
        /// above int.MaxValue turns negative and Version throws.
        /// </summary>
        public static Version BuildVersion(ImageInformation imageInformation)
        {
            return new Version((int) imageInformation.MajorVersion, (int) imageInformation.MinorVersion, (int) imageInformation.Build, (int) imageInformation.Branch);
        }
    }
}
