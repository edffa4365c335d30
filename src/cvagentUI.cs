/*
 * Builds a fixed-size settings dialog with a port field and two buttons. The constructor loads the
 * listener port from the agent's config file. Save writes the field's port back. Subclasses supply
 * the Start/Stop behaviour and may override sendPort, save and the closing handler. Failures are
 * reported in message boxes, and a separate static handler covers unhandled exceptions.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace com.ixleria.allerel
{
    /// <summary>
    /// The settings panel: the listener port, Save and the agent's Start/Stop button.
    /// </summary>
    abstract class cvagentUI
    {
        internal Form form = new Form();
        protected Button startButton = new Button();
        protected Button saveButton = new Button();
        protected NumericUpDown portField = new NumericUpDown();
        /// <summary>
        /// Last port read from or written to the config; it changes only after a successful read or
        /// write, so it can differ from portField.Value while the user edits.
        /// </summary>
        protected int listenerPort;

        protected cvagentUI()
        {
            form.Text = "AlleRel Agent";
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.ClientSize = new Size(280, 90);
            Label label = new Label();
            label.Text = "Listener port";
            label.SetBounds(12, 16, 100, 20);
            // The field takes whole ports only; anything outside 1-65535 is not accepted.
            portField.Minimum = 1;
            portField.Maximum = 65535;
            portField.SetBounds(120, 12, 148, 20);
            saveButton.Text = "Save";
            saveButton.SetBounds(12, 52, 120, 26);
            saveButton.Click += new EventHandler(save);
            startButton.Text = "Start";
            startButton.SetBounds(148, 52, 120, 26);
            startButton.Click += new EventHandler(startStop);
            form.Controls.AddRange(new Control[] { label, portField, saveButton, startButton });
            form.FormClosing += new FormClosingEventHandler(formClosingEventHandler);
            try
            {
                listenerPort = cvAgent.readConfig().listenerPort;
                // NumericUpDown throws when given a value outside Minimum..Maximum, so a stored
                // port of 0 or 70000 lands in the catch even though listenerPort was already set.
                portField.Value = listenerPort;
            }
            catch (Exception e)
            {
                // A form whose setup failed is disabled, and Run does not show it.
                showErrorDialogBox("Cannot read " + cvAgent.ConfigFilename, e);
                form.Enabled = false;
            }
        }

        protected abstract void startStop(object sender, EventArgs e);

        /// <summary>
        /// Hands the port to a running agent; the base has no way to reach it.
        /// </summary>
        protected virtual void sendPort(int port)
        {
        }

        protected virtual void save(object sender, EventArgs e)
        {
            // A fresh agentConfig holds only the port set below; its other fields keep whatever
            // its constructor gives them when written.
            agentConfig config = new agentConfig();
            config.listenerPort = (int)portField.Value;
            try
            {
                cvAgent.writeConfig(config);
                // Set only after writeConfig returns, so a failed write leaves the previously
                // saved port in place.
                listenerPort = config.listenerPort;
            }
            catch (Exception error)
            {
                showErrorDialogBox("Cannot write " + cvAgent.ConfigFilename, error);
            }
        }

        /// <summary>
        /// The base lets every close proceed.
        /// </summary>
        protected virtual void formClosingEventHandler(object sender, FormClosingEventArgs e)
        {
        }

        protected void showErrorDialogBox(string message, Exception e)
        {
            MessageBox.Show(message + ": " + e.Message, "AlleRel Agent Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        protected static void fatalError(Exception e)
        {
            // Unlike showErrorDialogBox, this adds the stack trace.
            MessageBox.Show("AlleRel AgentUI is unable to continue due to error: \n" +
                e.Message + "\n" + e.StackTrace,
                "AlleRel Agent Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        protected static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so anything else is wrapped using its
            // ToString text.
            fatalError(e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject.ToString()));
        }
    }
}
