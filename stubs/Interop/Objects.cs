// Stand-in for the objects that Outlook hands the add-in: an application, a selection of items,
// a contact, any other item, and a ribbon control, for the host example and the tests.
using System.Collections.Generic;
using Office = Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookStubs
{
    public class OutlookApplication : Outlook.Application
    {
        public OutlookApplication(string version) { Version = version; }
        public string Version { get; private set; }
    }

    /// <summary>
    /// A mail, a note or any other item that is not a contact.
    /// </summary>
    public class Item
    {
        public Item(string entryID) { EntryID = entryID; }
        public string EntryID { get; private set; }
    }

    public class Contact : Item, Outlook.ContactItem
    {
        public Contact(string entryID) : base(entryID) { }
    }

    public class OutlookSelection : Outlook.Selection
    {
        private readonly List<Item> items;

        public OutlookSelection(Outlook.Application application, IEnumerable<Item> items)
        {
            Application = application;
            this.items = new List<Item>(items);
        }

        public Outlook.Application Application { get; private set; }
        public int Count { get { return items.Count; } }
        public object this[object Index] { get { return items[(int)Index - 1]; } }
    }

    public class RibbonControl : Office.IRibbonControl
    {
        public RibbonControl(string id, object context) { Id = id; Context = context; }
        public string Id { get; private set; }
        public object Context { get; private set; }
    }

    public class RibbonUI : Office.IRibbonUI
    {
    }
}
