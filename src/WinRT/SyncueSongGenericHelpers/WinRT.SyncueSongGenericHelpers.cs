/*
 * Registers this module's COM-interface-entry and runtime-class-name lookup methods with the WinRT
 * ComWrappers support when the module loads.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using WinRT;
using static WinRT.ExceptionHelpers;
using static WinRT.ComWrappersSupport;
using WinRT.Interop;
using WindowsRuntime.InteropServices;


#pragma warning disable
namespace WinRT.SyncueSongGenericHelpers
{
    internal static partial class GlobalVtableLookup
    {
        /// <summary>
        /// The runtime calls this once when the module loads, before other code in it runs, so
        /// nothing else has to call it.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }
    }
}
