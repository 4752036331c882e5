namespace Google.Play.Games.PackageManager.Exe.Api.InstallFiles.FileOperations
{
    /// <summary>
    /// One change to a file of the installed package, named by its path relative to the install
    /// base folder.
    /// </summary>
    public abstract record FileOperation(string InstallRelativePath);

    /// <summary>
    /// Keeps the installed file as it is.
    /// </summary>
    public sealed record SkipOp(string InstallRelativePath) : FileOperation(InstallRelativePath);

    /// <summary>
    /// Patches the installed file into a temporary file, which then replaces it.
    /// </summary>
    public sealed record PatchOp(string InstallRelativePath, string PatchFileAbsolutePath, string TempPatchedFileAbsolutePath)
        : FileOperation(InstallRelativePath);

    public sealed record DeleteOp(string InstallRelativePath) : FileOperation(InstallRelativePath);

    /// <summary>
    /// Moves an installed file from its source path to <see cref="FileOperation.InstallRelativePath" />.
    /// </summary>
    public sealed record MoveOp(string DestinationPath, string SourceRelativePath) : FileOperation(DestinationPath);

    /// <summary>
    /// Puts the extracted file at the source path in place, over any installed one.
    /// </summary>
    public sealed record UpsertOp(string InstallRelativePath, string SourceAbsolutePath) : FileOperation(InstallRelativePath);
}
