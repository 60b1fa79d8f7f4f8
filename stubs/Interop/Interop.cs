// Stand-in for the Office and Outlook interop assemblies, which Outlook's installation brings and
// no registry serves: the interfaces that the add-in uses, with the members that it calls.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
    }

    public interface IRibbonUI
    {
    }
}

namespace Microsoft.Office.Interop.Outlook
{
    public interface Application
    {
        string Version { get; }
    }

    public interface Selection
    {
        int Count { get; }
        /// <summary>
        /// The first item is at 1.
        /// </summary>
        object this[object Index] { get; }
        Application Application { get; }
    }

    public interface ContactItem
    {
        string EntryID { get; }
    }
}
