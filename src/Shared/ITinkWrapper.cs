/*
 * Signature check over payload, signature and public-key byte arrays that returns a bool; unlike
 * ITinkInterop, it takes no separate lengths.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.Shared;

using Google.Play.Games.Logging;
using System.IO.Abstractions;

public interface ITinkWrapper {
  bool VerifyPublicKey(byte[] payload, byte[] signature, byte[] publicKey);
}
