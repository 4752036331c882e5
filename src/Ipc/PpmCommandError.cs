// The error a failed command answers with: one case per error kind, each with its details;
// hand-written on the protobuf runtime. Each case's number is its field number.
using Google.Protobuf;

namespace Google.Play.Games.PackageManager.Exe.Ipc
{
    /// <summary>
    /// Holds at most one error case at a time: _error carries that case's message, ErrorCase says
    /// which property below may return it, and every other property reads as null.
    /// </summary>
    public sealed class PpmCommandError : IMessage<PpmCommandError>
    {
        /// <summary>
        /// Clone uses this parser, and so can callers reading a PpmCommandError from the wire; each
        /// parse starts from a fresh empty instance and merges the input into it.
        /// </summary>
        public static MessageParser<PpmCommandError> Parser { get; } = new(() => new PpmCommandError());

        /// <summary>
        /// Typed as IMessage so that one field can hold a PpmError, HttpError,
        /// InstallationIntegrityCheckError or DeltaPatchingError; only Set writes it, and always
        /// together with ErrorCase.
        /// </summary>
        private IMessage _error;

        public ErrorOneofCase ErrorCase { get; private set; }

        /// <summary>
        /// Each property reads through Get, so it returns null unless it is the active case, and
        /// writes through Set, so assigning one case drops any other. Assigning null to any of them
        /// clears the active case, whichever it is: with HttpError set, OperationCancelled = null
        /// leaves ErrorCase at None.
        /// </summary>
        public PpmError OperationCancelled { get => Get<PpmError>(ErrorOneofCase.OperationCancelled); set => Set(ErrorOneofCase.OperationCancelled, value); }
        public PpmError ArgumentError { get => Get<PpmError>(ErrorOneofCase.ArgumentError); set => Set(ErrorOneofCase.ArgumentError, value); }
        public PpmError FileNotFoundError { get => Get<PpmError>(ErrorOneofCase.FileNotFoundError); set => Set(ErrorOneofCase.FileNotFoundError, value); }
        public PpmError PathTooLongError { get => Get<PpmError>(ErrorOneofCase.PathTooLongError); set => Set(ErrorOneofCase.PathTooLongError, value); }
        public PpmError IoError { get => Get<PpmError>(ErrorOneofCase.IoError); set => Set(ErrorOneofCase.IoError, value); }
        public PpmError SecurityError { get => Get<PpmError>(ErrorOneofCase.SecurityError); set => Set(ErrorOneofCase.SecurityError, value); }
        public PpmError UnknownError { get => Get<PpmError>(ErrorOneofCase.UnknownError); set => Set(ErrorOneofCase.UnknownError, value); }
        public PpmError SignatureMismatchError { get => Get<PpmError>(ErrorOneofCase.SignatureMismatchError); set => Set(ErrorOneofCase.SignatureMismatchError, value); }
        public PpmError ElevationRequiredError { get => Get<PpmError>(ErrorOneofCase.ElevationRequiredError); set => Set(ErrorOneofCase.ElevationRequiredError, value); }
        public PpmError InternalError { get => Get<PpmError>(ErrorOneofCase.InternalError); set => Set(ErrorOneofCase.InternalError, value); }
        public PpmError DownloadOperationError { get => Get<PpmError>(ErrorOneofCase.DownloadOperationError); set => Set(ErrorOneofCase.DownloadOperationError, value); }
        public PpmError NetworkingError { get => Get<PpmError>(ErrorOneofCase.NetworkingError); set => Set(ErrorOneofCase.NetworkingError, value); }
        public PpmError ResumeDownloadError { get => Get<PpmError>(ErrorOneofCase.ResumeDownloadError); set => Set(ErrorOneofCase.ResumeDownloadError, value); }
        /// <summary>
        /// HttpError, InstallationIntegrityCheckError and DeltaPatchingError carry their own
        /// message types; the other sixteen cases all share PpmError.
        /// </summary>
        public HttpError HttpError { get => Get<HttpError>(ErrorOneofCase.HttpError); set => Set(ErrorOneofCase.HttpError, value); }
        public PpmError OutOfDiskError { get => Get<PpmError>(ErrorOneofCase.OutOfDiskError); set => Set(ErrorOneofCase.OutOfDiskError, value); }
        public PpmError CrcMismatchError { get => Get<PpmError>(ErrorOneofCase.CrcMismatchError); set => Set(ErrorOneofCase.CrcMismatchError, value); }
        public PpmError FileLockedError { get => Get<PpmError>(ErrorOneofCase.FileLockedError); set => Set(ErrorOneofCase.FileLockedError, value); }
        public InstallationIntegrityCheckError InstallationIntegrityCheckError { get => Get<InstallationIntegrityCheckError>(ErrorOneofCase.InstallationIntegrityCheckError); set => Set(ErrorOneofCase.InstallationIntegrityCheckError, value); }
        public DeltaPatchingError DeltaPatchingError { get => Get<DeltaPatchingError>(ErrorOneofCase.DeltaPatchingError); set => Set(ErrorOneofCase.DeltaPatchingError, value); }

        /// <summary>
        /// Renumbering a value changes how earlier bytes are read, because MergeFrom maps field
        /// numbers straight onto these values; None (0) means no case is set and is never accepted
        /// as a field.
        /// </summary>
        public enum ErrorOneofCase
        {
            None = 0,
            OperationCancelled = 1,
            ArgumentError = 2,
            FileNotFoundError = 3,
            PathTooLongError = 4,
            IoError = 5,
            SecurityError = 6,
            UnknownError = 7,
            SignatureMismatchError = 8,
            ElevationRequiredError = 9,
            InternalError = 10,
            DownloadOperationError = 11,
            NetworkingError = 12,
            ResumeDownloadError = 13,
            HttpError = 14,
            OutOfDiskError = 15,
            CrcMismatchError = 16,
            FileLockedError = 17,
            InstallationIntegrityCheckError = 18,
            DeltaPatchingError = 19,
        }

        /// <summary>
        /// The cast runs only when the cases match. Each setter, and each branch of MergeFrom,
        /// stores the message type that its property returns, so the stored object always has the
        /// type being asked for.
        /// </summary>
        private T Get<T>(ErrorOneofCase oneofCase) where T : class => ErrorCase == oneofCase ? (T)_error : null;

        /// <summary>
        /// Stores the value and the case in one step so they always agree: a non-null value makes
        /// oneofCase active, while null resets the case to None and empties _error.
        /// </summary>
        private void Set(ErrorOneofCase oneofCase, IMessage value)
        {
            _error = value;
            ErrorCase = value == null ? ErrorOneofCase.None : oneofCase;
        }

        /// <summary>
        /// Deep copy by a full write-then-parse round trip, so the copy shares no sub-message with
        /// the original and keeps only what WriteTo writes.
        /// </summary>
        public PpmCommandError Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            // Writes only the active case, under its own number: an InternalError goes out as
            // field 10 holding the bytes of its PpmError.
            output.WriteMessage((int)ErrorCase, _error);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            // ReadTag returns 0 at the end of the input, which ends the loop; a tag is the field
            // number shifted left by three, with the wire type in the low three bits.
            while ((tag = input.ReadTag()) != 0)
            {
                // Dropping the wire type leaves the field number: tag 114 is (14 << 3) | 2, so 114
                // >> 3 = 14 selects HttpError.
                var oneofCase = (ErrorOneofCase)(tag >> 3);
                switch (oneofCase)
                {
                    // These three are matched first, each with its own parser; every other number
                    // from 1 to 19 falls into the range below and is read as a PpmError.
                    case ErrorOneofCase.HttpError: HttpError = input.ReadMessage(HttpError.Parser); break;
                    case ErrorOneofCase.InstallationIntegrityCheckError:
                        InstallationIntegrityCheckError = input.ReadMessage(InstallationIntegrityCheckError.Parser);
                        break;
                    case ErrorOneofCase.DeltaPatchingError: DeltaPatchingError = input.ReadMessage(DeltaPatchingError.Parser); break;
                    // Field 5, for example, arrives as tag 42 and is stored as IoError holding a
                    // PpmError. When several cases appear in one input, each Set overwrites the
                    // one before it, so the last case read wins.
                    case > ErrorOneofCase.None and <= ErrorOneofCase.DeltaPatchingError:
                        Set(oneofCase, input.ReadMessage(PpmError.Parser));
                        break;
                    // Numbers outside 1 to 19 are skipped rather than rejected, so an unknown
                    // field leaves ErrorCase and _error as they were.
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    /// <summary>
    /// Details for the sixteen error cases that carry nothing but a debug message.
    /// </summary>
    public sealed class PpmError : IMessage<PpmError>
    {
        public static MessageParser<PpmError> Parser { get; } = new(() => new PpmError());

        /// <summary>
        /// Starts as the empty string rather than null, which is also the value when field 1 is
        /// absent from the input.
        /// </summary>
        public string DebugMessage { get; set; } = "";

        public PpmError Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteString(1, DebugMessage);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: DebugMessage = input.ReadString(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    public sealed class HttpError : IMessage<HttpError>
    {
        public static MessageParser<HttpError> Parser { get; } = new(() => new HttpError());

        /// <summary>
        /// Keeps whatever int the sender set; nothing here checks that it is a valid HTTP status.
        /// </summary>
        public int StatusCode { get; set; }
        public string DebugMessage { get; set; } = "";

        public HttpError Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteInt32(1, StatusCode);
            output.WriteString(2, DebugMessage);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: StatusCode = input.ReadInt32(); break;
                    case 2: DebugMessage = input.ReadString(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    public sealed class InstallationIntegrityCheckError : IMessage<InstallationIntegrityCheckError>
    {
        public static MessageParser<InstallationIntegrityCheckError> Parser { get; } = new(() => new InstallationIntegrityCheckError());

        /// <summary>
        /// Goes out as an int32 varint, which ReadEnum reads back unchanged; the cast keeps a
        /// number other than 0, 1 or 2 as a bare enum value rather than failing.
        /// </summary>
        public Types.ManifestSource Source { get; set; }
        public string RelativePath { get; set; } = "";
        public string DebugMessage { get; set; } = "";

        public InstallationIntegrityCheckError Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteInt32(1, (int)Source);
            output.WriteString(2, RelativePath);
            output.WriteString(3, DebugMessage);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: Source = (Types.ManifestSource)input.ReadEnum(); break;
                    case 2: RelativePath = input.ReadString(); break;
                    case 3: DebugMessage = input.ReadString(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }

        public static class Types
        {
            public enum ManifestSource { Unspecified = 0, Installed = 1, Target = 2 }
        }
    }

    public sealed class DeltaPatchingError : IMessage<DeltaPatchingError>
    {
        public static MessageParser<DeltaPatchingError> Parser { get; } = new(() => new DeltaPatchingError());

        /// <summary>
        /// A plain int, so codes outside ZucchiniExitCode pass through unchanged; a value of 7, for
        /// example, equals ZucchiniExitCode.CrcMismatch once cast.
        /// </summary>
        public int ExitCode { get; set; }
        public string DebugMessage { get; set; } = "";

        public DeltaPatchingError Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteInt32(1, ExitCode);
            output.WriteString(2, DebugMessage);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: ExitCode = input.ReadInt32(); break;
                    case 2: DebugMessage = input.ReadString(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }

        public static class Types
        {
            /// <summary>
            /// The patch tool's exit codes that name which side of the patch is at fault.
            /// </summary>
            public enum ZucchiniExitCode { Unspecified = 0, Failed = 6, CrcMismatch = 7 }
        }
    }
}
