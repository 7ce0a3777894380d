/*
 * Converts between a designer ModelItem holding an argument and that argument's expression,
 * reformatting XML expression text in each direction. Convert reads the item's "Expression"
 * property, indents its ExpressionText when the text begins with "<", and returns that property's
 * value. ConvertBack takes a ModelItem wrapping an ActivityWithResult, collapses XML text onto one
 * line and wraps the activity in a new Argument. Both methods reach ExpressionText through
 * dynamic, so an expression type without a settable property of that name throws at run time.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Activities.Presentation.Model;
using System.Xml.Linq;
using System.Diagnostics;
using System.Activities;
using System.Globalization;

namespace WelvaLix.Activities.DynamicSend.Converters
{
    [ValueConversion(typeof(XElement), typeof(string))]
    public class XmlArgumentToExpressionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object result = null;
            try
            {
                if (value != null)
                {
                    var modelItem = value as ModelItem;

                    if (modelItem != null && modelItem.Properties["Expression"] != null
                        && modelItem.Properties["Expression"].Value != null)
                    {
                        // ComputedValue is the expression object itself, so setting ExpressionText
                        // below changes the stored text in place.
                        dynamic expression = modelItem.Properties["Expression"].ComputedValue;

                        if (expression != null)
                        {
                            if (string.IsNullOrEmpty(expression.ExpressionText) == false && expression.ExpressionText.Trim().StartsWith("<"))
                            {
                                // Default formatting indents the XML for display, and
                                // OmitDuplicateNamespaces drops repeated xmlns declarations;
                                // malformed text that starts with "<" makes Parse throw.
                                expression.ExpressionText = XDocument.Parse(expression.ExpressionText).ToString(SaveOptions.OmitDuplicateNamespaces);
                            }
                        }
                        // Returns the property's ModelItem value, not the ComputedValue used
                        // above.
                        result = modelItem.Properties["Expression"].Value;
                    }
                }
                else
                {
                    Trace.WriteLine("Convert: value is null");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                // The exception is only traced; rethrowing keeps its original stack for the
                // binding.
                throw;
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Argument result = null;
            var argumentDirection = ArgumentDirection.In;

            // If a parameter was supplied and it is a valid value of the ArgumentDirection enumeration
            // use that for the direction of the Argument.
            var s = parameter as string;
            if (!string.IsNullOrEmpty(s))
            {
                // Parsing is case-sensitive: "Out" gives ArgumentDirection.Out, while an unknown
                // name throws and is not caught.
                argumentDirection = (ArgumentDirection)Enum.Parse(typeof(ArgumentDirection), s);
            }

            Activity model = null;

            var activityModel = value as ModelItem;

            if (activityModel != null && typeof(Activity).IsAssignableFrom(activityModel.ItemType))
            {
                model = (Activity)activityModel.GetCurrentValue();
            }

            ActivityWithResult activity = model as ActivityWithResult;

            if (model != null && activity != null)
            {
                Type argumentType;

                // For an In Argument, get the type from the result type of the Activity itself,
                // otherwise use the generic type argument.
                if (argumentDirection == ArgumentDirection.In)
                {
                    argumentType = activity.ResultType;
                }
                else
                {
                    if (activity.ResultType.IsGenericType)
                    {
                        // For example, a result type of Location<string> yields string for Out or
                        // InOut; non-generic result types are kept.
                        argumentType = activity.ResultType.GetGenericArguments()[0];
                    }
                    else
                    {
                        argumentType = activity.ResultType;
                    }
                }

                try
                {
                    dynamic expression = model;
                    if (string.IsNullOrEmpty(expression.ExpressionText) == false && expression.ExpressionText.Trim().StartsWith("<"))
                    {
                        // DisableFormatting puts the XML back on one line, undoing the indentation
                        // that Convert added.
                        expression.ExpressionText = XDocument.Parse(expression.ExpressionText).ToString(SaveOptions.DisableFormatting | SaveOptions.OmitDuplicateNamespaces);
                    }

                    // Creates the Argument subclass matching the direction and type, which then
                    // takes the activity as its expression.
                    result = Argument.Create(argumentType, argumentDirection);
                    result.Expression = expression;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                    throw;
                }
            }

            // Stays null when value is not a ModelItem wrapping an ActivityWithResult.
            return result;
        }
    }
}
