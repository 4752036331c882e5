/*
 * Wraps the cancellation token of a GracefulShutdownTokenSource in its own type. CreateForTests
 * builds one around any token without needing a source.
 */
using System.Threading;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    public sealed class GracefulShutdownToken
    {
        public CancellationToken Token { get; }

        public GracefulShutdownToken(GracefulShutdownTokenSource gracefulShutdownTokenSource) : this(
            gracefulShutdownTokenSource.Token)
        {
        }

        private GracefulShutdownToken(CancellationToken token)
        {
            Token = token;
        }

        public static GracefulShutdownToken CreateForTests(CancellationToken token)
        {
            return new GracefulShutdownToken(token);
        }
    }
}
