/*
 * Checks the library's send activities against a loopback HTTP service. SendScope and BindingScope
 * must accept the binding as configuration text, an XElement or a Binding object, and the headers
 * as XML text, an XElement, a MessageHeader or an array of them; the request that arrives must
 * carry those headers. The factories must build each activity around a generic Send that takes any
 * action, and a scope with no Send must fail validation.
 */
using System;
using System.Activities;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activities;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml.Linq;
using WelvaLix.Activities.DynamicSend;
using Xunit;

public class ActivityTests
{
    /// <summary>
    /// The h prefix is declared on the wrapper only. The assertions check that each header keeps
    /// its namespace and its attribute, and that a nested child with no namespace survives.
    /// </summary>
    const string Headers = "<headers xmlns:h='urn:h'><h:Tenant level='1'>acme</h:Tenant><h:Trace><id>7</id></h:Trace></headers>";

    const string BasicHttpConfiguration = "<basicHttpBinding><binding maxReceivedMessageSize='12345'/></basicHttpBinding>";

    static void AssertHeaders(XElement envelope)
    {
        // The Header element is looked up in the envelope's own namespace, so the same check
        // serves both SOAP 1.1 and SOAP 1.2 envelopes.
        XElement header = envelope.Element(envelope.Name.Namespace + "Header");
        Assert.Equal("acme", (string)header.Element("{urn:h}Tenant"));
        Assert.Equal("1", (string)header.Element("{urn:h}Tenant").Attribute("level"));
        Assert.Equal("7", (string)header.Element("{urn:h}Trace").Element("id"));
    }

    static string Run(Activity activity, LoopbackService service)
    {
        // The pending answer is taken before Invoke, which returns only once the send is done on
        // this thread. Its Result then gives the request text the service got.
        var answer = service.Answer();
        WorkflowInvoker.Invoke(activity);
        return answer.Result;
    }

    [Fact]
    public void SendScopeSendsHeadersOverTheBindingConfigurationText()
    {
        using (var service = new LoopbackService())
        {
            var scope = (SendScope)new SendScopeFactory().Create(null);
            scope.Body.Endpoint.AddressUri = new Uri(service.Url);
            scope.Binding = new InArgument<object>(context => BasicHttpConfiguration);
            scope.Headers = new InArgument<object>(context => Headers);

            XElement envelope = XElement.Parse(Run(scope, service));

            Assert.Equal("{http://schemas.xmlsoap.org/soap/envelope/}Envelope", envelope.Name.ToString());
            AssertHeaders(envelope);
            // The value 12345 comes only from the configuration text, so this shows the parsed
            // binding was put on the inner Send's endpoint.
            Assert.Equal(12345, ((BasicHttpBinding)scope.Body.Endpoint.Binding).MaxReceivedMessageSize);
        }
    }

    [Fact]
    public void SendScopeSendsOverABindingElementOrObjectWithHeaderObjects()
    {
        using (var service = new LoopbackService())
        {
            var scope = (SendScope)new SendScopeFactory().Create(null);
            scope.Body.Endpoint.AddressUri = new Uri(service.Url);
            scope.Binding = new InArgument<object>(context => XElement.Parse("<customBinding><binding><textMessageEncoding messageVersion='Soap12WSAddressing10'/><httpTransport/></binding></customBinding>"));
            scope.Headers = new InArgument<object>(context => MessageHeader.CreateHeader("Tenant", "urn:h", "acme"));
            string body = Run(scope, service);
            // The messageVersion attribute of textMessageEncoding decides the envelope, which is
            // read back here as Soap12WSAddressing10.
            Assert.Equal(MessageVersion.Soap12WSAddressing10, LibHelper.GetMessageVersion(body));
            Assert.Equal("acme", (string)XElement.Parse(body).Descendants("{urn:h}Tenant").Single());

            // The same scope runs a second time, now with a Binding object and a header array.
            // Soap12 without addressing gives the 2003/05 envelope namespace checked below.
            scope.Binding = new InArgument<object>(context => new CustomBinding(new TextMessageEncodingBindingElement(MessageVersion.Soap12, Encoding.UTF8), new HttpTransportBindingElement()));
            scope.Headers = new InArgument<object>(context => new[] { MessageHeader.CreateHeader("Trace", "urn:h", 7) });
            XElement envelope = XElement.Parse(Run(scope, service));
            Assert.Equal("{http://www.w3.org/2003/05/soap-envelope}Envelope", envelope.Name.ToString());
            Assert.Equal("7", (string)envelope.Descendants("{urn:h}Trace").Single());
        }
    }

    [Fact]
    public void BindingScopeSendsHeadersOverTheBindingConfigurationText()
    {
        using (var service = new LoopbackService())
        {
            var scope = (BindingScope)new BindingScopeFactory().Create(null);
            scope.Body.Endpoint.AddressUri = new Uri(service.Url);
            scope.Binding = new InArgument<object>(context => BasicHttpConfiguration);
            scope.Headers = new InArgument<object>(context => XElement.Parse(Headers));

            AssertHeaders(XElement.Parse(Run(scope, service)));
            Assert.Equal(12345, ((BasicHttpBinding)scope.Body.Endpoint.Binding).MaxReceivedMessageSize);
        }
    }

    [Fact]
    public void TemplatesCreateTheirActivityWithAGenericSend()
    {
        var sendScope = (SendScope)new SendScopeFactory().Create(null);
        var bindingScope = (BindingScope)new BindingScopeFactory().Create(null);
        var queueMessage = (SendQueueMessage)new SendQueueMessageFactory().Create(null);

        // No DisplayName is set on any of them, so each falls back to the name of its type.
        Assert.Equal(new[] { "SendScope", "BindingScope", "SendQueueMessage" }, new Activity[] { sendScope, bindingScope, queueMessage }.Select(a => a.DisplayName));
        foreach (Send send in new[] { sendScope.Body, bindingScope.Body, queueMessage.Body })
        {
            Assert.Equal("*", send.Action);
            Assert.Equal("ProcessMessage", send.OperationName);
            Assert.Equal(XName.Get("IGenericContract"), send.ServiceContractName);
        }
        Assert.IsType<BasicHttpBinding>(sendScope.Body.Endpoint.Binding);
        Assert.IsType<BasicHttpBinding>(bindingScope.Body.Endpoint.Binding);
        Assert.IsType<NetMsmqBinding>(queueMessage.Body.Endpoint.Binding);
    }

    [Fact]
    public void ScopesWithoutBodyAreRefused()
    {
        // A scope created with new instead of a factory has no Body, and its validation error
        // shows up in the exception's message.
        Assert.Contains("Missing a Send Activity in the scope", Assert.Throws<InvalidWorkflowException>(() => WorkflowInvoker.Invoke(new SendScope())).Message);
        Assert.Contains("Missing a Send Activity in the scope", Assert.Throws<InvalidWorkflowException>(() => WorkflowInvoker.Invoke(new BindingScope())).Message);
    }
}
