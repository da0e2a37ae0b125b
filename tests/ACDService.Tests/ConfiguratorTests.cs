/*
 * Opens the configurator's main form through AcdServiceContext and works it as a user would,
 * filling text boxes, selecting rows and clicking buttons. Controls are found by the names the
 * form's InitializeComponent gives them. Each test prepares the settings file or registry through
 * TestBase helpers before creating the form, because the form reads the file only in its
 * constructor. The tests then check the list rows, the message label or the saved file.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AcdServiceConfigurator;
using Xunit;

namespace ACDService.Tests
{
    /// <summary>
    /// The configurator's window as its program opens it. Needs a display (xvfb-run).
    /// </summary>
    public class ConfiguratorTests : TestBase
    {
        static T Find<T>(Form form, string name) where T : Control
        {
            // The search includes child controls. Indexing [0] throws when no control has the
            // name, so a renamed control fails the test here.
            return (T)form.Controls.Find(name, true)[0];
        }

        static string[] Listed(Form form)
        {
            // Each row becomes its configuration text and status joined by |, matching the two
            // columns that ListServers fills.
            return Find<ListView>(form, "serversListView").Items.Cast<ListViewItem>().Select(item => item.Text + "|" + item.SubItems[1].Text).ToArray();
        }

        static void Fill(Form form, string ipAddress, string port, string dbServer, string dbPort, string dbUser)
        {
            Find<TextBox>(form, "ipAddressTextBox").Text = ipAddress;
            Find<TextBox>(form, "portTextBox").Text = port;
            Find<TextBox>(form, "dbServerTextBox").Text = dbServer;
            Find<TextBox>(form, "dbPortTextBox").Text = dbPort;
            Find<TextBox>(form, "dbUserTextBox").Text = dbUser;
            // Every entry gets the password secret, which the save test expects back unchanged.
            Find<TextBox>(form, "dbPasswordTextBox").Text = "secret";
        }

        [Fact]
        public void Form_ListsTheFileEntriesWithTheirRegistryStatus()
        {
            QuadroConfiguration reported = Entry(FreePort()), unreported = Entry(FreePort());
            WriteSettings(reported, unreported);
            SetRegistryStatus(reported, "Y-N");
            // The entry given a null status is expected to list with an empty status column.
            SetRegistryStatus(unreported, null);

            Form form = new AcdServiceContext().MainForm;

            Assert.Equal(new[] { reported.UIString + "|Y-N", unreported.UIString + "|" }, Listed(form));
            form.Close();
        }

        [Fact]
        public void AddUpdateRemoveAndSave_WriteTheListToTheSettingsFile()
        {
            // Creating the folder first lets both deletes succeed whether or not it existed. The
            // form then starts with no settings file, and Save must recreate the folder.
            string folder = Path.GetDirectoryName(SettingsPath);
            Directory.CreateDirectory(folder);
            File.Delete(SettingsPath);
            Directory.Delete(folder);
            Form form = new AcdServiceContext().MainForm;
            var list = Find<ListView>(form, "serversListView");

            Fill(form, "127.0.0.1", "5001", "db.local", "3306", "acd");
            Find<Button>(form, "addButton").PerformClick();
            Fill(form, "127.0.0.2", "5002", "127.0.0.1", "3307", "acd");
            Find<Button>(form, "addButton").PerformClick();
            // Selecting a row raises SelectedIndexChanged, which copies that entry into the
            // fields.
            list.Items[0].Selected = true;
            Assert.Equal("5001", Find<TextBox>(form, "portTextBox").Text);
            Find<TextBox>(form, "portTextBox").Text = "6001";
            Find<Button>(form, "updateButton").PerformClick();
            list.Items[0].Selected = false;
            list.Items[1].Selected = true;
            Find<Button>(form, "removeButton").PerformClick();
            Find<Button>(form, "saveButton").PerformClick();
            form.Close();

            var saved = (Settings)XmlSerializable.Load(typeof(Settings), SettingsPath);
            QuadroConfiguration entry = Assert.Single(saved.AcdServers);
            Assert.Equal("127.0.0.1|6001|db.local|3306|acd|secret",
                string.Join("|", entry.IpAddress, entry.Port, entry.DbServer, entry.DbPort, entry.DbUser, entry.DbPassword));
        }

        [Fact]
        public void WrongFields_AreRefusedWithAMessageNamingThem()
        {
            WriteSettings();
            Form form = new AcdServiceContext().MainForm;

            // The IP address is checked first and passes, so the empty port is the first failure.
            Fill(form, "127.0.0.1", "", "127.0.0.1", "3306", "acd");
            Find<Button>(form, "addButton").PerformClick();
            Assert.Equal("Enter a valid port.", Find<Label>(form, "messageLabel").Text);

            // The port is valid now, but the host text with spaces fails the first check.
            Fill(form, "not a host", "5000", "127.0.0.1", "3306", "acd");
            Find<Button>(form, "addButton").PerformClick();
            Assert.Equal("Enter a valid IP address.", Find<Label>(form, "messageLabel").Text);

            Assert.Empty(Listed(form));
            form.Close();
        }
    }
}
