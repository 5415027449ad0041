/*
 * Registers the running executable as an auto-start Windows service named by ServiceName,
 * optionally opens its TCP and UDP ports in the Windows firewall, then starts it; the other path
 * stops, deletes and removes those rules. Run picks the path from the first argument and turns
 * Win32, COM and invalid-operation failures into a console message and exit code 1. Service calls
 * go through the advapi32 service manager, with every handle wrapped in ScHandle so it closes on
 * scope exit. Firewall rules go through late-bound COM objects and are matched only by the two
 * rule names.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RalviLor.Server;

/// <summary>
/// Registra o RalviLor como serviço do Windows (entra no ar antes do login,
/// no boot da máquina) e, com --firewall, libera as portas no firewall do Windows.
/// Erros do Windows são mostrados no console e retornam 1.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ServiceSetup
{
    public const string ServiceName = "RalviLor";
    /// <summary>
    /// Rules are added and removed by these names alone, so renaming one leaves rules made under
    /// the old name behind.
    /// </summary>
    private const string RuleTcp = "RalviLor";
    private const string RuleUdp = "RalviLor Descoberta";

    // ---- advapi32: gerenciador de serviços -------------------------------

    private const uint ScManagerAllAccess = 0xF003F;
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceAllAccess = 0xF01FF;
    private const uint ServiceStart = 0x0010;
    private const uint ServiceStop = 0x0020;
    private const uint ServiceQueryStatus = 0x0004;
    private const uint Delete = 0x10000;
    private const uint ServiceWin32OwnProcess = 0x00000010;
    private const uint ServiceAutoStart = 0x00000002;
    private const uint ServiceErrorNormal = 0x00000001;
    private const uint ServiceNoChange = 0xFFFFFFFF;
    private const uint ServiceConfigDescription = 1;
    private const uint ServiceConfigFailureActions = 2;
    private const uint ServiceControlStop = 0x00000001;
    private const uint ServiceStopped = 0x00000001;
    private const int ScActionRestart = 1;

    private const int ErrorServiceAlreadyRunning = 1056;
    private const int ErrorServiceMarkedForDelete = 1072;

    /// <summary>
    /// Owns one service-manager or service handle and closes it on Dispose; create it through Open
    /// so a zero handle never gets here.
    /// </summary>
    private sealed class ScHandle : IDisposable
    {
        public ScHandle(IntPtr handle) => Handle = handle;
        public IntPtr Handle { get; }
        public void Dispose() => CloseServiceHandle(Handle);
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr scm, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateService(IntPtr scm, string name, string displayName, uint access,
        uint type, uint start, uint error, string binaryPath, string? loadOrderGroup,
        IntPtr tagId, string? dependencies, string? account, string? password);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfig(IntPtr service, uint type, uint start, uint error,
        string binaryPath, string? loadOrderGroup, IntPtr tagId, string? dependencies,
        string? account, string? password, string? displayName);

    /// <summary>
    /// Passed by ref, so the native side receives a pointer to a struct whose single field is a
    /// pointer to the string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceDescription
    {
        public string? Description;
    }

    /// <summary>
    /// This overload and the one for failure actions share one entry point; the level argument must
    /// match the struct type passed.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfig2W")]
    private static extern bool ChangeServiceConfig2(IntPtr service, uint level, ref ServiceDescription info);

    /// <summary>
    /// Field order must follow the native failure-actions layout; Actions points to unmanaged
    /// memory holding ActionCount ScAction entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceFailureActions
    {
        public int ResetPeriod;
        public string? RebootMessage;
        public string? Command;
        public int ActionCount;
        public IntPtr Actions;
    }

    /// <summary>
    /// Two ints with no padding, so each entry is 8 bytes and three entries take 24.
    /// </summary>
    private struct ScAction
    {
        public int Type;
        public int Delay;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfig2W")]
    private static extern bool ChangeServiceConfig2(IntPtr service, uint level, ref ServiceFailureActions info);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartService(IntPtr service, int argc, string[]? argv);

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(IntPtr service, uint control, ref ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr service, ref ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "DeleteService")]
    private static extern bool DeleteServiceNative(IntPtr service);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    // ---- ponto de entrada -------------------------------------------------

    public static int Run(string[] args, int port, int discoveryPort)
    {
        try
        {
            // Any first argument other than --install takes the removal path.
            if (args[0] == "--install")
            {
                InstallService();
                var withFirewall = Array.Exists(args, a => a == "--firewall");
                if (withFirewall)
                    AddFirewallRules(port, discoveryPort);
                // Starting comes last, so the service and the firewall rules are both in place
                // before it runs.
                StartService();
            }
            else
            {
                // Stopping before deleting lets the delete finish instead of leaving the service
                // only marked for deletion.
                StopService();
                DeleteService();
                RemoveFirewallRules();
            }
            return 0;
        }
        catch (Exception ex) when (ex is Win32Exception or COMException or InvalidOperationException)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    // ---- serviço ----------------------------------------------------------

    private static void InstallService()
    {
        // The quotes keep the service manager from splitting an executable path that contains
        // spaces.
        var binaryPath = $"\"{Environment.ProcessPath}\"";

        using var scm = Open(OpenSCManager(null, null, ScManagerAllAccess));
        // A zero handle here means the service is not opened; that case creates it rather than
        // failing.
        var service = OpenService(scm.Handle, ServiceName, ServiceAllAccess);
        var exists = service != IntPtr.Zero;
        if (!exists)
        {
            service = CreateService(scm.Handle, ServiceName, "RalviLor Servidor",
                ServiceAllAccess, ServiceWin32OwnProcess, ServiceAutoStart, ServiceErrorNormal,
                binaryPath, null, IntPtr.Zero, null, null, null);
        }

        // O handle fica no ScHandle antes de reconfigurar: uma falha o fecha ao sair, depois de o erro ser lido.
        using var handle = Open(service);
        // For an existing service, this resets the start type to automatic and updates the path
        // and display name; ServiceNoChange leaves the type and error control as they were.
        if (exists && !ChangeServiceConfig(handle.Handle, ServiceNoChange, ServiceAutoStart, ServiceNoChange,
                binaryPath, null, IntPtr.Zero, null, null, null, "RalviLor Servidor"))
            throw new Win32Exception();

        var description = new ServiceDescription { Description = "Servidor de chat interno RalviLor (rede local, banco SQLite)." };
        ChangeServiceConfig2(handle.Handle, ServiceConfigDescription, ref description);

        // reinício automático se o serviço cair (bug, kill por engano)
        var delays = new[] { 5000, 5000, 30000 };
        // Sized from the delays array: 3 entries at 8 bytes each give 24 bytes.
        var actionsSize = Marshal.SizeOf<ScAction>() * delays.Length;
        var actions = Marshal.AllocHGlobal(actionsSize);
        try
        {
            for (var i = 0; i < delays.Length; i++)
                Marshal.StructureToPtr(new ScAction { Type = ScActionRestart, Delay = delays[i] }, actions + i * Marshal.SizeOf<ScAction>(), false);

            // The first failure restarts after 5 s, the second after 5 s and the third after 30 s;
            // ResetPeriod is in seconds, so the failure count resets after one day (86400 s) with
            // no failure.
            var failure = new ServiceFailureActions
            {
                ResetPeriod = 86400,
                ActionCount = delays.Length,
                Actions = actions
            };
            ChangeServiceConfig2(handle.Handle, ServiceConfigFailureActions, ref failure);
        }
        finally
        {
            // The buffer only has to live until ChangeServiceConfig2 returns, so it is freed here
            // on success or exception.
            Marshal.FreeHGlobal(actions);
        }
    }

    private static void StartService()
    {
        // Connect access is enough, because the start right is requested on the service handle
        // itself.
        using var scm = Open(OpenSCManager(null, null, ScManagerConnect));
        using var service = Open(OpenService(scm.Handle, ServiceName, ServiceStart));
        // Treating already-running as success means installing again over a running service does
        // not fail; the last error is read right after the call so nothing overwrites it.
        if (!StartService(service.Handle, 0, null) && Marshal.GetLastWin32Error() != ErrorServiceAlreadyRunning)
            throw new Win32Exception();
    }

    private static void StopService()
    {
        using var scm = Open(OpenSCManager(null, null, ScManagerConnect));
        // A missing service is not an error here, so removal also works when nothing is installed.
        var serviceHandle = OpenService(scm.Handle, ServiceName, ServiceStop | ServiceQueryStatus);
        if (serviceHandle == IntPtr.Zero)
            return;

        using var service = Open(serviceHandle);
        var status = new ServiceStatus();
        // The result is not checked; the polling loop below decides when to go on.
        ControlService(service.Handle, ServiceControlStop, ref status);

        // espera até parar de fato
        for (var i = 0; i < 60; i++)
        {
            // Polls at most 60 times at 500 ms, about 30 seconds, and stops early when the state
            // is stopped or the status query fails.
            if (!QueryServiceStatus(service.Handle, ref status) || status.CurrentState == ServiceStopped)
                break;
            Thread.Sleep(500);
        }
    }

    private static void DeleteService()
    {
        using var scm = Open(OpenSCManager(null, null, ScManagerConnect));
        var serviceHandle = OpenService(scm.Handle, ServiceName, Delete);
        if (serviceHandle == IntPtr.Zero)
            return;

        using var service = Open(serviceHandle);
        // A service already marked for deletion counts as deleted.
        if (!DeleteServiceNative(service.Handle) && Marshal.GetLastWin32Error() != ErrorServiceMarkedForDelete)
            throw new Win32Exception();
    }

    private static ScHandle Open(IntPtr handle)
    {
        // The Win32Exception is built from the last error, so this check must come right after the
        // native call that returned the handle.
        if (handle == IntPtr.Zero)
            throw new Win32Exception();
        return new ScHandle(handle);
    }

    // ---- firewall ---------------------------------------------------------

    private static void AddFirewallRules(int port, int discoveryPort)
    {
        // Clearing old rules first keeps reinstalls from piling up duplicate rules under the same
        // name.
        RemoveFirewallRules();

        AddRule(RuleTcp, "Chat interno RalviLor na rede local.", 6, port);
        AddRule(RuleUdp, "Descoberta automática do servidor RalviLor pelo app.", 17, discoveryPort);
    }

    private static void AddRule(string name, string description, int protocol, int port)
    {
        // Late-bound COM: passing true makes a missing ProgID throw instead of returning null.
        dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true)!)!;
        rule.Name = name;
        rule.Description = description;
        // Restricts the rule to this executable as well as to the port.
        rule.ApplicationName = Environment.ProcessPath;
        // Protocol is the IP protocol number: 6 for TCP, 17 for UDP.
        rule.Protocol = protocol;
        rule.LocalPorts = port.ToString();
        rule.Direction = 1; // entrada
        rule.Action = 1; // permitir
        rule.Profiles = 3; // domínio + privada
        rule.Enabled = true;
        Policy().Rules.Add(rule);
    }

    private static void RemoveFirewallRules()
    {
        var rules = Policy().Rules;
        foreach (var name in new[] { RuleTcp, RuleUdp })
        {
            // pode haver mais de uma regra com o mesmo nome
            for (var i = 0; i < 5; i++)
            {
                try
                {
                    rules.Remove(name);
                }
                catch (COMException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Each call creates a new policy object; AddRule adds through its own instance instead of
    /// sharing one.
    /// </summary>
    private static dynamic Policy() => Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
}
