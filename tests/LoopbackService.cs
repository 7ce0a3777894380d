using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// An HttpListener on a free loopback port, standing for the called service.
/// </summary>
sealed class LoopbackService : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly string Url;

    public LoopbackService()
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        this.Url = string.Format("http://127.0.0.1:{0}/service/", ((IPEndPoint)tcp.LocalEndpoint).Port);
        tcp.Stop();
        this.listener.Prefixes.Add(this.Url);
        this.listener.Start();
    }

    /// <summary>
    /// Answers one request with the SOAP 1.2 reply, or with 202 Accepted when it is null, and
    /// gives the request's body.
    /// </summary>
    public Task<string> Answer(string reply = null)
    {
        return Task.Run(() =>
        {
            HttpListenerContext context = this.listener.GetContext();
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            if (reply == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.Accepted;
            }
            else
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "application/soap+xml; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
            return body;
        });
    }

    public void Dispose()
    {
        this.listener.Close();
    }
}
