/*
 * Signature check that takes the payload, signature and public key, each with an explicit nuint
 * length, and returns a bool.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.Shared;


public interface ITinkInterop {
  bool VerifyPublicKey(nuint payloadSize,
                       byte[] payload,
                       nuint signatureSize,
                       byte[] signature,
                       nuint publicKeySize,
                       byte[] publicKey);
}
