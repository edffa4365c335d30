using System;
using System.Management;

namespace com.ixleria.allerel
{
    /// <summary>
    /// Raises ProcessCreated and ProcessDeleted when a process of the given name starts or ends
    /// (WMI instance events, polled every second).
    /// </summary>
    class ProcessWatcher : ManagementEventWatcher
    {
        internal event ProcessEventHandler ProcessCreated;
        internal event ProcessEventHandler ProcessDeleted;

        internal ProcessWatcher(string processName)
        {
            Query = new WqlEventQuery("__InstanceOperationEvent", new TimeSpan(0, 0, 1),
                "TargetInstance isa \"Win32_Process\" and TargetInstance.Name = '" + processName + "'");
            EventArrived += new EventArrivedEventHandler(watcherEventArrived);
        }

        private void watcherEventArrived(object sender, EventArrivedEventArgs e)
        {
            Win32_Process proc = new Win32_Process((ManagementBaseObject)e.NewEvent["TargetInstance"]);
            string eventType = e.NewEvent.ClassPath.ClassName;
            if (eventType == "__InstanceCreationEvent" && ProcessCreated != null)
                ProcessCreated(proc);
            else if (eventType == "__InstanceDeletionEvent" && ProcessDeleted != null)
                ProcessDeleted(proc);
        }
    }

    /// <summary>
    /// The WMI Win32_Process instance of an event.
    /// </summary>
    class Win32_Process
    {
        internal ManagementBaseObject instance;

        internal Win32_Process(ManagementBaseObject instance)
        {
            this.instance = instance;
        }
    }
}
