// Stand-in for Google.Play.Games.Observables (the client's observable state library), which can't
// be had here: a proto state that publishes each change to its observers.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using Google.Protobuf;

namespace Google.Play.Games.Observables
{
    public interface IAsyncObservable<T>
    {
        /// <summary>
        /// Observes from this call on: the states kept while nobody observed (else the current
        /// one), then each state published, in order; once <paramref name="stopToken" /> is
        /// cancelled, the states already published are still yielded, then the sequence ends.
        /// </summary>
        IAsyncEnumerable<T> ObserveAsync(CancellationToken stopToken);
    }

    public sealed class MutableProtoObservable<T> : IAsyncObservable<T> where T : class, IMessage<T>
    {
        private readonly object _lock = new object();
        private readonly List<Channel<T>> _observers = new List<Channel<T>>();
        // States published while nobody observes, kept for the first observer when they must be
        // processed anyway.
        private readonly Queue<T> _unobserved;
        private T _state;

        public MutableProtoObservable(T initialState, bool processEvenWithoutObservers = false)
        {
            _state = initialState;
            _unobserved = processEvenWithoutObservers ? new Queue<T>() : null;
        }

        /// <summary>
        /// Hands out the state to change; disposing the result publishes it.
        /// </summary>
        public IDisposable Mutate(out T state)
        {
            Monitor.Enter(_lock);
            state = _state;
            return new MutationScope(this);
        }

        public void Commit(T state)
        {
            lock (_lock)
            {
                _state = state;
                Publish();
            }
        }

        public IAsyncEnumerable<T> ObserveAsync(CancellationToken stopToken)
        {
            var channel = Channel.CreateUnbounded<T>();
            lock (_lock)
            {
                // Each state published so far when they were kept, else the current one.
                if (_unobserved == null)
                {
                    channel.Writer.TryWrite(_state.Clone());
                }
                while (_unobserved?.Count > 0)
                {
                    channel.Writer.TryWrite(_unobserved.Dequeue());
                }
                _observers.Add(channel);
            }
            stopToken.Register(() =>
            {
                lock (_lock)
                {
                    _observers.Remove(channel);
                    channel.Writer.TryComplete();
                }
            });
            return channel.Reader.ReadAllAsync();
        }

        private void Publish()
        {
            if (_observers.Count == 0)
            {
                _unobserved?.Enqueue(_state.Clone());
            }
            foreach (var observer in _observers)
            {
                observer.Writer.TryWrite(_state.Clone());
            }
        }

        private sealed class MutationScope : IDisposable
        {
            private MutableProtoObservable<T> _owner;

            public MutationScope(MutableProtoObservable<T> owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                var owner = Interlocked.Exchange(ref _owner, null);
                if (owner != null)
                {
                    try
                    {
                        owner.Publish();
                    }
                    finally
                    {
                        Monitor.Exit(owner._lock);
                    }
                }
            }
        }
    }
}
