using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MiriTo.Contracts;
using MiriTo.Core.Diagnostics;
using MiriTo.Service;
using MiriTo.Service.Ipc;

// MiriTo.Agent — the backup agent. Run by the service manager as the Windows service MiriToAgent;
// from an elevated prompt it also takes a verb:
//
//     MiriTo.Agent install         registers the service
//     MiriTo.Agent start           starts it
//     MiriTo.Agent grant <user>    lets a non-administrator use the CLI and the console
//
// With no verb it runs the agent: one AgentCore, the scheduler and the pipe server.

// The log folder and event source are created first, while the process may still be elevated.
AppLog.Initialise();

switch (args.FirstOrDefault()?.ToLowerInvariant())
{
    case "install":
        return Windows(() => Run("sc.exe", "create", IpcChannel.ServiceName,
            "binPath=", Environment.ProcessPath!, "start=", "auto", "DisplayName=", "MiriTo Backup Agent"));
    case "start":
        return Windows(() => Run("sc.exe", "start", IpcChannel.ServiceName));
    case "grant":
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: MiriTo.Agent grant <user>");
            return 1;
        }
        return Windows(() =>
        {
            // The group may already exist (net.exe exits 2 then); adding the member is what counts.
            Run("net.exe", "localgroup", IpcChannel.OperatorsGroup, "/add",
                "/comment:May run, stop, drill and restore MiriTo Backup jobs");
            return Run("net.exe", "localgroup", IpcChannel.OperatorsGroup, args[1], "/add");
        });
    case null:
        break;
    default:
        Console.Error.WriteLine($"Unknown verb \"{args[0]}\". Use install, start or grant <user>, or no verb to run the agent.");
        return 1;
}

var core = new AgentCore();
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = IpcChannel.ServiceName);
builder.Services.AddSingleton(core);
builder.Services.AddSingleton<RequestDispatcher>();
builder.Services.AddSingleton<SchedulerService>();
builder.Services.AddHostedService(services => services.GetRequiredService<SchedulerService>());
builder.Services.AddHostedService<PipeServer>();
await builder.Build().RunAsync();
return 0;

// The service manager and local groups are Windows only.
static int Windows(Func<int> action)
{
    if (OperatingSystem.IsWindows())
        return action();
    Console.Error.WriteLine("This command manages a Windows service and works only on Windows. Nothing was changed.");
    return 2;
}

static int Run(string tool, params string[] arguments)
{
    var info = new ProcessStartInfo(tool) { UseShellExecute = false };
    foreach (var argument in arguments)
        info.ArgumentList.Add(argument);
    using var process = Process.Start(info) ?? throw new IOException($"{tool} could not be started.");
    process.WaitForExit();
    return process.ExitCode;
}
