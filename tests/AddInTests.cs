/*
 * Tests the add-in by loading it through ThisAddIn with stub Outlook objects. Ribbon checks call
 * the callbacks directly with a control whose context is a selection. Click checks set
 * BT_PUBLISH_WAY and BT_PICK_DEVICE, load a fresh extension, then capture what is written to
 * standard output.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using OutlookAddin42010;
using OutlookStubs;
using Xunit;

public class AddInTests
{
    private static OcmAddIn Load(string version)
    {
        return (OcmAddIn)new ThisAddIn(new OutlookApplication(version)).CreateRibbonExtensibilityObject();
    }

    [Fact]
    public void RibbonXmlNamesPublicCallbacksOfTheExtension()
    {
        OcmAddIn ribbon = Load("14.0.0.7015");
        XElement customUI = XElement.Parse(ribbon.GetCustomUI("Microsoft.Outlook.Explorer"));
        string[] callbacks = customUI.DescendantsAndSelf().Attributes()
            .Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get"))
            .Select(a => a.Value).ToArray();

        Assert.Equal(2, customUI.Descendants(customUI.Name.Namespace + "button").Count());
        Assert.Contains("Ribbon_Load", callbacks);
        // Every on* or get* attribute value, Ribbon_Load included, must name a public method,
        // because the host resolves callbacks by name through reflection.
        Assert.All(callbacks, name => Assert.NotNull(typeof(OcmAddIn).GetMethod(name)));
    }

    [Theory]
    [InlineData("14.0.0.7015", "contact", true, true)]
    [InlineData("14.0.0.7015", "mail", true, false)]
    [InlineData("12.0.0.6211", "contact", false, true)]
    public void ButtonShowsFromOutlook14AndIsEnabledForContactsOnly(string version, string third, bool visible, bool enabled)
    {
        OcmAddIn ribbon = Load(version);
        // The selection holds two contacts and a third item; a non-contact third makes enabled
        // false. Outlook 12 hides the button while enabled stays true.
        RibbonControl control = Control(version, new Contact("A"), new Contact("B"),
            third == "contact" ? new Contact("C") : new Item("C"));

        Assert.Equal("Push Business Card", ribbon.OnGetLabel(control));
        Assert.Equal(visible, ribbon.OnGetContactMenuVisible(control));
        Assert.Equal(visible, ribbon.OnGetVisible(control));
        Assert.Equal(enabled, ribbon.OnGetEnabled(control));
    }

    [Fact]
    public void TraySendsEachContactWithThePickedAddress()
    {
        // Way "0" goes through the tray. The mail M1 is left out, so two records are sent, each
        // with the one picked address.
        string sent = Click("0", "11:22:33:44:55:66", new Contact("A1"), new Item("M1"), new Contact("B2"));

        Assert.Equal("tray: COPYDATA_ID_EXPORT, 2 record(s)\n  A1 -> 11:22:33:44:55:66\n  B2 -> 11:22:33:44:55:66\n", sent);
    }

    [Fact]
    public void CancelledPickSendsNothing()
    {
        // A null value removes BT_PICK_DEVICE, and the expected empty output means nothing is
        // sent.
        Assert.Equal("", Click("0", null, new Contact("A1")));
    }

    [Fact]
    public void PublisherGetsTheContactsEntryIds()
    {
        // Way "1" sends only the contacts' entry IDs, with no address.
        Assert.Equal("publisher: 2 card(s)\n  A1\n  B2\n", Click("1", null, new Contact("A1"), new Item("M1"), new Contact("B2")));
    }

    private static RibbonControl Control(string version, params Item[] items)
    {
        return new RibbonControl("PushBusinessCardMultipleItems", new OutlookSelection(new OutlookApplication(version), items));
    }

    [DllImport("libc")]
    private static extern int dup(int fd);

    [DllImport("libc")]
    private static extern int dup2(int fd, int fd2);

    [DllImport("libc")]
    private static extern int close(int fd);

    /// <summary>
    /// Clicks the button with the stand-in's settings and returns what the native side printed.
    /// </summary>
    private static string Click(string way, string pickedDevice, params Item[] items)
    {
        Environment.SetEnvironmentVariable("BT_PUBLISH_WAY", way);
        Environment.SetEnvironmentVariable("BT_PICK_DEVICE", pickedDevice);
        OcmAddIn ribbon = Load("14.0.0.7015");
        string file = Path.GetTempFileName();
        using (FileStream output = File.OpenWrite(file))
        {
            // Keeps a duplicate of descriptor 1 so that standard output can be restored after the
            // click, even if it throws.
            int stdout = dup(1);
            // Points descriptor 1 at the temp file, so writes to standard output land there.
            dup2(output.SafeFileHandle.DangerousGetHandle().ToInt32(), 1);
            try
            {
                ribbon.OnPushBusinessCardClick(Control("14.0.0.7015", items));
            }
            finally
            {
                dup2(stdout, 1);
                close(stdout);
            }
        }
        // Reads the file only after the using block has closed the stream.
        return File.ReadAllText(file);
    }
}
