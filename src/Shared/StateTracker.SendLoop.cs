using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Ipc;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Protobuf;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    public sealed partial class StateTracker
    {
        /// <summary>
        /// Sends each state the tracker publishes to the BSS, in order, each after the previous one
        /// is answered. StopAsync ends the loop once the states already published are sent, so the
        /// last state is not lost; only a graceful shutdown drops them.
        /// </summary>
        private Task StartStateSendLoopAsync<TState>(
            IAsyncObservable<TState> observable,
            IIpcMethod<TState, EmptyResponse, PackageManagerDatagram> ipcMethod)
            where TState : class, IMessage<TState>
        {
            _stateCts = new CancellationTokenSource();
            // Observed before the tracker is handed out, so no state it sets is missed.
            var states = observable.ObserveAsync(_stateCts.Token);
            return Task.Run(async () =>
            {
                await foreach (TState state in states)
                {
                    await SendStateToBssAsync(state, ipcMethod, _gracefulShutdownToken.Token);
                }
            });
        }
    }
}
