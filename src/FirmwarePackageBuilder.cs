/*
 * Contract for writing a firmware package, whole or by header and images.
 */
namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi
{
    public interface FirmwarePackageBuilder
    {
        void WritePackage(string metaFileContent);
        void WriteHeader(MetaData metaData);
        void WriteImages(MetaData metaData);

    }
}
