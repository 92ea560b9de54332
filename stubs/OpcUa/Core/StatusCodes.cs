// Stand-in for the OPC UA .NET SDK (Opc.Ua): written from the program's callers; not the SDK's code.
// Status codes (numbers from the OPC UA specification), ServiceResult and ServiceResultException.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Opc.Ua
{
    /// <summary>A 32-bit OPC UA status: the top two bits give the severity (00 good, 01 uncertain, 10 bad).</summary>
    public struct StatusCode : IEquatable<StatusCode>
    {
        public StatusCode(uint code) { Code = code; }

        public uint Code { get; }

        public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000) == 0;
        public static bool IsUncertain(StatusCode code) => (code.Code & 0xC0000000) == 0x40000000;
        public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;

        public static implicit operator StatusCode(uint code) => new StatusCode(code);

        public bool Equals(StatusCode other) => Code == other.Code;
        public override bool Equals(object obj) =>
            obj is StatusCode s ? Code == s.Code : obj is uint u && Code == u;
        public override int GetHashCode() => Code.GetHashCode();

        public static bool operator ==(StatusCode a, uint b) => a.Code == b;
        public static bool operator !=(StatusCode a, uint b) => a.Code != b;

        /// <summary>The symbolic name (with the low info bits in hex when set), or the code in hex.</summary>
        public override string ToString()
        {
            string name = StatusCodes.GetBrowseName(Code & 0xFFFF0000);
            if (string.IsNullOrEmpty(name)) return string.Format("0x{0:X8}", Code);
            return (Code & 0xFFFF) == 0 ? name : string.Format("{0} [0x{1:X4}]", name, Code & 0xFFFF);
        }
    }

    /// <summary>Status code numbers as the OPC UA specification assigns them.</summary>
    public static class StatusCodes
    {
        public const uint Good = 0x00000000;
        public const uint GoodNoData = 0x00A50000;
        public const uint GoodMoreData = 0x00A60000;
        public const uint Uncertain = 0x40000000;
        public const uint UncertainSubNormal = 0x40950000;
        public const uint UncertainDataSubNormal = 0x40A40000;
        public const uint Bad = 0x80000000;
        public const uint BadUnexpectedError = 0x80010000;
        public const uint BadInternalError = 0x80020000;
        public const uint BadCommunicationError = 0x80050000;
        public const uint BadDecodingError = 0x80070000;
        public const uint BadShutdown = 0x800C0000;
        public const uint BadCertificateInvalid = 0x80120000;
        public const uint BadCertificateTimeInvalid = 0x80140000;
        public const uint BadCertificateUntrusted = 0x801A0000;
        public const uint BadUserAccessDenied = 0x801F0000;
        public const uint BadIdentityTokenInvalid = 0x80200000;
        public const uint BadIdentityTokenRejected = 0x80210000;
        public const uint BadInvalidTimestamp = 0x80230000;
        public const uint BadSessionClosed = 0x80260000;
        public const uint BadTimestampsToReturnInvalid = 0x802B0000;
        public const uint BadNodeIdInvalid = 0x80330000;
        public const uint BadNodeIdUnknown = 0x80340000;
        public const uint BadAttributeIdInvalid = 0x80350000;
        public const uint BadNotReadable = 0x803A0000;
        public const uint BadNotSupported = 0x803D0000;
        public const uint BadNotFound = 0x803E0000;
        public const uint BadNotImplemented = 0x80400000;
        public const uint BadMonitoredItemIdInvalid = 0x80420000;
        public const uint BadMonitoredItemFilterUnsupported = 0x80440000;
        public const uint BadContinuationPointInvalid = 0x804A0000;
        public const uint BadNodeNotInView = 0x804E0000;
        public const uint BadViewIdUnknown = 0x806B0000;
        public const uint BadHistoryOperationInvalid = 0x80710000;
        public const uint BadHistoryOperationUnsupported = 0x80720000;
        public const uint BadConfigurationError = 0x80890000;
        public const uint BadOutOfService = 0x808D0000;
        public const uint BadNoData = 0x809B0000;
        public const uint BadDataUnavailable = 0x809E0000;
        public const uint BadInvalidArgument = 0x80AB0000;
        public const uint BadInvalidState = 0x80AF0000;
        public const uint BadInvalidTimestampArgument = 0x80BD0000;
        public const uint BadViewTimestampInvalid = 0x80C90000;
        public const uint BadViewVersionInvalid = 0x80CB0000;
        public const uint BadAggregateListMismatch = 0x80D40000;
        public const uint BadAggregateNotSupported = 0x80D50000;
        public const uint BadBoundNotFound = 0x80D70000;

        private static Dictionary<uint, string> s_names;

        /// <summary>The symbolic name of a code (info bits ignored), or an empty string when unknown.</summary>
        public static string GetBrowseName(uint code)
        {
            Dictionary<uint, string> names = s_names;
            if (names == null)
            {
                names = new Dictionary<uint, string>();
                foreach (FieldInfo field in typeof(StatusCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (field.IsLiteral && field.FieldType == typeof(uint))
                        names[(uint)field.GetRawConstantValue()] = field.Name;
                }
                s_names = names;
            }
            // Names come only from the few constants declared in this class, so any other
            // specification code gives an empty string here, where the SDK's StatusCodes declares
            // the specification's full set of codes.
            return names.TryGetValue(code & 0xFFFF0000, out string name) ? name : string.Empty;
        }
    }

    /// <summary>The outcome of an operation: a status code with optional text and inner exception.</summary>
    public class ServiceResult
    {
        public ServiceResult(StatusCode code) : this(null, code.Code, null, null, null) { }

        public ServiceResult(uint code, string symbolicId, string namespaceUri)
            : this(null, code, symbolicId, namespaceUri, null) { }

        public ServiceResult(uint code, string symbolicId, string namespaceUri, LocalizedText localizedText)
            : this(null, code, symbolicId, namespaceUri, localizedText) { }

        /// <summary>
        /// The symbolic id and namespace URI are dropped here, and no property returns them, unlike
        /// the SDK's ServiceResult, which keeps them as SymbolicId and NamespaceUri.
        /// </summary>
        public ServiceResult(Exception innerException, uint code, string symbolicId, string namespaceUri, LocalizedText localizedText)
        {
            StatusCode = code;
            LocalizedText = localizedText;
            InnerException = innerException;
        }

        public static ServiceResult Good { get; } = new ServiceResult(StatusCodes.Good);

        public StatusCode StatusCode { get; }
        public LocalizedText LocalizedText { get; }
        public Exception InnerException { get; }

        /// <summary>A null result counts as good.</summary>
        public static bool IsGood(ServiceResult status) => status == null || StatusCode.IsGood(status.StatusCode);
        public static bool IsBad(ServiceResult status) => status != null && StatusCode.IsBad(status.StatusCode);

        public static implicit operator ServiceResult(uint code) => new ServiceResult(code);
        public static implicit operator ServiceResult(StatusCode code) => new ServiceResult(code);

        public override string ToString()
        {
            string text = StatusCode.ToString();
            if (!string.IsNullOrEmpty(LocalizedText?.Text)) text += ": " + LocalizedText.Text;
            return text;
        }
    }

    public class ServiceResultException : Exception
    {
        public ServiceResultException(uint statusCode) : this(new ServiceResult(statusCode)) { }

        public ServiceResultException(uint statusCode, string message)
            : this(new ServiceResult(statusCode, null, null, message)) { }

        public ServiceResultException(ServiceResult status)
            : base(MessageOf(status), status?.InnerException)
        {
            Result = status ?? new ServiceResult(StatusCodes.Bad);
        }

        public ServiceResult Result { get; }
        public uint StatusCode => Result.StatusCode.Code;

        public static ServiceResultException Create(uint code, string format, params object[] args)
        {
            string message = format;
            if (format != null && args != null && args.Length > 0)
            {
                try { message = string.Format(format, args); } catch (FormatException) { }
            }
            return new ServiceResultException(code, message);
        }

        private static string MessageOf(ServiceResult status)
        {
            if (status == null) return "Bad";
            if (!string.IsNullOrEmpty(status.LocalizedText?.Text)) return status.LocalizedText.Text;
            return status.StatusCode.ToString();
        }
    }
}
