/*
 * Keeps an in-memory copy of the settings file's server list, lets the user add, edit and remove
 * entries through text fields, and writes the copy back only on Save. The constructor builds the
 * controls, loads the file and fills the list view. Each successful add, update or remove rebuilds
 * the list from settings.AcdServers, so a row's index is its entry's index, which SelectedServer
 * relies on. Each row also shows a status string read from the registry, and the field checks
 * report their first failure in messageLabel.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AcdServiceConfigurator
{
    /// <summary>
    /// Edits the ACD servers in settings.cfg and shows the status that the service reports for each.
    /// </summary>
    public class ConfiguratorForm : Form
    {
        /// <summary>
        /// The in-memory copy of settings.cfg; edits change only this object until OnSaveClick
        /// writes it back.
        /// </summary>
        private Settings settings;

        private ListView serversListView;
        private TextBox ipAddressTextBox;
        private TextBox portTextBox;
        private TextBox dbServerTextBox;
        private TextBox dbPortTextBox;
        private TextBox dbUserTextBox;
        private TextBox dbPasswordTextBox;
        private Label messageLabel;

        public ConfiguratorForm()
        {
            // The controls must exist before ListServers runs, because it writes into
            // serversListView.
            InitializeComponent();

            settings = (Settings)XmlSerializable.Load(typeof(Settings), SettingsPath);
            // Load returns null instead of throwing for a missing or unreadable file, so a first
            // run starts with an empty server list.
            if (settings == null)
            {
                settings = new Settings();
            }
            ListServers();
        }

        /// <summary>
        /// The file that the service reads its settings from.
        /// </summary>
        private static string SettingsPath
        {
            get
            {
                // The machine-wide application data folder with a fixed subfolder and file name;
                // Save creates the folder when it is missing.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Daldator Technologies\\ACD Service", "settings.cfg");
            }
        }

        private QuadroConfiguration SelectedServer
        {
            get
            {
                // Null when nothing is selected. With MultiSelect off, there is at most one
                // selected index. It is used directly as an index into AcdServers, which holds
                // only because ListServers adds one row per entry, in list order.
                if (serversListView.SelectedIndices.Count == 0)
                    return null;
                return settings.AcdServers[serversListView.SelectedIndices[0]];
            }
        }

        /// <summary>
        /// Fills the list with every entry and the status that the service wrote for it into the registry.
        /// </summary>
        private void ListServers()
        {
            // Clearing the items also drops the selection, so no entry is selected after each
            // rebuild.
            serversListView.Items.Clear();
            // A missing key leaves every status empty. An existing key with no value named by the
            // entry's ToString text also gives empty, through the GetValue default.
            using (RegistryKey statusKey = Registry.LocalMachine.OpenSubKey(@"Software\Daldator Technologies\ACD Service\Configs"))
            {
                foreach (QuadroConfiguration quadroConfiguration in settings.AcdServers)
                {
                    // The status is stored on the entry as well as shown in the second column.
                    quadroConfiguration.CurrentStatus = statusKey == null ? "" : (string)statusKey.GetValue(quadroConfiguration.ToString(), "");
                    serversListView.Items.Add(new ListViewItem(new string[] { quadroConfiguration.UIString, quadroConfiguration.CurrentStatus }));
                }
            }
        }

        /// <summary>
        /// Shows a message naming the field when its text is not of the given type.
        /// </summary>
        private bool CheckInput(TextBox textBox, string fieldName, InputType inputType)
        {
            string text = textBox.Text.Trim();
            UInt16 number;
            bool isValid = inputType == InputType.InputType_Host
                ? Uri.CheckHostName(text) != UriHostNameType.Unknown
                : UInt16.TryParse(text, out number);
            if (!isValid)
            {
                // A valid field leaves the label as it is; ReadFields clears it only after every
                // check passes.
                messageLabel.Text = String.Format("Enter a valid {0}.", fieldName);
            }
            return isValid;
        }

        /// <summary>
        /// Copies the fields into the entry, or changes nothing when one of them is wrong.
        /// </summary>
        private bool ReadFields(QuadroConfiguration quadroConfiguration)
        {
            // The || chain stops at the first bad field, so only its message shows. The order is
            // IP address, port, database server, then database port; user and password are not
            // checked.
            if (!CheckInput(ipAddressTextBox, "IP address", InputType.InputType_Host)
                || !CheckInput(portTextBox, "port", InputType.InputType_Number)
                || !CheckInput(dbServerTextBox, "database server", InputType.InputType_Host)
                || !CheckInput(dbPortTextBox, "database port", InputType.InputType_Number))
            {
                return false;
            }
            // Nothing is written until every check has passed, so refused input leaves the entry
            // unchanged. Int32.Parse cannot fail here because the same text already parsed as a
            // UInt16.
            quadroConfiguration.IpAddress = ipAddressTextBox.Text.Trim();
            quadroConfiguration.Port = Int32.Parse(portTextBox.Text.Trim());
            quadroConfiguration.DbServer = dbServerTextBox.Text.Trim();
            quadroConfiguration.DbPort = Int32.Parse(dbPortTextBox.Text.Trim());
            quadroConfiguration.DbUser = dbUserTextBox.Text.Trim();
            // The password is kept untrimmed, unlike the other fields.
            quadroConfiguration.DbPassword = dbPasswordTextBox.Text;
            messageLabel.Text = "";
            return true;
        }

        #region Handlers

        private void OnSelectedServerChanged(object sender, EventArgs e)
        {
            QuadroConfiguration quadroConfiguration = SelectedServer;
            // Deselecting also raises this event with nothing selected; the fields then keep their
            // text.
            if (quadroConfiguration == null)
                return;
            ipAddressTextBox.Text = quadroConfiguration.IpAddress;
            portTextBox.Text = quadroConfiguration.Port.ToString();
            dbServerTextBox.Text = quadroConfiguration.DbServer;
            dbPortTextBox.Text = quadroConfiguration.DbPort.ToString();
            dbUserTextBox.Text = quadroConfiguration.DbUser;
            dbPasswordTextBox.Text = quadroConfiguration.DbPassword;
        }

        private void OnAddClick(object sender, EventArgs e)
        {
            var quadroConfiguration = new QuadroConfiguration();
            if (ReadFields(quadroConfiguration))
            {
                settings.AcdServers.Add(quadroConfiguration);
                ListServers();
            }
        }

        private void OnUpdateClick(object sender, EventArgs e)
        {
            QuadroConfiguration quadroConfiguration = SelectedServer;
            // The selected entry is changed in place; as with add and remove, the file changes
            // only when Save is clicked.
            if (quadroConfiguration != null && ReadFields(quadroConfiguration))
            {
                ListServers();
            }
        }

        private void OnRemoveClick(object sender, EventArgs e)
        {
            QuadroConfiguration quadroConfiguration = SelectedServer;
            if (quadroConfiguration != null)
            {
                settings.AcdServers.Remove(quadroConfiguration);
                ListServers();
            }
        }

        private void OnSaveClick(object sender, EventArgs e)
        {
            try
            {
                // On any exception, the error is logged, its message is shown and the in-memory
                // list is kept, so the user can retry.
                settings.Save(SettingsPath);
                messageLabel.Text = "Saved.";
            }
            catch (Exception ex)
            {
                AcdServiceContext.LogError(ex, "OnSaveClick");
                messageLabel.Text = ex.Message;
            }
        }
        #endregion

        #region Layout

        /// <summary>
        /// The control names set here are what the tests look up through Controls.Find, so renaming
        /// one breaks them.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "ACD Service Configurator";
            this.ClientSize = new System.Drawing.Size(600, 340);

            serversListView = new ListView();
            serversListView.Name = "serversListView";
            serversListView.View = View.Details;
            serversListView.FullRowSelect = true;
            serversListView.MultiSelect = false;
            serversListView.HideSelection = false;
            serversListView.SetBounds(10, 10, 580, 150);
            serversListView.Columns.Add("Configuration", 460);
            serversListView.Columns.Add("Status", 100);
            serversListView.SelectedIndexChanged += new EventHandler(OnSelectedServerChanged);
            Controls.Add(serversListView);

            ipAddressTextBox = AddField("ipAddressTextBox", "IP address", 10, 175);
            portTextBox = AddField("portTextBox", "Port", 10, 205);
            dbServerTextBox = AddField("dbServerTextBox", "DB server", 10, 235);
            dbPortTextBox = AddField("dbPortTextBox", "DB port", 300, 175);
            dbUserTextBox = AddField("dbUserTextBox", "DB user", 300, 205);
            dbPasswordTextBox = AddField("dbPasswordTextBox", "DB password", 300, 235);
            dbPasswordTextBox.PasswordChar = '*';

            AddButton("addButton", "Add", 10, OnAddClick);
            AddButton("updateButton", "Update", 100, OnUpdateClick);
            AddButton("removeButton", "Remove", 190, OnRemoveClick);
            AddButton("saveButton", "Save", 280, OnSaveClick);

            messageLabel = new Label();
            messageLabel.Name = "messageLabel";
            messageLabel.SetBounds(10, 310, 580, 20);
            Controls.Add(messageLabel);
        }

        private TextBox AddField(string name, string caption, int x, int y)
        {
            var label = new Label();
            label.Text = caption;
            // The caption is 90 pixels wide and sits 3 pixels lower than the field, whose text box
            // starts 95 pixels right of x.
            label.SetBounds(x, y + 3, 90, 20);
            Controls.Add(label);

            var textBox = new TextBox();
            textBox.Name = name;
            textBox.SetBounds(x + 95, y, 180, 20);
            Controls.Add(textBox);
            return textBox;
        }

        private void AddButton(string name, string caption, int x, EventHandler onClick)
        {
            var button = new Button();
            button.Name = name;
            button.Text = caption;
            // Every button shares the row at y 270; callers space the 80-pixel buttons 90 pixels
            // apart.
            button.SetBounds(x, 270, 80, 25);
            button.Click += onClick;
            Controls.Add(button);
        }
        #endregion
    }
}
