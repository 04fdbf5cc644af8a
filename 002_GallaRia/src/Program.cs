/*
 * Routes the command line to one entry mode in a fixed order: the hidden WinPE worker, the
 * automation commands, the block-image CLI, and only if none matches, the WPF application. Each
 * CLI path blocks until its task finishes and returns its exit code.
 */
using GallaRia.Services;
using Velopack;

namespace GallaRia;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Only an exact first argument selects the worker, and it returns before the parent
        // console is minimized.
        if (args.Length > 0 && args[0] == "--winpe-worker")
            return WinPeDetachedTaskRunner.RunHiddenWorker(args);

        WinPeConsoleWindow.TryMinimizeParentConsole();

        if (BackupAutomationRunner.IsRunDueCommand(args))
            return BackupAutomationRunner.RunDueAsync().GetAwaiter().GetResult();

        if (BackupAutomationRunner.IsCommand(args))
            return BackupAutomationRunner.RunAsync(args).GetAwaiter().GetResult();

        if (BlockImageCli.IsCommand(args))
        {
            // A first argument starting with "selftest", in any case, runs on a dispatcher thread;
            // other block-image commands block on the task here.
            if (!IsSelfTest(args))
                return BlockImageCli.RunAsync(args).GetAwaiter().GetResult();

            return RunCliOnStaThread(args);
        }

        VelopackApp.Build().Run();
        var application = new App();
        application.InitializeComponent();
        application.Run();
        return 0;
    }

    private static bool IsSelfTest(string[] args)
    {
        return args.Length > 0 &&
               args[0].StartsWith("selftest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Starts an STA thread whose dispatcher becomes the synchronization context, so continuations
    /// of RunAsync return to it. The continuation stores the result or base exception and shuts the
    /// dispatcher down, which ends Dispatcher.Run and lets Join return. A fault becomes exit code
    /// 2.
    /// </summary>
    private static int RunCliOnStaThread(string[] args)
    {
        var exitCode = 1;
        Exception? exception = null;

        var thread = new Thread(() =>
        {
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            SynchronizationContext.SetSynchronizationContext(
                new System.Windows.Threading.DispatcherSynchronizationContext(dispatcher));

            BlockImageCli.RunAsync(args).ContinueWith(task =>
            {
                if (task.Exception is not null)
                    exception = task.Exception.GetBaseException();
                else
                    exitCode = task.Result;

                dispatcher.InvokeShutdown();
            }, TaskScheduler.FromCurrentSynchronizationContext());

            System.Windows.Threading.Dispatcher.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();

        if (exception is not null)
        {
            Console.Error.WriteLine("ERRO: " + exception.Message);
            return 2;
        }

        return exitCode;
    }
}
