/*
 * Manages a per-user Windows Task Scheduler entry, reached through the late-bound Schedule.Service
 * COM object, that starts the program with --tray at logon. The task name ends with the current
 * user's SID, so each account has its own entry. Enabled and Set each connect afresh and work in
 * the root folder, treating a missing task as disabled or already removed.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

// Avvio automatico all'accesso dell'utente tramite un'attivita' pianificata di Windows.
internal static class Startup {
    /// <summary>
    /// Task Scheduler enumeration values passed through the dynamic COM calls; 6 combines create
    /// and update, so registering replaces an existing task.
    /// </summary>
    const int TASK_CREATE_OR_UPDATE = 6;
    const int TASK_LOGON_INTERACTIVE_TOKEN = 3;
    const int TASK_RUNLEVEL_HIGHEST = 1;
    const int TASK_TRIGGER_LOGON = 9;
    const int TASK_ACTION_EXEC = 0;
    const int TASK_INSTANCES_IGNORE_NEW = 2;
    /// <summary>
    /// HRESULTs that mean the task does not exist.
    /// </summary>
    const int ERR_FILE_NOT_FOUND = -2147024894;
    const int ERR_PATH_NOT_FOUND = -2147024893;

    static string UserId { get { return WindowsIdentity.GetCurrent().User.Value; } }
    static string Name { get { return "GalleTro-clock-sync-" + UserId; } }

    static object Service() {
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
        service.Connect();
        return service;
    }

    public static bool Enabled() {
        dynamic service = Service();
        dynamic folder = service.GetFolder("\\");
        try {
            dynamic task = folder.GetTask(Name);
            return (bool)task.Enabled;
        } catch (Exception ex) {
            if (ex.HResult == ERR_FILE_NOT_FOUND || ex.HResult == ERR_PATH_NOT_FOUND) return false;
            throw;
        }
    }

    public static void Set(bool enabled) {
        dynamic service = Service();
        dynamic folder = service.GetFolder("\\");
        if (!enabled) {
            try {
                folder.DeleteTask(Name, 0);
            } catch (Exception ex) {
                if (ex.HResult != ERR_FILE_NOT_FOUND && ex.HResult != ERR_PATH_NOT_FOUND) throw;
            }
        } else {
            // The task runs at the highest run level with the user's interactive token, so no
            // password is stored; Program.Main calls Set only once Clock.Admin is true.
            dynamic task = service.NewTask(0);
            task.RegistrationInfo.Description = "GALLETRO Clock Sync: avvio nel tray all'accesso dell'utente.";
            task.Principal.UserId = UserId;
            task.Principal.LogonType = TASK_LOGON_INTERACTIVE_TOKEN;
            task.Principal.RunLevel = TASK_RUNLEVEL_HIGHEST;

            // parte all'accesso dell'utente, con 20 secondi di ritardo
            dynamic trigger = task.Triggers.Create(TASK_TRIGGER_LOGON);
            trigger.UserId = UserId;
            trigger.Delay = "PT20S";

            dynamic action = task.Actions.Create(TASK_ACTION_EXEC);
            action.Path = Application.ExecutablePath;
            action.Arguments = "--tray";
            action.WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath);

            task.Settings.Enabled = true;
            task.Settings.StartWhenAvailable = true;
            task.Settings.DisallowStartIfOnBatteries = false;
            task.Settings.StopIfGoingOnBatteries = false;
            // PT0S lifts the run-time limit, and MultipleInstances ignores a new start while the
            // clock is already running.
            task.Settings.ExecutionTimeLimit = "PT0S";
            task.Settings.MultipleInstances = TASK_INSTANCES_IGNORE_NEW;

            folder.RegisterTaskDefinition(Name, task, TASK_CREATE_OR_UPDATE, UserId, null, TASK_LOGON_INTERACTIVE_TOKEN, null);
        }
    }
}
