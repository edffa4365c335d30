/*
 * Drives the Windows agent window around the installed agent service. A WMI process watcher
 * reports the service executable starting and stopping, and each report waits up to five seconds
 * for the matching service status before relabelling the start/stop button on the form's thread.
 * startStop acts only when the button label and the live service status agree. Settings reach the
 * running service as custom control codes: the listener port digit by digit, and a notice after
 * each save. Closing the form stops the watcher before the service controller is closed.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Management;
using com.ixleria.allerel;

namespace com.ixleria.allerel
{
    class cvagentUIWindows : cvagentUI
    {
        private ServiceController sc = new ServiceController(cvAgent.Name);
        private ProcessWatcher procWatcher;
        private static cvagentUIWindows AgentUI;

        private cvagentUIWindows() : base() {
            procWatcher = new ProcessWatcher(cvAgent.Name + ".exe");
            procWatcher.ProcessCreated += new ProcessEventHandler(serviceUp);
            procWatcher.ProcessDeleted += new ProcessEventHandler(serviceDown);
            // The handlers reach the button through the form's handle, so it is made first.
            IntPtr formHandle = form.Handle;
            procWatcher.Start();
            try
            {
                // The label follows the status at startup, and a pending state disables the button
                // until a process event enables it again. An InvalidOperationException here, as
                // when no such service exists, only shows an error dialog.
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    startButton.Text = "Start";
                }
                else if (sc.Status == ServiceControllerStatus.Running)
                {
                    startButton.Text = "Stop";
                }
                else
                {
                    startButton.Enabled = false;
                }
            }
            catch (InvalidOperationException e)
            {
                showErrorDialogBox ("Cannot obtain Agent Service status", e);
            }
        }

        private void serviceUp(Win32_Process proc) {

            sc.Refresh();
            try
            {
                // A timeout is ignored and the status test below decides, so a service still
                // starting after five seconds leaves the button as it is.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
            }
            catch (System.ServiceProcess.TimeoutException) { }
            if (sc.Status == ServiceControllerStatus.Running)
            {            
                // The listener port is sent again each time the service process comes up.
                sendPort(listenerPort);
                // Process events arrive on the watcher's thread; the button is changed on the form's.
                form.BeginInvoke((MethodInvoker)delegate {
                    startButton.Text = "Stop";
                    startButton.Enabled = true;
                });
            }
        }

        private void serviceDown(Win32_Process proc)
        {
            sc.Refresh();
            try
            {
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
            }
            catch (System.ServiceProcess.TimeoutException) { }
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                form.BeginInvoke((MethodInvoker)delegate {
                    startButton.Text = "Start";
                    startButton.Enabled = true;
                });
            }
        }

        protected override void startStop(object sender, EventArgs e)
        {
            sc.Refresh();
            if (startButton.Text == "Start" && sc.Status == ServiceControllerStatus.Stopped)
            {
                try
                {
                    sc.Start();
                }
                catch (InvalidOperationException error)
                {
                    showErrorDialogBox("Unable to start AlleRel Agent", error);
                }
            }
            else if (startButton.Text == "Stop" && sc.Status == ServiceControllerStatus.Running)
            {
                try
                {
                    sc.Stop();
                }
                catch (InvalidOperationException error)
                {
                    showErrorDialogBox("Unable to stop AlleRel Agent", error);
                }
            }
            else
            {
                // Label and status disagree, as while a start or stop is pending; the button stays
                // disabled until serviceUp or serviceDown enables it.
                startButton.Enabled = false;
            }
        }

        protected override void sendPort(int port)
        {
            sc.Refresh();
            if (sc.Status != ServiceControllerStatus.Running)
            {
                return;
            }
            // Custom command codes must lie in 128 to 255. 128 opens the sequence, the five digits
            // from ten-thousands down each go as 130 plus the digit, and 129 closes it, so port
            // 8080 sends 128, 130, 138, 130, 138, 130, 129.
            sc.ExecuteCommand(128);
            int divisor = 10000;
            for (int i = 0; i < 5; i++)
            {
                sc.ExecuteCommand(130 + (port / divisor));
                port -= divisor * (port / divisor);
                divisor /= 10;
            }
            sc.ExecuteCommand(129);
        }

        protected override void save(object sender, EventArgs e)
        {
            base.save(sender,e);
            sc.Refresh();
            if (sc.Status == ServiceControllerStatus.Running)
            {
                // Code 140 follows a save only while the service runs; a stopped service is not
                // told.
                sc.ExecuteCommand(140);
            }
        }

        protected override void formClosingEventHandler(object sender, FormClosingEventArgs e) {
            if (procWatcher != null) { 
                // The watcher is stopped first so that no process event reaches the form while it
                // closes; the controller is closed last.
                procWatcher.Stop(); 
            }
            base.formClosingEventHandler(sender, e);
            sc.Close();
        }

        internal static cvAgent.exitCode Run()
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            try
            {
                if (AgentUI == null)
                {
                    AgentUI = new cvagentUIWindows();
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
                if (AgentUI != null) { 
                    // AgentUI is still null if the constructor threw, and then there is no watcher
                    // to stop.
                    AgentUI.procWatcher.Stop();
                }
                fatalError(e);
                return cvAgent.exitCode.uiFailedUnexpectedly;
            }
        }
    }
}
