/*
 * Shapes deserialized from JSON by WinPrivacy: each RegistryInfo names a registry value and each
 * TaskInfo a scheduled task, with what to apply when protection is turned on or off. Default
 * fields are filled with live readings, and MachineState records whether everything matched the on
 * settings.
 */
using System.Collections.Generic;
using static Vanara.PInvoke.TaskSchd;

namespace SelnoVel.Helper
{
    public class PrivacySetting
    {
        public List<RegistryInfo> Registries { get; set; }

        public List<TaskInfo> Tasks { get; set; }

        public bool MachineState { get; set; }
    }

    public class RegistryInfo
    {
        public string Path { get; set; }
        public string Key { get; set; }
        public KeyTypes KeyType { get; set; }
        public object Default { get; set; }
        public object OnValue { get; set; }
        public object OffValue { get; set; }
    }
    public class TaskInfo
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public TASK_STATE? Default { get; set; }
        public TASK_STATE? OnState { get; set; } = TASK_STATE.TASK_STATE_DISABLED;
        public TASK_STATE? OffState { get; set; } = TASK_STATE.TASK_STATE_READY;
    }
    
}
