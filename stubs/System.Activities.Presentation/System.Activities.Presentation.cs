// Stand-in for System.Activities.Presentation, the WF4 designer, which Mono lacks: only the
// interfaces that the library's activities and toolbox templates implement, so that they load.
using System.Collections.Generic;
using System.Windows;

namespace System.Activities.Presentation
{
    public interface IActivityTemplateFactory
    {
        Activity Create(DependencyObject target);
    }

    public interface IXamlLoadErrorService
    {
        void ShowXamlLoadErrors(IList<XamlLoadErrorInfo> errors);
    }

    public class XamlLoadErrorInfo
    {
    }
}
