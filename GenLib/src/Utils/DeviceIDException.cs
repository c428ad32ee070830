// This class extends Exception to represent device id read related exceptions.

using System;

namespace GenLib.Utils
{
    /// <summary>
    /// Sealed, so it must be caught by this exact type. Each constructor passes straight to
    /// Exception.
    /// </summary>
    public sealed class DeviceIDException : Exception
    {
        public DeviceIDException()
            : base()
        {
        }

        public DeviceIDException(string message)
            : base(message)
        {
        }

        public DeviceIDException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
