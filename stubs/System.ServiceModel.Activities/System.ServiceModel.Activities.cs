// Stand-in for System.ServiceModel.Activities, WF4's messaging activities, which Mono lacks. Send
// sends one one-way message with its Action and an empty body over Endpoint.Binding to
// Endpoint.AddressUri, through a WCF channel, after calling each ISendMessageCallback execution
// property in scope; to a net.msmq address it goes to the MSMQ replacement. Receive is only the
// XAML type that carries a ServiceContractName.
using System.Activities;
using System.Linq;
using System.ServiceModel.Channels;
using System.Windows.Markup;
using System.Xml.Linq;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/netfx/2009/xaml/servicemodel", "System.ServiceModel.Activities")]

namespace System.ServiceModel
{
    public class Endpoint
    {
        public Uri AddressUri { get; set; }

        public Binding Binding { get; set; }
    }
}

namespace System.ServiceModel.Activities
{
    public interface ISendMessageCallback
    {
        void OnSendMessage(OperationContext operationContext);
    }

    public sealed class Receive
    {
        public XName ServiceContractName { get; set; }
    }

    public sealed class Send : NativeActivity
    {
        public string Action { get; set; }

        public Endpoint Endpoint { get; set; }

        public string OperationName { get; set; }

        public XName ServiceContractName { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            var factory = new ChannelFactory<IGenericContract>(this.Endpoint.Binding, new EndpointAddress(this.Endpoint.AddressUri));
            IGenericContract channel = factory.CreateChannel();
            using (new OperationContextScope((IContextChannel)channel))
            {
                foreach (var property in context.Properties)
                {
                    var callback = property.Value as ISendMessageCallback;
                    if (callback != null)
                        callback.OnSendMessage(OperationContext.Current);
                }
                Message message = Message.CreateMessage(this.Endpoint.Binding.MessageVersion, this.Action);
                if (this.Endpoint.AddressUri.Scheme == "net.msmq")
                {
                    this.Enqueue(message);
                }
                else
                {
                    channel.ProcessMessage(message);
                    factory.Close();
                }
            }
        }

        // Mono's MSMQ channel can't send nor close: the envelope text goes to the MSMQ replacement,
        // net.msmq://host/private/name being the queue host\private$\name.
        void Enqueue(Message message)
        {
            string path = this.Endpoint.AddressUri.Host + "\\private$\\" + Uri.UnescapeDataString(this.Endpoint.AddressUri.Segments.Last());
            if (!System.Messaging.MessageQueue.Exists(path))
                throw new EndpointNotFoundException(string.Format("The queue '{0}' does not exist", path));

            var queue = new System.Messaging.MessageQueue(path);
            if (queue.Transactional != ((NetMsmqBinding)this.Endpoint.Binding).ExactlyOnce)
                throw new InvalidOperationException(string.Format("The binding's ExactlyOnce must match the queue '{0}', whose Transactional is {1}", path, queue.Transactional));

            message.Headers.CopyHeadersFrom(OperationContext.Current.OutgoingMessageHeaders);
            queue.Send(message.ToString());
        }
    }

    [ServiceContract]
    interface IGenericContract
    {
        [OperationContract(IsOneWay = true, Action = "*")]
        void ProcessMessage(Message message);
    }
}
