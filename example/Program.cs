/*
 * Runs the library's activities end to end from a console. It creates a private queue, sends a
 * SendQueueMessage built by its factory, and prints the newest message in that queue. It then
 * sends a SendScope with the same header XML to a one-shot HTTP listener on a free loopback port,
 * and prints the request body that listener got.
 */
using System;
using System.Activities;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using WelvaLix.Activities.DynamicSend;

/// <summary>
/// Runs the activities as a workflow host does: sends to a private queue that CreateQueue made,
/// then sends with SendScope to a loopback HTTP listener, and prints what arrived.
/// </summary>
class Program
{
    const string Headers = "<headers><Tenant xmlns='urn:example'>acme</Tenant></headers>";

    static void Main()
    {
        WorkflowInvoker.Invoke(new CreateQueue { QueueName = @"private$\orders", Label = "Orders" });
        var sendQueueMessage = (SendQueueMessage)new SendQueueMessageFactory().Create(null);
        sendQueueMessage.QueueName = "orders";
        sendQueueMessage.TimeToLive = TimeSpan.FromMinutes(5);
        sendQueueMessage.Headers = new InArgument<object>(context => Headers);
        WorkflowInvoker.Invoke(sendQueueMessage);
        Console.WriteLine("Queue orders holds:");
        // Last gives the newest message, since the queue may still hold messages from earlier
        // runs.
        Console.WriteLine(new MessageQueue(@".\private$\orders").GetAllMessages().Last().Body);

        // Port 0 lets the system pick a free port. The TCP listener is stopped at once so that the
        // HttpListener can take that port for the URL.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        string url = string.Format("http://127.0.0.1:{0}/orders/", ((IPEndPoint)tcp.LocalEndpoint).Port);
        tcp.Stop();
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add(url);
            listener.Start();
            // GetContext blocks until one request arrives, so it waits on a pool thread while
            // Invoke sends on this one. A 202 with an empty response is enough for a one-way send.
            Task<string> received = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.StatusCode = (int)HttpStatusCode.Accepted;
                context.Response.Close();
                return body;
            });

            var sendScope = (SendScope)new SendScopeFactory().Create(null);
            sendScope.Body.Endpoint.AddressUri = new Uri(url);
            sendScope.Binding = new InArgument<object>(context => "<basicHttpBinding><binding maxReceivedMessageSize='65536'/></basicHttpBinding>");
            sendScope.Headers = new InArgument<object>(context => Headers);
            WorkflowInvoker.Invoke(sendScope);
            Console.WriteLine("The service at " + url + " received:");
            // Result waits for the listener task if the request has not been read yet.
            Console.WriteLine(received.Result);
        }
    }
}
