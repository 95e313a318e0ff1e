/*
 * Image types as single bits, so a header can OR them into one included-images flag, e.g.
 * HIFirmware and RFFirmware give 10. XmlEnum lets the metadata XML name each type by its decimal
 * value.
 */
using System;
using System.Xml.Serialization;

namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi
{
    [Flags]
    public enum FirmwarePackageImageType
    {
        [XmlEnum("0")] None                     = 0b0000000000000000,
        [XmlEnum("1")] Bootloader               = 0b0000000000000001,
        [XmlEnum("2")] HIFirmware               = 0b0000000000000010,
        [XmlEnum("4")] BootAppUpload            = 0b0000000000000100,
        [XmlEnum("8")] RFFirmware               = 0b0000000000001000,
        [XmlEnum("16")] GattConfiguration        = 0b0000000000010000,
        [XmlEnum("32")] FapiRuleset              = 0b0000000000100000,
        [XmlEnum("64")] HIFirmwareBinaryDelta    = 0b0000000001000000,
        [XmlEnum("128")] RFFirmwareBinaryDelta    = 0b0000000010000000,
        [XmlEnum("256")] FapiRulesetBinaryDelta   = 0b0000000100000000
    }
}
