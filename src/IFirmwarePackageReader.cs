/*
 * Defines the package content type, stored as a number in XML and in version 6 headers, and the
 * contract of a disposable package reader.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi
{
    public enum PkgContentType
    {
        [XmlEnum("0")] Alma  = 0,
        [XmlEnum("1")] Fossa = 1
    }

    public interface IFirmwarePackageReader : IDisposable
    {
        FirmwarePackageImageHeader Header { get; }

        Dictionary<FirmwarePackageImageType, FirmwareImagePayloadWithDescriptor> Images { get; }
    }
}
