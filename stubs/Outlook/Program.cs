// Stand-in for Outlook itself: it loads the add-in as Outlook does and shows what a user would
// see of its context-menu buttons, then clicks each button that is visible and enabled.
// Arguments: Outlook's version, then the selected items, each contact:ENTRYID or another kind
// such as mail:ENTRYID.
using System;
using System.Linq;
using System.Xml.Linq;
using OutlookAddin42010;
using OutlookStubs;

class Program
{
    static void Main(string[] args)
    {
        OutlookApplication application = new OutlookApplication(args[0]);
        OutlookSelection selection = new OutlookSelection(application, args.Skip(1).Select(arg =>
            arg.StartsWith("contact:") ? new Contact(arg.Substring(8)) : new Item(arg.Substring(arg.IndexOf(':') + 1))));

        object ribbon = new ThisAddIn(application).CreateRibbonExtensibilityObject();
        XElement customUI = XElement.Parse(((Microsoft.Office.Core.IRibbonExtensibility)ribbon).GetCustomUI("Microsoft.Outlook.Explorer"));
        Call(ribbon, customUI, "onLoad", new RibbonUI());
        foreach (XElement button in customUI.Descendants(customUI.Name.Namespace + "button"))
        {
            RibbonControl control = new RibbonControl((string)button.Attribute("id"), selection);
            bool visible = (bool)Call(ribbon, button, "getVisible", control);
            bool enabled = (bool)Call(ribbon, button, "getEnabled", control);
            Console.WriteLine("{0}: \"{1}\" visible {2}, enabled {3}", button.Parent.Attribute("idMso").Value,
                Call(ribbon, button, "getLabel", control), visible, enabled);
            if (visible && enabled)
            {
                Console.WriteLine("click");
                Call(ribbon, button, "onAction", control);
            }
        }
    }

    /// <summary>
    /// Calls the callback that the element's attribute names, by name, as Outlook does.
    /// </summary>
    static object Call(object ribbon, XElement element, string attribute, object argument)
    {
        return ribbon.GetType().GetMethod(element.Attribute(attribute).Value).Invoke(ribbon, new[] { argument });
    }
}
