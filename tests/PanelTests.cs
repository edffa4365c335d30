/*
 * Runs the Linux settings panel end to end. Each test points the agent's config path at a fresh
 * temp folder and runs the panel on an STA thread. It then edits the port field and clicks Save on
 * the form's own thread, closes the form and reads the saved XML back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;
using com.ixleria.allerel;

namespace cvAgent.Tests
{
    // The settings panel, run as `mono cvAgent.exe` runs it (needs an X display).
    public class PanelTests
    {
        internal static string useTempConfig()
        {
            // A new GUID-named folder means no config exists yet, so the first panel shows 8080.
            string dir = Path.Combine(Path.GetTempPath(), "cvagent-" + Guid.NewGuid().ToString("N"));
            com.ixleria.allerel.cvAgent.ConfigPathname = dir;
            com.ixleria.allerel.cvAgent.ConfigFilename = Path.Combine(dir, "config.xml");
            return com.ixleria.allerel.cvAgent.ConfigFilename;
        }

        // Runs the panel on its own thread, does `action` on its form, then closes it.
        static decimal runPanel(Action<NumericUpDown, Button> action)
        {
            // Nulls the panel's static AgentUI field before each Run, so every call starts from
            // the same state.
            typeof(cvagentUILinux).GetField("AgentUI", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            // Stays uiFailed unless Run returns, so a hung or failed panel fails the last
            // assertion.
            com.ixleria.allerel.cvAgent.exitCode result = com.ixleria.allerel.cvAgent.exitCode.uiFailed;
            Thread ui = new Thread(() => result = cvagentUILinux.Run());
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Form form = null;
            // Polls up to 100 times at 100 ms each, about 10 seconds, for a visible form.
            for (int i = 0; i < 100 && form == null; i++)
            {
                Thread.Sleep(100);
                form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
            }
            Assert.NotNull(form);
            decimal shown = 0;
            // Invoke runs on the UI thread that owns the controls, and shown keeps the port as
            // first displayed, before action changes it.
            form.Invoke((Action)(() =>
            {
                NumericUpDown port = form.Controls.OfType<NumericUpDown>().Single();
                shown = port.Value;
                action(port, form.Controls.OfType<Button>().Single(b => b.Text == "Save"));
                form.Close();
            }));
            Assert.True(ui.Join(10000));
            Assert.Equal(com.ixleria.allerel.cvAgent.exitCode.good, result);
            return shown;
        }

        static int savedPort(string file)
        {
            using (FileStream stream = File.OpenRead(file))
                return ((agentConfig)new XmlSerializer(typeof(agentConfig)).Deserialize(stream)).listenerPort;
        }

        [Fact]
        public void savedPortIsInConfigAndShownByTheNextPanel()
        {
            string file = useTempConfig();
            Assert.Equal(8080, runPanel((port, save) => { port.Value = 9090; save.PerformClick(); }));
            Assert.Equal(9090, savedPort(file));
            // A port past 65535 is not accepted by the field.
            Assert.Equal(9090, runPanel((port, save) => { port.Text = "70000"; save.PerformClick(); }));
            // The field clamps 70000 to its maximum, so 65535 is saved.
            Assert.Equal(65535, savedPort(file));
        }
    }
}
