/*
 * Pins the parent directories of a file path and returns an IDisposable that the caller disposes
 * when done.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.Shared;

using Google.Play.Games.Logging;
using System;
using System.IO.Abstractions;

public interface IDirectoryPinner {
  IDisposable PinParentDirectories(string filePath);
}
