// Stand-in for the product's feedback endpoint, which can't be had here: an HttpListener on a
// loopback URL that hands each posted body to a callback and answers 200, or 500 when the callback
// throws. The console program in this folder and the library's tests both run it.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace FeedbackServer
{
    public class FeedbackListener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        private readonly Action<string> _onBody;

        public FeedbackListener(string url, Action<string> onBody)
        {
            _onBody = onBody;
            _listener.Prefixes.Add(url);
            _listener.Start();
            Task.Run(Listen);
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                context.Response.StatusCode = 200;
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    try
                    {
                        _onBody(await reader.ReadToEndAsync());
                    }
                    catch (Exception)
                    {
                        context.Response.StatusCode = 500;
                    }
                }

                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
