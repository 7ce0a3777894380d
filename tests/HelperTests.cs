/*
 * Checks the static helpers one case at a time. MessageHelper must write, read and copy messages.
 * LibHelper must map message versions, read an envelope's version, read XAML namespaces and
 * contract names, format collections and parse configuration sections. WsdlHelper must import
 * metadata from a file path, a file URI or an HTTP endpoint. The message tests build a fresh
 * message each time because a WCF message can be read only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activities;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.Xml.Linq;
using WelvaLix.Activities.DynamicSend;
using Xunit;

public class HelperTests
{
    static Message NewMessage()
    {
        // The é in the body checks that text outside ASCII survives both writing and reading.
        return Message.CreateMessage(MessageVersion.Soap11, "urn:act", new XElement("{urn:t}Body", "caf\u00e9").CreateReader());
    }

    [Fact]
    public void MessageHelperWritesAndCopiesMessages()
    {
        Assert.Contains("<Body xmlns=\"urn:t\">caf\u00e9</Body>", MessageHelper.ToString(NewMessage()));
        Assert.Equal("caf\u00e9", (string)MessageHelper.ToXml(NewMessage()).Element("{http://schemas.xmlsoap.org/soap/envelope/}Body").Element("{urn:t}Body"));

        using (MessageBuffer buffer = NewMessage().CreateBufferedCopy(int.MaxValue))
        {
            XElement first = MessageHelper.ToXml(buffer);
            Assert.Equal("caf\u00e9", (string)first.Descendants("{urn:t}Body").Single());
            // Reading the same buffer twice must give the same XML, so ToXml must leave the buffer
            // usable.
            Assert.Equal(first.ToString(), MessageHelper.ToXml(buffer).ToString());
            Assert.Equal("urn:act", MessageHelper.Copy(buffer).Headers.Action);
        }

        Message message = NewMessage();
        // The original variable is read after the copy, so Copy must leave a readable message
        // there rather than a consumed one.
        Message copy = MessageHelper.Copy(ref message);
        Assert.NotSame(message, copy);
        Assert.Equal(copy.GetReaderAtBodyContents().ReadOuterXml(), message.GetReaderAtBodyContents().ReadOuterXml());

        // A null message or a null buffer gives null rather than an exception.
        message = null;
        Assert.Null(MessageHelper.Copy(ref message));
        Assert.Null(MessageHelper.Copy((MessageBuffer)null));
    }

    [Fact]
    public void LibHelperMapsMessageVersions()
    {
        // Mapping works both ways and by name. A null version maps to Unknown, while Unknown and a
        // name that is not a version both throw ArgumentException.
        Assert.Same(MessageVersion.Soap12WSAddressing10, LibHelper.MessageVersion(MessageVersionOption.Soap12WSAddressing10));
        Assert.Equal(MessageVersionOption.Soap11, LibHelper.MessageVersion(MessageVersion.Soap11));
        Assert.Equal(MessageVersionOption.Unknown, LibHelper.MessageVersion((MessageVersion)null));
        Assert.Same(MessageVersion.None, LibHelper.MessageVersion("None"));

        Assert.Throws<ArgumentException>(() => LibHelper.MessageVersion("Soap13"));
        Assert.Throws<ArgumentException>(() => LibHelper.MessageVersion(MessageVersionOption.Unknown));
    }

    [Fact]
    public void LibHelperReadsTheVersionOfAnEnvelope()
    {
        // The {0} slot takes the addressing namespace, and SOAP 1.2 with WS-Addressing 1.0 gives
        // Soap12WSAddressing10. An unknown addressing namespace, an envelope with no SOAP
        // namespace, or empty text all give null.
        var envelope = "<s:Envelope xmlns:s='http://www.w3.org/2003/05/soap-envelope' xmlns:a='{0}'><s:Header><a:Action>urn:x</a:Action></s:Header><s:Body/></s:Envelope>";
        Assert.Equal(MessageVersion.Soap12WSAddressing10, LibHelper.GetMessageVersion(string.Format(envelope, "http://www.w3.org/2005/08/addressing")));

        Assert.Null(LibHelper.GetMessageVersion(string.Format(envelope, "urn:other-addressing")));
        Assert.Null(LibHelper.GetMessageVersion("<Envelope><Body/></Envelope>"));
        Assert.Null(LibHelper.GetMessageVersion(""));
    }

    /// <summary>
    /// The contract name 'o:IOrders' resolves through the o prefix declared on the root. Of the two
    /// Receive elements, the first one's contract is the one expected.
    /// </summary>
    const string Xaml = @"<x:Array Type='p:Receive' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:p='http://schemas.microsoft.com/netfx/2009/xaml/servicemodel' xmlns:o='urn:orders'>
  <p:Receive ServiceContractName='o:IOrders' />
  <p:Receive ServiceContractName='o:IOther' />
</x:Array>";

    /// <summary>
    /// The leading {} escapes the braces, so the attribute holds the expanded name itself rather
    /// than a markup extension.
    /// </summary>
    const string ExpandedXaml = @"<x:Array Type='p:Receive' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:p='http://schemas.microsoft.com/netfx/2009/xaml/servicemodel'>
  <p:Receive ServiceContractName='{}{http://tempuri.org/}IService' />
</x:Array>";

    [Fact]
    public void LibHelperReadsXamlNamespacesAndContractName()
    {
        // Mono's XAML schema context fails once WindowsBase is loaded, as the templates load it.
        AppDomain domain = AppDomain.CreateDomain("xaml", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            // The results come back as domain data, since strings pass between domains. The domain
            // is unloaded in finally even when the callback throws.
            domain.DoCallBack(ReadXaml);
            Assert.Equal("urn:orders", domain.GetData("o"));
            Assert.Equal("{urn:orders}IOrders", domain.GetData("contract"));
            Assert.Equal("{http://tempuri.org/}IService", domain.GetData("expanded"));
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    static void ReadXaml()
    {
        // A host of workflow services has the assembly of Receive loaded.
        GC.KeepAlive(typeof(Receive).Assembly);
        AppDomain.CurrentDomain.SetData("o", LibHelper.GetNamespaces(Xaml)["o"]);
        AppDomain.CurrentDomain.SetData("contract", LibHelper.GetContractName(Xaml).ToString());
        AppDomain.CurrentDomain.SetData("expanded", LibHelper.GetContractName(ExpandedXaml).ToString());
    }

    [Fact]
    public void LibHelperFormatsCollections()
    {
        var dic = new Dictionary<string, int> { { "a", 1 }, { "b", 2 } };
        // Dictionary entries print as [key, value] joined by spaces, and other items are joined by
        // a comma and a space. Nested collections print recursively, and a null item prints as {}.
        Assert.Equal("{[a, 1] [b, 2]}", LibHelper.ToString(dic));
        Assert.Equal("{{d, {[a, 1] [b, 2]}}}", LibHelper.ToString(new Dictionary<string, Dictionary<string, int>> { { "d", dic } }));
        Assert.Equal("{1, 2}", LibHelper.ToString(new List<int> { 1, 2 }));
        Assert.Equal("{{[a, 1] [b, 2]}, {}}", LibHelper.ToString(new List<Dictionary<string, int>> { dic, null }));
    }

    [Fact]
    public void LibHelperDeserializesAConfigurationSection()
    {
        // Whitespace before the root element is accepted. An unknown element fails with a plain
        // Exception whose message names the section's full type.
        var section = LibHelper.DeserializeSection<BindingsSection>("\r\n <bindings><basicHttpBinding><binding maxReceivedMessageSize=\"12345\"/></basicHttpBinding></bindings>");
        var binding = new BasicHttpBinding();
        section.BasicHttpBinding.ConfiguredBindings[0].ApplyConfiguration(binding);
        Assert.Equal(12345, binding.MaxReceivedMessageSize);

        var e = Assert.Throws<Exception>(() => LibHelper.DeserializeSection<BindingsSection>("<bindings><noSuchBinding/></bindings>"));
        Assert.StartsWith("DeserializeSection<System.ServiceModel.Configuration.BindingsSection> failed, ", e.Message);
    }

    /// <summary>
    /// Holds one WSDL section with a single portType, a SOAP binding over HTTP and one port, so
    /// exactly one endpoint can be imported.
    /// </summary>
    const string Metadata = @"<wsx:Metadata xmlns:wsx='http://schemas.xmlsoap.org/ws/2004/09/mex'>
  <wsx:MetadataSection Dialect='http://schemas.xmlsoap.org/wsdl/' Identifier='urn:orders'>
    <wsdl:definitions targetNamespace='urn:orders' xmlns:wsdl='http://schemas.xmlsoap.org/wsdl/' xmlns:soap='http://schemas.xmlsoap.org/wsdl/soap/' xmlns:tns='urn:orders'>
      <wsdl:message name='PlaceRequest'/>
      <wsdl:portType name='IOrders'>
        <wsdl:operation name='Place'><wsdl:input message='tns:PlaceRequest'/></wsdl:operation>
      </wsdl:portType>
      <wsdl:binding name='OrdersBinding' type='tns:IOrders'>
        <soap:binding transport='http://schemas.xmlsoap.org/soap/http'/>
        <wsdl:operation name='Place'><soap:operation soapAction='urn:orders/Place'/><wsdl:input><soap:body use='literal'/></wsdl:input></wsdl:operation>
      </wsdl:binding>
      <wsdl:service name='Orders'>
        <wsdl:port name='OrdersPort' binding='tns:OrdersBinding'><soap:address location='http://127.0.0.1/orders'/></wsdl:port>
      </wsdl:service>
    </wsdl:definitions>
  </wsx:MetadataSection>
</wsx:Metadata>";

    static void AssertOrdersEndpoint(System.ServiceModel.Description.WsdlImporter importer)
    {
        var endpoint = Assert.Single(importer.ImportAllEndpoints());
        Assert.Equal("IOrders", endpoint.Contract.Name);
        Assert.Equal(new Uri("http://127.0.0.1/orders"), endpoint.Address.Uri);
    }

    [Fact]
    public void WsdlHelperReadsAMetadataFile()
    {
        // A unique temp name keeps runs apart. The same file is read once by path and once as a
        // file URI, and it is deleted in finally.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        File.WriteAllText(path, Metadata);
        try
        {
            AssertOrdersEndpoint(WsdlHelper.GetWsdlMetadata(path));
            AssertOrdersEndpoint(WsdlHelper.GetWsdlMetadata(new Uri(path).AbsoluteUri));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void WsdlHelperReadsAnHttpMetadataEndpoint()
    {
        using (var service = new LoopbackService())
        {
            // The canned reply is a SOAP 1.2 WS-Addressing envelope with the WS-Transfer
            // GetResponse action and the metadata as its body, which is the reply a metadata
            // exchange Get expects.
            service.Answer("<s:Envelope xmlns:s='http://www.w3.org/2003/05/soap-envelope' xmlns:a='http://www.w3.org/2005/08/addressing'><s:Header><a:Action s:mustUnderstand='1'>http://schemas.xmlsoap.org/ws/2004/09/transfer/GetResponse</a:Action></s:Header><s:Body>" + Metadata + "</s:Body></s:Envelope>");
            AssertOrdersEndpoint(WsdlHelper.GetWsdlMetadata(service.Url));
        }
    }

    [Fact]
    public void WsdlHelperRefusesMissingFilesAndOtherSchemes()
    {
        // A missing file and an ftp address both fail with a plain Exception; the second message
        // names the scheme.
        Assert.Equal("File doesn't exist", Assert.Throws<Exception>(() => WsdlHelper.GetWsdlMetadata(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"))).Message);
        Assert.Equal("Not supported schema 'ftp' for metadata exchange", Assert.Throws<Exception>(() => WsdlHelper.GetWsdlMetadata("ftp://127.0.0.1/mex")).Message);
    }
}
