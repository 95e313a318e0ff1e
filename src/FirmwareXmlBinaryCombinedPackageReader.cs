/*
 * Turns metadata text into MetaData; the callback gives image streams by type and file name.
 */
using System;
using System.IO;

namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi
{
    public interface FirmwareXmlBinaryCombinedPackageReader
    {
        MetaData ReadMetaData(string fileContent, Func<FirmwarePackageImageType, string, Stream> getBinaryStreamFunc);
    }
}
