/*
 * Wraps one Send so its binding and headers can come from workflow arguments at run time, with the
 * same steps as BindingScope, and additionally implements IXamlLoadErrorService. CacheMetadata
 * must run first: it registers the arguments that Execute reads and gives the Send a placeholder
 * endpoint when needed; Execute mutates that endpoint's binding before scheduling the Send.
 */
using System;
using System.Activities;
using System.Activities.Presentation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Activities;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.Xml.Linq;
using Microsoft.CSharp.RuntimeBinder;
using System.Windows.Markup;

namespace WelvaLix.Activities.DynamicSend
{
	[DesignTimeVisible(false)]
	[ContentProperty("Body")]
	public sealed class SendScope : NativeActivity, IXamlLoadErrorService
	{
		[DefaultValue(null)]
		[Category("Input")]
		public InArgument<object> Binding { get; set; }


		[DefaultValue(null)]
		[Category("Input")]
		public InArgument<object> Headers { get; set; }

		[Browsable(false)]
		public Send Body { get; set; }

		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
			if (this.Body == null)
			{
				metadata.AddValidationError("Missing a Send Activity in the scope");
			}

			if (this.Body != null && this.Body.Endpoint == null)
			{
				// Without this, Body.Endpoint would be null and Execute's assignment to its
				// Binding would fail.
				this.Body.Endpoint = new Endpoint { Binding = new BasicHttpBinding(), AddressUri = new Uri("http://localhost/Fake") };
			}

			var args = new Collection<RuntimeArgument>();
			if (this.Binding != null)
			{				
				// The required flag applies only once declared; leaving the property unset skips
				// the argument entirely.
				var bindingArg = new RuntimeArgument("Binding", typeof(object), ArgumentDirection.In, true);
				metadata.Bind(this.Binding, bindingArg);
				args.Add(bindingArg);
			}
			
			if (this.Headers != null)
			{			
				var headersArg = new RuntimeArgument("Headers", typeof(object), ArgumentDirection.In, true);
				metadata.Bind(this.Headers, headersArg);
				args.Add(headersArg);
			}

			// Replaces the reflection-based argument discovery with exactly the arguments gathered
			// above.
			metadata.SetArgumentsCollection(args);
			metadata.AddChild(this.Body);
		}

		protected override void Execute(NativeActivityContext context)
		{
			if (this.Headers != null)
			{
				context.Properties.Add("MessageInspector", new SendMessageInspector { MessageHeaders = this.Headers.Get(context) });
			}

			if (this.Binding != null)
			{
				// The value may be a Binding, an XElement or an XML string.
				dynamic binding = this.Binding.Get(context);
				if (binding is XElement || binding is string)
				{
					XElement bindingElement = binding is XElement ? binding : XElement.Parse(binding);
					// Wrapping the element in a <bindings> root lets it be read as a whole
					// BindingsSection.
					var bindingSection = LibHelper.DeserializeSection<BindingsSection>("<bindings>" + bindingElement.ToString() + "</bindings>");
					var bindingCollectionElement = bindingSection.BindingCollections.Find(b => b.BindingName == bindingElement.Name.LocalName);
					// The concrete type comes from the matched collection, not from the element
					// itself.
					var bindingInstance = Activator.CreateInstance(bindingCollectionElement.BindingType) as Binding;
					
					if (bindingCollectionElement.ConfiguredBindings.Count == 1)
						bindingCollectionElement.ConfiguredBindings[0].ApplyConfiguration(bindingInstance);
						
					// This changes the Send object itself rather than a per-execution copy.
					this.Body.Endpoint.Binding = bindingInstance;
				}
				else
				{
					this.Body.Endpoint.Binding = binding;
				}
			}

			context.ScheduleActivity(Body, OnFaulted);
		}

		void OnFaulted(NativeActivityFaultContext faultContext,
						 Exception propagatedException,
						 ActivityInstance propagatedFrom)
		{

		}

		public void ShowXamlLoadErrors(IList<XamlLoadErrorInfo> errors)
		{
		}
	}
}
