// The envelope of every call between the BSS and PPM; hand-written on the protobuf runtime.
using Google.Play.Games.Ipc;
using Google.Protobuf;

namespace Google.Play.Games.PackageManager.Exe.Ipc
{
    /// <summary>
    /// Wraps one IPC call or reply: the Id, the method name, a response flag and the serialized
    /// payload, as fields 1 to 4. The payload stays raw bytes here, so this type needs no knowledge
    /// of the command or state messages inside it.
    /// </summary>
    public sealed class PackageManagerDatagram : IMessage<PackageManagerDatagram>, IIpcDatagram
    {
        public static MessageParser<PackageManagerDatagram> Parser { get; } = new(() => new PackageManagerDatagram());

        public long Id { get; set; }
        public string Method { get; set; } = "";
        public bool IsResponse { get; set; }
        /// <summary>
        /// Starts as an empty array, so a new datagram's Payload is not null until something
        /// assigns it.
        /// </summary>
        public byte[] Payload { get; set; } = System.Array.Empty<byte>();

        public PackageManagerDatagram Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteInt64(1, Id);
            output.WriteString(2, Method);
            output.WriteBool(3, IsResponse);
            output.WriteBytes(4, Payload);
        }

        /// <summary>
        /// Fields overwrite when repeated, so a second Payload field replaces the first instead of
        /// being appended.
        /// </summary>
        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: Id = input.ReadInt64(); break;
                    case 2: Method = input.ReadString(); break;
                    case 3: IsResponse = input.ReadBool(); break;
                    case 4: Payload = input.ReadBytes(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    /// <summary>
    /// The calls between the BSS and PPM: the command (BSS to PPM) and the states (PPM to BSS).
    /// </summary>
    public static class IpcMethods
    {
        /// <summary>
        /// Each descriptor pairs a request type, a response type and the datagram type with a name
        /// string. Only PpmCommandMethod returns a real result; the four status-state methods reply
        /// with EmptyResponse.
        /// </summary>
        public static readonly IIpcMethod<PpmCommand, PpmCommandResult, PackageManagerDatagram> PpmCommandMethod =
            new IpcMethod<PpmCommand, PpmCommandResult, PackageManagerDatagram>("PpmCommand");

        /// <summary>
        /// The four state methods carry progress from PPM back to the BSS, one each for Download,
        /// InstallFiles, FinalizeInstallation and Uninstall. Cleanup has none.
        /// </summary>
        public static readonly IIpcMethod<DownloadStatusState, EmptyResponse, PackageManagerDatagram> DownloadStatusStateMethod =
            new IpcMethod<DownloadStatusState, EmptyResponse, PackageManagerDatagram>("DownloadStatusState");

        public static readonly IIpcMethod<InstallFilesStatusState, EmptyResponse, PackageManagerDatagram> InstallFilesStatusStateMethod =
            new IpcMethod<InstallFilesStatusState, EmptyResponse, PackageManagerDatagram>("InstallFilesStatusState");

        public static readonly IIpcMethod<FinalizeStatusState, EmptyResponse, PackageManagerDatagram> FinalizeStatusStateMethod =
            new IpcMethod<FinalizeStatusState, EmptyResponse, PackageManagerDatagram>("FinalizeStatusState");

        public static readonly IIpcMethod<UninstallStatusState, EmptyResponse, PackageManagerDatagram> UninstallStatusStateMethod =
            new IpcMethod<UninstallStatusState, EmptyResponse, PackageManagerDatagram>("UninstallStatusState");
    }
}
