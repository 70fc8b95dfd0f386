// Stand-in for Vanara.PInvoke.TaskSchd (the NuGet package is not served here).
// Task Scheduler 2.0 COM interop (taskschd.h): the scheduler's own CLSID, interface ids and vtable
// layouts, with only the members SelnoVel calls. Slots it does not call are kept as _VtblGap
// placeholders so the called members sit at their real vtable positions. On Windows `new
// TaskSchedulerClass()` creates the real scheduler object; elsewhere COM activation throws.
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.CustomMarshalers;

namespace Vanara.PInvoke
{
    public static class TaskSchd
    {
        /// <summary>TASK_STATE: the state of a registered task.</summary>
        public enum TASK_STATE
        {
            TASK_STATE_DISABLED = 1,
            TASK_STATE_READY = 3,
        }

        /// <summary>TASK_ENUM_FLAGS: flags of ITaskFolder.GetTasks.</summary>
        [Flags]
        public enum TASK_ENUM_FLAGS
        {
            TASK_ENUM_HIDDEN = 0x1,
        }

        /// <summary>The TaskScheduler coclass (CLSID_TaskScheduler).</summary>
        [ComImport, Guid("0F87369F-A4E5-4CFC-BD3E-73E6154572DD"), ClassInterface(ClassInterfaceType.None)]
        public class TaskSchedulerClass
        {
        }

        [ComImport, Guid("2FABA4C7-4DA9-4013-9697-20CC3FD40F85"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        public interface ITaskService
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            ITaskFolder GetFolder([In, MarshalAs(UnmanagedType.BStr)] string Path);

            void _VtblGap1_1(); // GetRunningTasks
            void _VtblGap2_1(); // NewTask

            void Connect([In, Optional] object serverName, [In, Optional] object user, [In, Optional] object domain, [In, Optional] object password);
        }

        [ComImport, Guid("8CFAC062-A080-4C15-9A88-AA7C2AF80DFC"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        public interface ITaskFolder
        {
            void _VtblGap1_1(); // get_Name
            void _VtblGap2_1(); // get_Path
            void _VtblGap3_1(); // GetFolder
            void _VtblGap4_1(); // GetFolders
            void _VtblGap5_1(); // CreateFolder
            void _VtblGap6_1(); // DeleteFolder
            void _VtblGap7_1(); // GetTask

            [return: MarshalAs(UnmanagedType.Interface)]
            IRegisteredTaskCollection GetTasks(TASK_ENUM_FLAGS flags);
        }

        [ComImport, Guid("86627EB4-42A7-41E4-A4D9-AC33A72F2D52"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        public interface IRegisteredTaskCollection : IEnumerable
        {
            void _VtblGap1_1(); // get_Count
            void _VtblGap2_1(); // get_Item

            /// <summary>get__NewEnum, handed out as an enumerator over IRegisteredTask.</summary>
            [DispId(-4)]
            [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(EnumeratorToEnumVariantMarshaler))]
            new IEnumerator GetEnumerator();
        }

        [ComImport, Guid("9C86F320-DEE3-4DD1-B972-A303F26B061E"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        public interface IRegisteredTask
        {
            string Name { [return: MarshalAs(UnmanagedType.BStr)] get; }

            void _VtblGap1_1(); // get_Path

            TASK_STATE State { get; }

            bool Enabled { [return: MarshalAs(UnmanagedType.VariantBool)] get; [param: In, MarshalAs(UnmanagedType.VariantBool)] set; }
        }
    }
}
