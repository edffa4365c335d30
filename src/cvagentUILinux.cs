/*
 * Runs the Linux agent window. Run builds one shared instance on first use, starts its form only
 * while that form is enabled, and turns each outcome into an exit code; the start/stop handler
 * does nothing here.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Drawing.Drawing2D;
using System.Management;
using System.Runtime.Remoting;
using System.Xml.Serialization;
using com.ixleria.allerel;
using System.Diagnostics;

namespace com.ixleria.allerel
{
    class cvagentUILinux : cvagentUI
    {
        private static cvagentUILinux AgentUI;

        private cvagentUILinux() : base()
        {
        }

        protected override void startStop(object sender, EventArgs e)
        {
        }

        internal static cvAgent.exitCode Run()
        {
            // Exceptions in the message loop are thrown out of Application.Run instead of being
            // handled by Windows Forms, so the catch below shows them with their stack trace and
            // returns uiFailedUnexpectedly.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            
            try
            {
                if (AgentUI == null)
                {
                    AgentUI = new cvagentUILinux();
                }
                if (AgentUI.form.Enabled)
                {
                    Application.Run(AgentUI.form);
                    return cvAgent.exitCode.good;
                }
                else
                {
                    return cvAgent.exitCode.uiFailed;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("AlleRel AgentUI is unable to continue due to error: \n" +
                    e.Message + "\n" + e.StackTrace,
                    "AlleRel Agent Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return cvAgent.exitCode.uiFailedUnexpectedly;
            }
        }
    }
}
