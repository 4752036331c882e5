// The command the BSS sends PPM and the result PPM answers with; hand-written on the protobuf
// runtime. A oneof keeps its value in one field, and each case's number is its field number.
using Google.Protobuf;

namespace Google.Play.Games.PackageManager.Exe.Ipc
{
    /// <summary>
    /// Is the request message for the PpmCommand IPC method: a oneof of five commands, each a Types
    /// message holding one command interface's parameters. Only one command is set at a time; it is
    /// kept in _command, and CommandCase names its kind.
    /// </summary>
    public sealed class PpmCommand : IMessage<PpmCommand>
    {
        /// <summary>
        /// Builds each new PpmCommand through the factory and fills it by MergeFrom.
        /// </summary>
        public static MessageParser<PpmCommand> Parser { get; } = new(() => new PpmCommand());

        /// <summary>
        /// The single slot behind all five command properties. Since only Set writes it, and each
        /// typed property passes its own type, its runtime type matches CommandCase.
        /// </summary>
        private IMessage _command;

        /// <summary>
        /// Is None (0) until a command is set or parsed.
        /// </summary>
        public CommandOneofCase CommandCase { get; private set; }

        public Types.Download Download { get => Get<Types.Download>(CommandOneofCase.Download); set => Set(CommandOneofCase.Download, value); }
        public Types.InstallFiles InstallFiles { get => Get<Types.InstallFiles>(CommandOneofCase.InstallFiles); set => Set(CommandOneofCase.InstallFiles, value); }
        public Types.FinalizeInstallation FinalizeInstallation { get => Get<Types.FinalizeInstallation>(CommandOneofCase.FinalizeInstallation); set => Set(CommandOneofCase.FinalizeInstallation, value); }
        public Types.Uninstall Uninstall { get => Get<Types.Uninstall>(CommandOneofCase.Uninstall); set => Set(CommandOneofCase.Uninstall, value); }
        public Types.Cleanup Cleanup { get => Get<Types.Cleanup>(CommandOneofCase.Cleanup); set => Set(CommandOneofCase.Cleanup, value); }

        /// <summary>
        /// Case values double as field numbers: WriteTo writes _command under (int)CommandCase, so
        /// Uninstall (4) goes out as field 4 and MergeFrom's case 4 restores it. These values and
        /// the MergeFrom cases must change in step.
        /// </summary>
        public enum CommandOneofCase { None = 0, Download = 1, InstallFiles = 2, FinalizeInstallation = 3, Uninstall = 4, Cleanup = 5 }

        /// <summary>
        /// A getter for the wrong case returns null rather than throwing, so after Uninstall is
        /// set, Download reads null.
        /// </summary>
        private T Get<T>(CommandOneofCase oneofCase) where T : class => CommandCase == oneofCase ? (T)_command : null;

        /// <summary>
        /// Any assignment replaces the previous command, and assigning null clears the case to
        /// None.
        /// </summary>
        private void Set(CommandOneofCase oneofCase, IMessage value)
        {
            _command = value;
            CommandCase = value == null ? CommandOneofCase.None : oneofCase;
        }

        /// <summary>
        /// Writes and reparses, so the copy holds its own command message, not this one's.
        /// </summary>
        public PpmCommand Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteMessage((int)CommandCase, _command);
        }

        /// <summary>
        /// Fills this instance in place, so MergeFrom on an already filled command lets a newly
        /// read command field replace the current command.
        /// </summary>
        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    // If more than one command field arrives, the last one read replaces the
                    // others.
                    case 1: Download = input.ReadMessage(Types.Download.Parser); break;
                    case 2: InstallFiles = input.ReadMessage(Types.InstallFiles.Parser); break;
                    case 3: FinalizeInstallation = input.ReadMessage(Types.FinalizeInstallation.Parser); break;
                    case 4: Uninstall = input.ReadMessage(Types.Uninstall.Parser); break;
                    case 5: Cleanup = input.ReadMessage(Types.Cleanup.Parser); break;
                    default: input.SkipLastField(); break;
                }
            }
        }

        /// <summary>
        /// Each nested class mirrors one command interface's parameters and is the message stored
        /// in the matching case of the oneof.
        /// </summary>
        public static class Types
        {
            /// <summary>
            /// IDownloadCommand.DownloadAsync's parameters; a size of null means none was given.
            /// </summary>
            public sealed class Download : IMessage<Download>
            {
                public static MessageParser<Download> Parser { get; } = new(() => new Download());

                public string WpkUrl { get; set; } = "";
                public string LibraryRootPath { get; set; } = "";
                public string PackageName { get; set; } = "";
                public string Version { get; set; } = "";
                /// <summary>
                /// Nullable, unlike the other scalars: field 5 is written only when a size is set
                /// and assigned only when it is read, so a message without field 5 parses back as
                /// null.
                /// </summary>
                public long? WpkSizeBytes { get; set; }
                public bool SkipDecompressionCrcCheck { get; set; }

                public Download Clone() => Parser.ParseFrom(this.ToByteArray());

                /// <summary>
                /// Fields 1 to 4 and field 6 are always passed to the stream; only field 5 depends
                /// on a value being set.
                /// </summary>
                public void WriteTo(CodedOutputStream output)
                {
                    output.WriteString(1, WpkUrl);
                    output.WriteString(2, LibraryRootPath);
                    output.WriteString(3, PackageName);
                    output.WriteString(4, Version);
                    if (WpkSizeBytes.HasValue)
                    {
                        output.WriteInt64(5, WpkSizeBytes.Value, always: true);
                    }
                    output.WriteBool(6, SkipDecompressionCrcCheck);
                }

                /// <summary>
                /// Field numbers other than 1 to 6 are skipped and not kept, so they vanish on
                /// Clone.
                /// </summary>
                public void MergeFrom(CodedInputStream input)
                {
                    uint tag;
                    while ((tag = input.ReadTag()) != 0)
                    {
                        switch (tag >> 3)
                        {
                            case 1: WpkUrl = input.ReadString(); break;
                            case 2: LibraryRootPath = input.ReadString(); break;
                            case 3: PackageName = input.ReadString(); break;
                            case 4: Version = input.ReadString(); break;
                            // Reading field 5 always yields a value, even 0, so the presence of
                            // field 5 alone decides between null and a number.
                            case 5: WpkSizeBytes = input.ReadInt64(); break;
                            case 6: SkipDecompressionCrcCheck = input.ReadBool(); break;
                            default: input.SkipLastField(); break;
                        }
                    }
                }
            }

            /// <summary>
            /// IInstallFilesCommand.InstallFilesAsync's parameters.
            /// </summary>
            public sealed class InstallFiles : IMessage<InstallFiles>
            {
                public static MessageParser<InstallFiles> Parser { get; } = new(() => new InstallFiles());

                public string LibraryRoot { get; set; } = "";
                public string PackageName { get; set; } = "";
                public string Version { get; set; } = "";
                /// <summary>
                /// Starts empty rather than null, and MergeFrom replaces it whenever field 4 is
                /// present.
                /// </summary>
                public byte[] ManifestSignature { get; set; } = System.Array.Empty<byte>();
                public string GameTitle { get; set; } = "";
                /// <summary>
                /// Travels as a signed 64-bit value (field 6), as the interface's long parameter
                /// expects.
                /// </summary>
                public long InstallationSize { get; set; }
                public string IconPath { get; set; } = "";
                public bool EnableIntegrityCheck { get; set; }

                public InstallFiles Clone() => Parser.ParseFrom(this.ToByteArray());

                /// <summary>
                /// Field numbers 1 to 8 follow the parameter order of
                /// IInstallFilesCommand.InstallFilesAsync, and MergeFrom reads them back by the
                /// same numbers.
                /// </summary>
                public void WriteTo(CodedOutputStream output)
                {
                    output.WriteString(1, LibraryRoot);
                    output.WriteString(2, PackageName);
                    output.WriteString(3, Version);
                    output.WriteBytes(4, ManifestSignature);
                    output.WriteString(5, GameTitle);
                    output.WriteInt64(6, InstallationSize);
                    output.WriteString(7, IconPath);
                    output.WriteBool(8, EnableIntegrityCheck);
                }

                public void MergeFrom(CodedInputStream input)
                {
                    uint tag;
                    while ((tag = input.ReadTag()) != 0)
                    {
                        switch (tag >> 3)
                        {
                            case 1: LibraryRoot = input.ReadString(); break;
                            case 2: PackageName = input.ReadString(); break;
                            case 3: Version = input.ReadString(); break;
                            case 4: ManifestSignature = input.ReadBytes(); break;
                            case 5: GameTitle = input.ReadString(); break;
                            case 6: InstallationSize = input.ReadInt64(); break;
                            case 7: IconPath = input.ReadString(); break;
                            // The flag reads false when field 8 is absent, so it stays false
                            // unless the sender sets it.
                            case 8: EnableIntegrityCheck = input.ReadBool(); break;
                            default: input.SkipLastField(); break;
                        }
                    }
                }
            }

            /// <summary>
            /// IFinalizeInstallationCommand.FinalizeInstallationAsync's parameters.
            /// </summary>
            public sealed class FinalizeInstallation : IMessage<FinalizeInstallation>
            {
                public static MessageParser<FinalizeInstallation> Parser { get; } = new(() => new FinalizeInstallation());

                /// <summary>
                /// Finalizing needs only the library root and the package name, with no version.
                /// </summary>
                public string LibraryRoot { get; set; } = "";
                public string PackageName { get; set; } = "";

                public FinalizeInstallation Clone() => Parser.ParseFrom(this.ToByteArray());

                public void WriteTo(CodedOutputStream output)
                {
                    output.WriteString(1, LibraryRoot);
                    output.WriteString(2, PackageName);
                }

                public void MergeFrom(CodedInputStream input)
                {
                    uint tag;
                    while ((tag = input.ReadTag()) != 0)
                    {
                        switch (tag >> 3)
                        {
                            case 1: LibraryRoot = input.ReadString(); break;
                            case 2: PackageName = input.ReadString(); break;
                            default: input.SkipLastField(); break;
                        }
                    }
                }
            }

            /// <summary>
            /// IUninstallCommand.UninstallAsync's parameters.
            /// </summary>
            public sealed class Uninstall : IMessage<Uninstall>
            {
                public static MessageParser<Uninstall> Parser { get; } = new(() => new Uninstall());

                public string LibraryRoot { get; set; } = "";
                public string PackageName { get; set; } = "";
                /// <summary>
                /// Maps to IUninstallCommand's runUninstallOperations flag and reads as false when
                /// field 3 is absent.
                /// </summary>
                public bool RunUninstallOperations { get; set; }

                public Uninstall Clone() => Parser.ParseFrom(this.ToByteArray());

                /// <summary>
                /// LibraryRoot and PackageName keep fields 1 and 2, as in the other commands, and
                /// the flag is field 3.
                /// </summary>
                public void WriteTo(CodedOutputStream output)
                {
                    output.WriteString(1, LibraryRoot);
                    output.WriteString(2, PackageName);
                    output.WriteBool(3, RunUninstallOperations);
                }

                public void MergeFrom(CodedInputStream input)
                {
                    uint tag;
                    while ((tag = input.ReadTag()) != 0)
                    {
                        switch (tag >> 3)
                        {
                            case 1: LibraryRoot = input.ReadString(); break;
                            case 2: PackageName = input.ReadString(); break;
                            case 3: RunUninstallOperations = input.ReadBool(); break;
                            default: input.SkipLastField(); break;
                        }
                    }
                }
            }

            /// <summary>
            /// ICleanupCommand.Cleanup's parameters.
            /// </summary>
            public sealed class Cleanup : IMessage<Cleanup>
            {
                public static MessageParser<Cleanup> Parser { get; } = new(() => new Cleanup());

                public string LibraryRoot { get; set; } = "";
                public string PackageName { get; set; } = "";

                public Cleanup Clone() => Parser.ParseFrom(this.ToByteArray());

                /// <summary>
                /// LibraryRoot and PackageName use fields 1 and 2, as in FinalizeInstallation, and
                /// Cleanup has no further options.
                /// </summary>
                public void WriteTo(CodedOutputStream output)
                {
                    output.WriteString(1, LibraryRoot);
                    output.WriteString(2, PackageName);
                }

                public void MergeFrom(CodedInputStream input)
                {
                    uint tag;
                    while ((tag = input.ReadTag()) != 0)
                    {
                        switch (tag >> 3)
                        {
                            case 1: LibraryRoot = input.ReadString(); break;
                            case 2: PackageName = input.ReadString(); break;
                            default: input.SkipLastField(); break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Is the reply to a PpmCommand: either Success (field 1, an EmptyResponse) or Error (field 2,
    /// a PpmCommandError such as a PpmException's Serialize returns).
    /// </summary>
    public sealed class PpmCommandResult : IMessage<PpmCommandResult>
    {
        public static MessageParser<PpmCommandResult> Parser { get; } = new(() => new PpmCommandResult());

        /// <summary>
        /// Holds whichever result is set. The two properties cast it only when ResultCase matches
        /// theirs.
        /// </summary>
        private IMessage _result;

        public ResultOneofCase ResultCase { get; private set; }

        /// <summary>
        /// Reading Success while the error case is set gives null rather than throwing, and the
        /// same holds the other way round.
        /// </summary>
        public EmptyResponse Success { get => ResultCase == ResultOneofCase.Success ? (EmptyResponse)_result : null; set => Set(ResultOneofCase.Success, value); }
        public PpmCommandError Error { get => ResultCase == ResultOneofCase.Error ? (PpmCommandError)_result : null; set => Set(ResultOneofCase.Error, value); }

        /// <summary>
        /// Success is 1 and Error is 2, the same numbers WriteTo uses as field numbers and
        /// MergeFrom switches on.
        /// </summary>
        public enum ResultOneofCase { None = 0, Success = 1, Error = 2 }

        private void Set(ResultOneofCase oneofCase, IMessage value)
        {
            _result = value;
            // Assigning null to either property leaves ResultCase None.
            ResultCase = value == null ? ResultOneofCase.None : oneofCase;
        }

        public PpmCommandResult Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            // The result case is the field number, so an error result goes out as field 2 holding
            // the PpmCommandError.
            output.WriteMessage((int)ResultCase, _result);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: Success = input.ReadMessage(EmptyResponse.Parser); break;
                    // A later result field replaces an earlier one, so a reply carrying both
                    // parses as whichever came last.
                    case 2: Error = input.ReadMessage(PpmCommandError.Parser); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }
}
