// Stand-in for Google.Play.Games.Ipc (the client's IPC library), which can't be had here: typed
// methods, and a dispatcher that exchanges length-delimited datagrams over a stream, matches
// responses to requests by id and hands incoming requests to their handlers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// The envelope the dispatcher sends: which call it belongs to and the payload.
    /// </summary>
    public interface IIpcDatagram
    {
        long Id { get; set; }
        string Method { get; set; }
        bool IsResponse { get; set; }
        byte[] Payload { get; set; }
    }

    public interface IIpcMethod<TRequest, TResponse, TDatagram>
        where TRequest : IMessage<TRequest> where TResponse : IMessage<TResponse>
    {
        string Name { get; }
        MessageParser<TRequest> RequestParser { get; }
        MessageParser<TResponse> ResponseParser { get; }
    }

    public interface IIpcDispatcher<TDatagram>
    {
        void Request<TRequest, TResponse>(IIpcMethod<TRequest, TResponse, TDatagram> method, TRequest request,
            Action<TResponse> callback) where TRequest : IMessage<TRequest> where TResponse : IMessage<TResponse>;
    }

    public sealed class IpcMethod<TRequest, TResponse, TDatagram> : IIpcMethod<TRequest, TResponse, TDatagram>
        where TRequest : IMessage<TRequest>, new() where TResponse : IMessage<TResponse>, new()
    {
        public IpcMethod(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public MessageParser<TRequest> RequestParser { get; } = new MessageParser<TRequest>(() => new TRequest());
        public MessageParser<TResponse> ResponseParser { get; } = new MessageParser<TResponse>(() => new TResponse());
    }

    public sealed class StreamIpcDispatcher<TDatagram> : IIpcDispatcher<TDatagram>
        where TDatagram : class, IMessage<TDatagram>, IIpcDatagram, new()
    {
        private readonly Stream _stream;
        private readonly MessageParser<TDatagram> _parser = new MessageParser<TDatagram>(() => new TDatagram());
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<long, Action<byte[]>> _pending = new();
        private readonly ConcurrentDictionary<string, Func<byte[], Task<IMessage>>> _handlers = new();
        private readonly List<Task> _handling = new List<Task>();
        private long _nextId;

        public StreamIpcDispatcher(Stream stream)
        {
            _stream = stream;
        }

        public void Request<TRequest, TResponse>(IIpcMethod<TRequest, TResponse, TDatagram> method, TRequest request,
            Action<TResponse> callback) where TRequest : IMessage<TRequest> where TResponse : IMessage<TResponse>
        {
            long id = Interlocked.Increment(ref _nextId);
            _pending[id] = payload => callback(method.ResponseParser.ParseFrom(payload));
            _ = SendAsync(new TDatagram { Id = id, Method = method.Name, Payload = request.ToByteArray() });
        }

        /// <summary>
        /// Answers each incoming request of <paramref name="method" /> with what the handler returns.
        /// </summary>
        public void Handle<TRequest, TResponse>(IIpcMethod<TRequest, TResponse, TDatagram> method,
            Func<TRequest, Task<TResponse>> handler) where TRequest : IMessage<TRequest> where TResponse : IMessage<TResponse>
        {
            _handlers[method.Name] = async payload => await handler(method.RequestParser.ParseFrom(payload));
        }

        /// <summary>
        /// Reads datagrams until the other side closes the stream.
        /// </summary>
        public Task RunAsync() => Task.Factory.StartNew(() =>
        {
            TDatagram datagram;
            while ((datagram = ReadDatagram()) != null)
            {
                if (datagram.IsResponse)
                {
                    if (_pending.TryRemove(datagram.Id, out var callback))
                    {
                        callback(datagram.Payload ?? Array.Empty<byte>());
                    }
                }
                else if (_handlers.TryGetValue(datagram.Method ?? "", out var handler))
                {
                    lock (_handling)
                    {
                        _handling.Add(AnswerAsync(datagram, handler));
                    }
                }
            }
        }, TaskCreationOptions.LongRunning);

        /// <summary>
        /// Completes once every request received so far has been answered.
        /// </summary>
        public Task WhenAnsweredAsync()
        {
            lock (_handling)
            {
                return Task.WhenAll(_handling);
            }
        }

        private TDatagram ReadDatagram()
        {
            try
            {
                return _parser.ParseDelimitedFrom(_stream);
            }
            catch (IOException)
            {
                return null;
            }
        }

        private async Task AnswerAsync(TDatagram request, Func<byte[], Task<IMessage>> handler)
        {
            IMessage response = await handler(request.Payload ?? Array.Empty<byte>());
            await SendAsync(new TDatagram
            {
                Id = request.Id, Method = request.Method, IsResponse = true, Payload = response.ToByteArray()
            });
        }

        private async Task SendAsync(TDatagram datagram)
        {
            await _writeLock.WaitAsync();
            try
            {
                datagram.WriteDelimitedTo(_stream);
                await _stream.FlushAsync();
            }
            finally
            {
                _writeLock.Release();
            }
        }
    }
}
