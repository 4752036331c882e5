// The state messages PPM reports to the BSS while a command runs; hand-written on the protobuf
// runtime.
using Google.Protobuf;
using Google.Protobuf.Collections;

namespace Google.Play.Games.PackageManager.Exe.Ipc
{
    /// <summary>
    /// Reports the download step: Status gives the phase, Progress is a number set by the sender,
    /// and DownloadMode tells a new download from a resumed one.
    /// </summary>
    public sealed class DownloadStatusState : IMessage<DownloadStatusState>
    {
        /// <summary>
        /// Every message type in this file has one static parser, and each Clone goes through it
        /// with a write-then-parse round trip.
        /// </summary>
        public static MessageParser<DownloadStatusState> Parser { get; } = new(() => new DownloadStatusState());

        public Types.Status Status { get; set; }
        public int Progress { get; set; }
        public Types.PpmDownloadMode DownloadMode { get; set; }

        public DownloadStatusState Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteInt32(1, (int)Status);
            output.WriteInt32(2, Progress);
            output.WriteInt32(3, (int)DownloadMode);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    // Enums are written as int32 varints and read with ReadEnum and a cast, so an
                    // unknown number survives as a bare enum value instead of failing the parse.
                    case 1: Status = (Types.Status)input.ReadEnum(); break;
                    case 2: Progress = input.ReadInt32(); break;
                    case 3: DownloadMode = (Types.PpmDownloadMode)input.ReadEnum(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }

        public static class Types
        {
            public enum Status { Unspecified = 0, Downloading = 1, DownloadComplete = 2, Decompressing = 3, DecompressionComplete = 4 }

            public enum PpmDownloadMode { None = 0, NewDownload = 1, Resume = 2 }
        }
    }

    /// <summary>
    /// Besides the installation paths and Version, this carries the launch Arguments and the
    /// FinalizeStatus outcome.
    /// </summary>
    public sealed class InstallFilesStatusState : IMessage<InstallFilesStatusState>
    {
        public static MessageParser<InstallFilesStatusState> Parser { get; } = new(() => new InstallFilesStatusState());

        public string LauncherPath { get; set; } = "";
        public string InstallationRootPath { get; set; } = "";
        public string WpkManifestPath { get; set; } = "";
        public string WpkManifestSignaturePath { get; set; } = "";
        /// <summary>
        /// Get-only: the list is created with the message and filled by MergeFrom, so callers add
        /// to it rather than replace it.
        /// </summary>
        public RepeatedField<string> Arguments { get; } = new();
        public string Version { get; set; } = "";
        public Types.FinalizeStatus FinalizeStatus { get; set; }

        public InstallFilesStatusState Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteString(1, LauncherPath);
            output.WriteString(2, InstallationRootPath);
            output.WriteString(3, WpkManifestPath);
            output.WriteString(4, WpkManifestSignaturePath);
            // Each argument is written as its own field 5 entry. MergeFrom appends the entries in
            // the order it reads them, so the list round-trips element by element.
            Arguments.ForEach(argument => output.WriteString(5, argument, always: true));
            output.WriteString(6, Version);
            output.WriteInt32(7, (int)FinalizeStatus);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: LauncherPath = input.ReadString(); break;
                    case 2: InstallationRootPath = input.ReadString(); break;
                    case 3: WpkManifestPath = input.ReadString(); break;
                    case 4: WpkManifestSignaturePath = input.ReadString(); break;
                    // Appends rather than assigns: three field 5 entries give three arguments, and
                    // merging into a message that already has arguments adds to its list.
                    case 5: Arguments.Add(input.ReadString()); break;
                    case 6: Version = input.ReadString(); break;
                    case 7: FinalizeStatus = (Types.FinalizeStatus)input.ReadEnum(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }

        public static class Types
        {
            /// <summary>
            /// FinalizeStatus holds Unspecified (0) whenever field 7 is never read.
            /// </summary>
            public enum FinalizeStatus { Unspecified = 0, Success = 1, Failed = 2, FailedWithRequiredOperations = 3 }
        }
    }

    /// <summary>
    /// Counts finalize progress as CompletedOperations out of TotalOperations, so 5 of 12 is
    /// Completed 5, Total 12. UninstallStatus can flag that elevation is required; nothing here
    /// keeps Completed at or below Total.
    /// </summary>
    public sealed class FinalizeStatusState : IMessage<FinalizeStatusState>
    {
        public static MessageParser<FinalizeStatusState> Parser { get; } = new(() => new FinalizeStatusState());

        public int CompletedOperations { get; set; }
        public int TotalOperations { get; set; }
        public Types.UninstallStatus UninstallStatus { get; set; }

        public FinalizeStatusState Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteInt32(1, CompletedOperations);
            output.WriteInt32(2, TotalOperations);
            output.WriteInt32(3, (int)UninstallStatus);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: CompletedOperations = input.ReadInt32(); break;
                    case 2: TotalOperations = input.ReadInt32(); break;
                    case 3: UninstallStatus = (Types.UninstallStatus)input.ReadEnum(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }

        public static class Types
        {
            public enum UninstallStatus { Unspecified = 0, RequiresElevation = 1 }
        }
    }

    /// <summary>
    /// The same two counts as FinalizeStatusState under the same field numbers 1 and 2, without an
    /// uninstall status.
    /// </summary>
    public sealed class UninstallStatusState : IMessage<UninstallStatusState>
    {
        public static MessageParser<UninstallStatusState> Parser { get; } = new(() => new UninstallStatusState());

        public int CompletedOperations { get; set; }
        public int TotalOperations { get; set; }

        public UninstallStatusState Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteInt32(1, CompletedOperations);
            output.WriteInt32(2, TotalOperations);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: CompletedOperations = input.ReadInt32(); break;
                    case 2: TotalOperations = input.ReadInt32(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    /// <summary>
    /// Has no fields: WriteTo writes nothing and MergeFrom skips whatever it is given.
    /// </summary>
    public sealed class EmptyResponse : IMessage<EmptyResponse>
    {
        public static MessageParser<EmptyResponse> Parser { get; } = new(() => new EmptyResponse());

        /// <summary>
        /// There is nothing to copy, so a new instance replaces the round trip the other messages
        /// use.
        /// </summary>
        public EmptyResponse Clone() => new EmptyResponse();

        public void WriteTo(CodedOutputStream output)
        {
            // No fields: an empty message is zero bytes.
        }

        public void MergeFrom(CodedInputStream input)
        {
            // Every field is unknown here, so each one is skipped until ReadTag returns 0; any
            // fields present are dropped rather than rejected.
            while (input.ReadTag() != 0)
            {
                input.SkipLastField();
            }
        }
    }
}
