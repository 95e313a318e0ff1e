using System;

namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi
{
    /// <summary>
    /// FirmwarePackageException class is used to report all package manager related errors.
    /// </summary>
    public class FirmwarePackageException : Exception
    {
        public FirmwarePackageException(string message) : base(message) { }
        /// <summary>
        /// Passes the causing exception to the base class as InnerException, keeping its stack
        /// trace.
        /// </summary>
        public FirmwarePackageException(string message, Exception innerEx) : base(message, innerEx) { }

    }
}
