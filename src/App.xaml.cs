/*
 * Keeps one running copy of the desktop client per session and hands a later launch's arguments to
 * it. A named mutex decides which process owns the session. A later copy writes its arguments to a
 * JSON file under local app data, signals a named event and shuts down. The owner runs a
 * background wait on that event and, on each signal, switches to the UI thread to activate the
 * main window and pass it the arguments read from the file.
 */
using System.Windows;
using System;
using System.Threading;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace CaltaVia;

public partial class App : Application
{
    private const string InstanceMutexName = @"Local\CaltaVia.DesktopClient";
    private const string ActivationEventName = @"Local\CaltaVia.DesktopClient.Activate";
    private static readonly string ActivationPayloadPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CaltaVia",
        "activation.json");
    private Mutex? _instanceMutex;
    private EventWaitHandle? _activationEvent;
    private CancellationTokenSource? _activationCancellation;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Calibration runs are handled before the instance check, so they never take the mutex and
        // exit with the helper's code.
        if (SmartPrintCalibrationHelper.TryHandle(e.Args, out var exitCode))
        {
            Shutdown(exitCode);
            return;
        }
        // The mutex is requested with initial ownership; createdNew is false when another process
        // already holds the name.
        _instanceMutex = new Mutex(true, InstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            try
            {
                WriteActivationPayload(e.Args);
                using var activationEvent = EventWaitHandle.OpenExisting(ActivationEventName);
                activationEvent.Set();
            }
            catch
            {
                // 已运行实例正在退出或通知失败时直接关闭当前副本，避免客户端不退出。
            }
            Shutdown();
            return;
        }
        base.OnStartup(e);
        DispatcherUnhandledException += HandleDispatcherException;
        // With auto-reset, each Set releases one wait and then resets, so each signal gives one
        // activation pass.
        _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName);
        _activationCancellation = new CancellationTokenSource();
        StartActivationListener(_activationCancellation.Token);
        var window = new MainWindow(e.Args);
        MainWindow = window;
        window.Show();
        // Picks up any payload written before the listener started, such as by a second launch
        // that raced this startup.
        window.HandleActivationArguments(ReadActivationPayload());
    }

    private void StartActivationListener(CancellationToken cancellationToken)
    {
        if (_activationEvent is null)
        {
            return;
        }
        var waitHandles = new WaitHandle[] { _activationEvent, cancellationToken.WaitHandle };
        _ = Task.Run(() =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // WaitAny returns 0 for the activation event and 1 for the cancellation handle,
                // which ends the loop.
                var index = WaitHandle.WaitAny(waitHandles);
                if (index != 0)
                {
                    return;
                }
                Dispatcher.Invoke(() =>
                {
                    if (MainWindow is MainWindow window)
                    {
                        window.RequestActivation();
                        window.HandleActivationArguments(ReadActivationPayload());
                    }
                });
            }
        }, cancellationToken);
    }

    private static void WriteActivationPayload(string[] arguments)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ActivationPayloadPath)!);
            // Writing to a per-process temp file and then moving it over the target means a reader
            // never sees a half-written payload.
            var temporaryPath = ActivationPayloadPath + $".{Environment.ProcessId}.tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(arguments));
            File.Move(temporaryPath, ActivationPayloadPath, overwrite: true);
        }
        catch
        {
            // 二次启动请求写入失败时，仍保留已运行窗口激活能力。
        }
    }

    private static string[] ReadActivationPayload()
    {
        try
        {
            if (!File.Exists(ActivationPayloadPath))
            {
                return Array.Empty<string>();
            }
            var arguments = JsonSerializer.Deserialize<string[]>(File.ReadAllText(ActivationPayloadPath)) ?? Array.Empty<string>();
            // The file is deleted after a successful read so the same arguments are not handled
            // twice.
            File.Delete(ActivationPayloadPath);
            return arguments;
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private void HandleDispatcherException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled stops WPF from ending the process.
        e.Handled = true;
        MessageBox.Show("桌面客户端遇到异常，页面将尝试恢复。\n\n" + e.Exception.Message, AppBranding.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        (MainWindow as MainWindow)?.TryRecoverBrowser();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _activationCancellation?.Cancel();
        _activationEvent?.Dispose();
        if (_instanceMutex is not null)
        {
            try
            {
                _instanceMutex.ReleaseMutex();
            }
            catch
            {
                // 当前进程不是互斥体所有者时直接释放句柄。
            }
            _instanceMutex.Dispose();
        }
        base.OnExit(e);
    }
}
