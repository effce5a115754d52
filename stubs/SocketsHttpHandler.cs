// Stand-in for System.Net.Http.SocketsHttpHandler, which .NET Framework 4.8 lacks: only ConnectCallback.
// Each request gets its own stream from the callback and speaks HTTP/1.1 over it with Connection: close.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http
{
    /// <summary>
    /// Empty here; the .NET class carries DnsEndPoint and InitialRequestMessage.
    /// </summary>
    public sealed class SocketsHttpConnectionContext
    {
    }

    public sealed class SocketsHttpHandler : HttpMessageHandler
    {
        public Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>> ConnectCallback { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A null ConnectCallback throws here, while .NET then connects to the request's host
            // by itself.
            using var stream = await ConnectCallback(new SocketsHttpConnectionContext(), cancellationToken);

            var body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync();
            var head = new StringBuilder();
            head.Append($"{request.Method} {request.RequestUri.PathAndQuery} HTTP/1.1\r\nHost: {request.RequestUri.Authority}\r\n");
            if (body != null)
                request.Content.Headers.ContentLength = body.Length;
            foreach (var header in body == null ? request.Headers : request.Headers.Concat(request.Content.Headers))
                head.Append($"{header.Key}: {string.Join(", ", header.Value)}\r\n");
            head.Append("Connection: close\r\n\r\n");

            var headBytes = Encoding.UTF8.GetBytes(head.ToString());
            await stream.WriteAsync(headBytes, 0, headBytes.Length, cancellationToken);
            if (body != null)
                await stream.WriteAsync(body, 0, body.Length, cancellationToken);
            await stream.FlushAsync(cancellationToken);

            var reader = new ResponseReader(stream, cancellationToken);
            var status = (await reader.ReadLineAsync() ?? throw new HttpRequestException("connection closed before a response")).Split(new[] { ' ' }, 3);
            var response = new HttpResponseMessage((HttpStatusCode)int.Parse(status[1], CultureInfo.InvariantCulture))
            {
                ReasonPhrase = status.Length > 2 ? status[2] : "",
                RequestMessage = request
            };

            var contentHeaders = new Collections.Generic.List<(string, string)>();
            string line;
            while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
            {
                var colon = line.IndexOf(':');
                var name = line.Substring(0, colon).Trim();
                var value = line.Substring(colon + 1).Trim();
                if (!response.Headers.TryAddWithoutValidation(name, value))
                    contentHeaders.Add((name, value));
            }

            byte[] content;
            if (response.Headers.TransferEncodingChunked == true)
            {
                using var buffer = new MemoryStream();
                int size;
                while ((size = int.Parse((await reader.ReadLineAsync()).Split(';')[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture)) > 0)
                {
                    var chunk = await reader.ReadAsync(size);
                    buffer.Write(chunk, 0, chunk.Length);
                    await reader.ReadLineAsync();
                }
                content = buffer.ToArray();
            }
            else
            {
                var length = contentHeaders.Find(h => string.Equals(h.Item1, "Content-Length", StringComparison.OrdinalIgnoreCase)).Item2;
                content = await reader.ReadAsync(length == null ? -1 : int.Parse(length, CultureInfo.InvariantCulture));
            }

            response.Content = new ByteArrayContent(content);
            foreach (var (name, value) in contentHeaders)
                response.Content.Headers.TryAddWithoutValidation(name, value);

            return response;
        }

        private sealed class ResponseReader(Stream stream, CancellationToken cancellationToken)
        {
            private readonly byte[] _buffer = new byte[8192];
            private int _pos;
            private int _len;

            private async Task<bool> FillAsync()
            {
                if (_pos < _len) return true;
                _pos = 0;
                _len = await stream.ReadAsync(_buffer, 0, _buffer.Length, cancellationToken);
                return _len > 0;
            }

            public async Task<string> ReadLineAsync()
            {
                var line = new MemoryStream();
                while (await FillAsync())
                {
                    var b = _buffer[_pos++];
                    if (b == '\n')
                        return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
                    line.WriteByte(b);
                }
                return line.Length > 0 ? Encoding.UTF8.GetString(line.ToArray()) : null;
            }

            // Reads count bytes, or to the end of the stream when count is -1.
            public async Task<byte[]> ReadAsync(int count)
            {
                var bytes = new MemoryStream();
                while ((count < 0 || bytes.Length < count) && await FillAsync())
                {
                    var n = count < 0 ? _len - _pos : Math.Min(_len - _pos, count - (int)bytes.Length);
                    bytes.Write(_buffer, _pos, n);
                    _pos += n;
                }
                return bytes.ToArray();
            }
        }
    }
}
