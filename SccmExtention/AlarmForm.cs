/*
 * Parses the action's arguments into a host name and a TLS flag, and with -dns replaces the name
 * with the one DNS returns. It then builds a fixed-size dialog whose pickers default to one hour
 * from now. Pressing OK passes the dialog's user name and password to SetAlarm. SetAlarm reads
 * AlarmTime from the two pickers as UTC and writes it as NextAMTAlarmTime of the alarm clock
 * service through one WsmanConnection Put. The device's answer, or its fault text, comes back as a
 * string and is shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using Intel.Management.Wsman;

namespace SccmExtention
{
    /// <summary>
    /// The console's "Set Alarm Clock" action, started as AlarmExt.exe -host NAME -dns -tls: asks
    /// for the credentials and the time to power on, and sets the host's alarm clock to it over
    /// WS-Management (TLS on 16993 with -tls).
    /// </summary>
    public class AlarmForm : Form
    {
        /// <summary>
        /// Resource URI of the service whose NextAMTAlarmTime the Put writes; WsmanConnection also
        /// uses its last path segment as the element name of the instance it sends.
        /// </summary>
        const string AlarmClockService = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AlarmClockService";

        private Label hostLabel = new Label();
        private TextBox userNameTextBox = new TextBox();
        private TextBox passwordTextBox = new TextBox();
        private DateTimePicker datePicker = new DateTimePicker();
        private DateTimePicker timePicker = new DateTimePicker();
        private Button okButton = new Button();
        private Button cancelButton = new Button();
        private string host = string.Empty;
        private bool tls;

        public AlarmForm() : this(Environment.GetCommandLineArgs())
        {
        }

        /// <summary>Reads the action's arguments: -host NAME, -dns, -tls.</summary>
        public AlarmForm(string[] args)
        {
            bool dns = false;
            // Index 0 of Environment.GetCommandLineArgs is the program path, which matches no flag
            // and is skipped like any unknown argument; a -host with nothing after it is ignored
            // as well.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("-host", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    host = args[++i];
                else if (args[i].Equals("-dns", StringComparison.OrdinalIgnoreCase))
                    dns = true;
                else if (args[i].Equals("-tls", StringComparison.OrdinalIgnoreCase))
                    tls = true;
            }
            if (dns && host.Length > 0)
            {
                try
                {
                    // The resolved name replaces the given one, so the WS-Management address and
                    // every message use it.
                    host = Dns.GetHostEntry(host).HostName;
                }
                catch (Exception)
                {
                    // The name stays as given; the connection reports what is wrong.
                }
            }

            Text = "Set Alarm Clock";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(340, 190);
            hostLabel.Text = host + (tls ? " (TLS)" : string.Empty);
            passwordTextBox.UseSystemPasswordChar = true;
            datePicker.Format = DateTimePickerFormat.Short;
            timePicker.Format = DateTimePickerFormat.Time;
            timePicker.ShowUpDown = true;
            // A time near midnight moves the date too: at 23:30 this gives 00:30, and the date
            // picker gets the next day. Only the date picker's date and the time picker's time of
            // day are read later.
            DateTime next = DateTime.Now.AddHours(1);
            datePicker.Value = next.Date;
            timePicker.Value = next;
            okButton.Text = "OK";
            okButton.Click += new EventHandler(okButton_Click);
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Click += (sender, e) => Close();
            AcceptButton = okButton;
            CancelButton = cancelButton;

            string[] labels = { "Host:", "User name:", "Password:", "Date:", "Time:" };
            Control[] fields = { hostLabel, userNameTextBox, passwordTextBox, datePicker, timePicker };
            for (int i = 0; i < labels.Length; i++)
            {
                // Rows are 28 pixels apart, with each caption 3 pixels lower than its field; the
                // fifth row (Time) puts the caption at y 127 and the picker at y 124.
                Controls.Add(new Label { Text = labels[i], Location = new Point(12, 15 + i * 28), Size = new Size(80, 20) });
                fields[i].Location = new Point(100, 12 + i * 28);
                fields[i].Size = new Size(225, 20);
                Controls.Add(fields[i]);
            }
            okButton.Location = new Point(169, 155);
            cancelButton.Location = new Point(250, 155);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
        }

        /// <summary>The chosen wake-up time, in UTC as the alarm clock takes it.</summary>
        public DateTime AlarmTime
        {
            // Joins the date of one picker with the time of day of the other and converts that
            // local time to UTC; in a zone at UTC+2, 07:30 becomes 05:30 UTC.
            get { return datePicker.Value.Date.Add(timePicker.Value.TimeOfDay).ToUniversalTime(); }
            set
            {
                // Both pickers take the local form of value; ToLocalTime treats a value whose Kind
                // is Unspecified as UTC.
                datePicker.Value = value.ToLocalTime().Date;
                timePicker.Value = value.ToLocalTime();
            }
        }

        /// <summary>Sets the host's alarm clock and tells the user the device's answer.</summary>
        public string SetAlarm(string userName, string password)
        {
            try
            {
                // With an empty user name the connection uses the logged-on user's credentials
                // instead of digest ones; no HTTP proxy is passed.
                WsmanConnection connection = new WsmanConnection(host, tls, userName, password, null);
                // No selectors are sent. The value starts with '<', so the instance builder
                // inserts it as XML rather than as escaped text. The literal 'Z' is correct
                // because AlarmTime is already UTC.
                connection.Put(AlarmClockService, null, new Dictionary<string, string> {
                    { "NextAMTAlarmTime", "<Datetime xmlns=\"http://schemas.dmtf.org/wbem/wscim/1/common\">" +
                        AlarmTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "</Datetime>" } });
                return "The alarm clock of " + host + " is set to " + AlarmTime.ToLocalTime().ToString("g") + ".";
            }
            catch (WsmanException e)
            {
                // Only WsmanException becomes a message; any other exception leaves this method
                // and reaches the click handler.
                return "The alarm clock was not set: " + e.Message;
            }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // SetAlarm blocks the UI thread, so the wait cursor shows until it returns. OK has no
            // DialogResult, so the dialog stays open after the message, ready for another try or
            // for Cancel.
            Cursor.Current = Cursors.WaitCursor;
            string answer = SetAlarm(userNameTextBox.Text, passwordTextBox.Text);
            Cursor.Current = Cursors.Default;
            MessageBox.Show(this, answer, Text, MessageBoxButtons.OK);
        }
    }
}
