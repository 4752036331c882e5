using Google.Hpe.Utils;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared;

/// <summary>
/// Thin high-level wrapper around the native Tink implementation for signature verification.
/// </summary>
public sealed class TinkWrapper : ITinkWrapper
{
  private readonly ITinkInterop _tinkInterop;

  public TinkWrapper(ITinkInterop tinkInterop)
  {
    _tinkInterop = Require.NotNull(tinkInterop);
  }

  /// <summary>
  /// Verifies a signature of a payload against a serialized Tink public keyset.
  /// </summary>
  /// <param name="payload">Data that has been signed.</param>
  /// <param name="signature">Signature bytes.</param>
  /// <param name="publicKey">Serialized Tink public keyset bytes.</param>
  public bool VerifyPublicKey(byte[] payload, byte[] signature, byte[] publicKey)
  {
    // Null buffers are rejected here because the native call would otherwise receive a null
    // pointer with a zero length.
    Require.NotNull(payload, nameof(payload));
    Require.NotNull(signature, nameof(signature));
    Require.NotNull(publicKey, nameof(publicKey));

    // Lengths are taken from the arrays themselves, so a size can never exceed its buffer; an
    // empty array is passed with size 0.
    return _tinkInterop.VerifyPublicKey(
        (nuint)payload.Length, payload,
        (nuint)signature.Length, signature,
        (nuint)publicKey.Length, publicKey);
  }
}
