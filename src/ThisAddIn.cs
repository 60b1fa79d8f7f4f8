using Office = Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookAddin42010
{
    /// <summary>
    /// The add-in's start. Outlook's add-in runtime creates it with Outlook's application and asks
    /// it for the ribbon extension.
    /// </summary>
    public class ThisAddIn
    {
        private Outlook.Application m_OlApplication;

        public ThisAddIn(Outlook.Application application)
        {
            m_OlApplication = application;
        }

        public Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new OcmAddIn(m_OlApplication);
        }
    }
}
