/*
 * Designer template that produces a SendScope already holding a Send preset for a generic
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
	public class SendScopeFactory : IActivityTemplateFactory
	{
		/// <summary>
		/// The target object is not used; every call builds a fresh SendScope and Send, so each
		/// toolbox drop gets its own endpoint instance.
		/// </summary>
		public Activity Create(System.Windows.DependencyObject target)
		{
            var sendScope = new SendScope();
            sendScope.DisplayName = "SendScope";

            sendScope.Body = new Send
            {
                Action = "*",
                OperationName = "ProcessMessage",
                ServiceContractName = XName.Get("IGenericContract"),
                Endpoint = new Endpoint
                {
                    Binding = new BasicHttpBinding()
                }
            };

            return sendScope;
		}
	}
}
