/*
 * Forwards signature verification to the native tinc.dll export, passing each byte array with an
 * explicit length.
 */
using System.Runtime.InteropServices;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared;

public class TinkInterop : ITinkInterop
{
  public bool VerifyPublicKey(
      nuint payloadSize,
      byte[] payload,
      nuint signatureSize,
      byte[] signature,
      nuint publicKeySize,
      byte[] publicKey)
  {
    return NativeMethods.VerifyPublicKey(payloadSize, payload, signatureSize, signature, publicKeySize,
        publicKey);
  }

  private const string DllName = "tinc.dll";

  private static class NativeMethods
  {
    /// <summary>
    /// Cdecl and the one-byte bool return must agree with the native export. The arrays are
    /// marshalled in only, so the native side's changes are not copied back.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool VerifyPublicKey(
        nuint payloadSize,
        [In] byte[] payload,
        nuint signatureSize,
        [In] byte[] signature,
        nuint publicKeySize,
        [In] byte[] publicKey);
  }
}
