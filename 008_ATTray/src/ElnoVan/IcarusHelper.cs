/*
 * Sends JSON commands to the native icarus_frwk.dll and returns its JSON answers as dynamic
 * objects. IcarusDLL copies each request string into unmanaged memory, calls the native export and
 * frees the copy, while replies come back through a callback. IcarusHelper initializes the library
 * in its constructor. Every public method builds a {"v":1,"command":...,"data":{...}} dictionary
 * and passes it to RunCommandAsync, which serializes it, waits for the callback and deserializes
 * the reply into an ExpandoObject whose fields the caller reads by name.
 */
namespace ElnoVan;

using GarreDex.interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
public static class IcarusDLL
{
    public static void Initialize(string inData)
    {
        // On Windows this is a UTF-16 copy, and the length passed is the string's count of UTF-16
        // chars, not bytes; the buffer is freed as soon as the call returns, so it is valid only
        // during the call.
        var messagePtr = Marshal.StringToHGlobalAuto(inData);
        API_Initialize(messagePtr, inData.Length);
        Marshal.FreeHGlobal(messagePtr);
    }
    public static int Process(string inData, ResponseDelegate response)
    {
        var commandDataPtr = Marshal.StringToHGlobalAuto(inData);
        // The response delegate is only kept alive by this call frame; a caller whose callback may
        // fire after Process returns keeps it alive until then.
        int successCode = API_Process(commandDataPtr, inData.Length, response);
        Marshal.FreeHGlobal(commandDataPtr);
        return successCode;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ResponseDelegate(
            IntPtr s,
         int len);

    [DllImport("icarus_frwk.dll", EntryPoint = "Initialize", CharSet=CharSet.Unicode,
          CallingConvention = CallingConvention.Cdecl)]
    static extern void API_Initialize(IntPtr inData, int inDataLen);

    [DllImport("icarus_frwk.dll", EntryPoint = "Process", CharSet = CharSet.Unicode,
          CallingConvention = CallingConvention.Cdecl)]
    private static extern int API_Process(IntPtr inData, int inDataLen, ResponseDelegate response);
}

public class IcarusHelper : IIcarusHelper
{
    private readonly ILogger<IcarusHelper> _logger;

    public IcarusHelper(ILogger<IcarusHelper> logger = null)
    {
        _logger = logger;
        // Runs once per helper instance, before any command, with format version 1 and a wow-mode
        // of "wow64".
        IcarusDLL.Initialize("{\"v\": 1, \"wow-mode\":\"wow64\"}");
    }

    protected async Task<dynamic> RunCommandAsync(Dictionary<string, dynamic> inParam)
    {
        var commandData = JsonConvert.SerializeObject(inParam);
        string result = "";
        // Starts at zero so WaitAsync blocks until the callback releases it; if the callback fires
        // inside Process, the count is already one and the wait completes at once.
        using (var sem = new SemaphoreSlim(0))
        {
            IcarusDLL.ResponseDelegate response = (IntPtr str, int len) =>
            {
                // len is read as a count of UTF-16 characters.
                result = Marshal.PtrToStringUni(str, len);
                sem.Release();
            };
            var success = IcarusDLL.Process(commandData, response);

            // A nonzero return code means failure: the callback is not awaited, and the command
            // JSON goes into both the log and the IcarusException.
            if (success != 0)
            {
                _logger?.LogError("Icarus failure: {commandData}", commandData);
                throw new IcarusException(commandData);
            }
            // Has no timeout or cancellation, so a callback that never fires leaves this task
            // pending.
            await sem.WaitAsync();
            // The native side may call back after Process returned: the delegate lives until then.
            GC.KeepAlive(response);
            _logger?.LogInformation("Icarus command: {commandData} => {result}.", commandData, result);
            // Newtonsoft turns JSON integers into long and true/false into bool, which the dynamic
            // conversions in the callers depend on.
            return JsonConvert.DeserializeObject<ExpandoObject>(result);
        }
    }
    public async Task<bool> CompleteOperationAsync(string productId, string cmdParams)
    {
        var inParam = new Dictionary<string, dynamic>
        {
            { "v", 1 },
            {"command", "complete-operation"},
            {"data", new Dictionary<string, dynamic>
                {
                    {"product-id", productId},
                    {"cmd-params", cmdParams}
                }
            }
        };
        // The reply must hold a boolean "result" field, or the dynamic conversion to bool throws
        // at run time.
        dynamic result = await this.RunCommandAsync(inParam);
        return result.result;
    }

    public async Task<dynamic> CheckForUpdateAsync(string productId, string cmdParams)
    {
        var inParam = new Dictionary<string, dynamic>
        {
            { "v", 1 },
            {"command", "check-for-update"},
            {"data", new Dictionary<string, dynamic>
                {
                    {"product-id", productId},
                    {"cmd-params", cmdParams}
                }
            }
        };
        return await RunCommandAsync(inParam);
    }

    public async Task<dynamic> ExecuteUpdateAsync(string productId, string cmdParams, bool silent, bool async, string id, int sessionId)
    {
        // For example ("p1", "", true, false, "x", 2) serializes to
        // {"v":1,"command":"execute-update","data":{"product-id":"p1","cmd-params":"","silent":true,"async":false,"id":"x","session-id":2}}.
        var inParam = new Dictionary<string, dynamic>
        {
            { "v", 1 },
            {"command", "execute-update"},
            {"data", new Dictionary<string, dynamic>
                {
                    {"product-id", productId},
                    {"cmd-params", cmdParams},
                    {"silent", silent},
                    { "async", async},
                    {"id", id},
                    {"session-id", sessionId}
                }
            }
        };
        return await RunCommandAsync(inParam);
    }

    public async Task<long> GetLanguageAsync(string productId)
    {
        var inParam = new Dictionary<string, dynamic>
        {
            { "v", 1 },
            {"command", "get-language"},
            {"data", new Dictionary<string, dynamic>
                {
                    {"product-id", productId},
                }
            }
        };
        dynamic result = await RunCommandAsync(inParam);
        return result.result;
    }
    public async Task<bool> SetLanguageAsync(string productId, long language)
    {
        var inParam = new Dictionary<string, dynamic>
        {
            { "v", 1 },
            {"command", "set-language"},
            {"data", new Dictionary<string, dynamic>
                {
                    {"product-id", productId},
                    {"language", language},
                }
            }
        };
        dynamic result = await RunCommandAsync(inParam);
        return result.result;
    }
    public async Task<string> GetMidexAsync()
    {
        var inParam = new Dictionary<string, dynamic>
        {
            { "v", 1 },
            {"command", "get-midex"},
            {"data", new Dictionary<string, dynamic>
                {
                }
            }
        };
        dynamic result = await RunCommandAsync(inParam);
        // The empty data dictionary serializes as {}, and the reply's "midex" field is returned as
        // a string.
        return result.midex;
    }

    public async Task<bool> IsRebootNeededAsync(string productId)
    {
        var inParam = new Dictionary<string, dynamic>
        {
            { "v", 1 },
            {"command", "is-reboot-needed"},
            {"data", new Dictionary<string, dynamic>
                {
                    {"product-id", productId},
                }
            }
        };

        dynamic result = await RunCommandAsync(inParam);
        return result.result;
    }
}
