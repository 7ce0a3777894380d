/*
 * Designer template that produces a BindingScope already holding a Send preset for a generic
 * ProcessMessage operation.
 */
using System;
using System.Activities;
using System.Activities.Presentation;
using System.Activities.Presentation.Model;
using System.Activities.Statements;
using System.ServiceModel;
using System.ServiceModel.Activities;
using System.ServiceModel.Description;
using System.Xml.Linq;

namespace WelvaLix.Activities.DynamicSend
{
	public class BindingScopeFactory : IActivityTemplateFactory
	{
		public Activity Create(System.Windows.DependencyObject target)
		{
            var bindingScope = new BindingScope();
            bindingScope.DisplayName = "BindingScope";

            // The endpoint gets a BasicHttpBinding but no address; because it is not null,
            // CacheMetadata does not substitute its placeholder endpoint.
            bindingScope.Body = new Send
            {
                Action = "*",
                OperationName = "ProcessMessage",
                ServiceContractName = XName.Get("IGenericContract"),
                Endpoint = new Endpoint
                {
                    Binding = new BasicHttpBinding()
                }
            };

            return bindingScope;
		}
	}
}
