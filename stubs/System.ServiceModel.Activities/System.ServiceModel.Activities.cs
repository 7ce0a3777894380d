// Stand-in for System.ServiceModel.Activities, WF4's messaging activities, which Mono lacks. Send
// sends one one-way message with its Action and an empty body over Endpoint.Binding to
// Endpoint.AddressUri, through a WCF channel, after calling each ISendMessageCallback execution
// property in scope. Receive is only the XAML type that carries a ServiceContractName.
using System.Activities;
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
                channel.ProcessMessage(Message.CreateMessage(this.Endpoint.Binding.MessageVersion, this.Action));
            }
            factory.Close();
        }
    }

    [ServiceContract]
    interface IGenericContract
    {
        [OperationContract(IsOneWay = true, Action = "*")]
        void ProcessMessage(Message message);
    }
}
