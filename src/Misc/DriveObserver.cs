/*
 * Watches WMI for creation, deletion or change of Win32_USBControllerDevice instances and reports
 * each one through a single bool callback. The constructor starts the watcher at once, so the
 * empty default action absorbs events that arrive before setDriveChangeAction replaces it; Close
 * stops the watcher.
 */
using System;
using System.Windows;
using System.Management;
using System.Security.Principal;
using System.Security.Permissions;

namespace StickCloud.Misc{
  internal class DriveObserver{
    // http://msdn.microsoft.com/en-us/library/system.management.wmieventseventarrivedeventargs.aspx
    private ManagementEventWatcher mgmEventWatcher;
    private Action<bool> driveChangeAction;

    public DriveObserver(){
      driveChangeAction = (a) => { };
      var q = new WqlEventQuery("__InstanceOperationEvent", "TargetInstance ISA 'Win32_USBControllerDevice' ");
      // This sets the WQL WITHIN clause, so WMI polls for these instance events once per second.
      q.WithinInterval = TimeSpan.FromSeconds(1);
      this.mgmEventWatcher = new ManagementEventWatcher(q);
      this.mgmEventWatcher.EventArrived += onEventArrived;
      this.mgmEventWatcher.Start();
    }

    public void Close(){
      this.mgmEventWatcher.Stop();
    }

    public void setDriveChangeAction(Action<bool> driveChangeAction){
      this.driveChangeAction = driveChangeAction;
    }

    private void onEventArrived(Object sender, EventArrivedEventArgs e){
      var te = e.NewEvent["TargetInstance"] as ManagementBaseObject;
      if(te != null){
        using(var mo = new ManagementObject(te["Dependent"].ToString())){
          if(mo != null){
            try{
              // True needs a non-empty DeviceID on the dependent device; a ManagementException
              // while reading it reports false instead.
              if(mo.GetPropertyValue("DeviceID").ToString() != String.Empty)
                driveChangeAction(true);
            } catch(ManagementException){
              driveChangeAction(false);
            }
          }
        }
      }
    }
  }
}
