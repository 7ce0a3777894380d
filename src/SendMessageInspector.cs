using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activities;
using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Linq;

namespace WelvaLix.Activities.DynamicSend
{
	/// <summary>
	/// Execution property that adds the scope's headers to the message of each Send in the scope.
	/// MessageHeaders is an XElement or its XML text, each child element being one header, or a
	/// MessageHeader, or an enumerable of them.
	/// </summary>
	public class SendMessageInspector : ISendMessageCallback
	{
		public object MessageHeaders { get; set; }

		public void OnSendMessage(OperationContext operationContext)
		{
			var headers = this.MessageHeaders as IEnumerable<MessageHeader>;
			if (this.MessageHeaders is MessageHeader)
			{
				headers = new MessageHeader[] { (MessageHeader)this.MessageHeaders };
			}
			else if (this.MessageHeaders is XElement || this.MessageHeaders is string)
			{
				XElement xml = this.MessageHeaders as XElement ?? XElement.Parse((string)this.MessageHeaders);
				headers = xml.Elements().Select(e => new ElementHeader(e));
			}

			if (headers != null)
			{
				foreach (MessageHeader header in headers)
					operationContext.OutgoingMessageHeaders.Add(header);
			}
		}

		/// <summary>
		/// A header written as the element itself: its name, namespace, attributes and content.
		/// </summary>
		class ElementHeader : MessageHeader
		{
			readonly XElement element;

			public ElementHeader(XElement element)
			{
				this.element = element;
			}

			public override string Name
			{
				get { return this.element.Name.LocalName; }
			}

			public override string Namespace
			{
				get { return this.element.Name.NamespaceName; }
			}

			protected override void OnWriteStartHeader(XmlDictionaryWriter writer, MessageVersion messageVersion)
			{
				writer.WriteStartElement(this.Name, this.Namespace);
				foreach (XAttribute attribute in this.element.Attributes().Where(a => !a.IsNamespaceDeclaration))
					writer.WriteAttributeString(attribute.Name.LocalName, attribute.Name.NamespaceName, attribute.Value);
			}

			protected override void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion)
			{
				foreach (XNode node in this.element.Nodes())
					node.WriteTo(writer);
			}
		}
	}
}
