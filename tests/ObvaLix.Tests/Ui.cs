using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObvaLix.Tests;

/// <summary>One UI thread with a message loop for every test, as the program has one, and the
/// waiting that tests of threaded jobs need.</summary>
internal static class Ui
{
    private static readonly Control marshal;

    static Ui()
    {
        // Tests block pool threads while they wait, as the program never does; the joins and
        // connects that relay.cs starts with Task.Run must not queue behind them.
        ThreadPool.SetMinThreads(32, 32);
        var ready = new ManualResetEventSlim();
        Control c = null;
        var thread = new Thread(() =>
        {
            ApplicationConfiguration.Initialize();
            c = new Control();
            c.CreateControl();
            _ = c.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true, Name = "ui" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        marshal = c;
    }

    public static void Run(Action a) => marshal.Invoke(a);
    public static T Run<T>(Func<T> f) => (T)marshal.Invoke(f);

    /// <summary>Waits until the condition holds (asked on the UI thread), or fails the test.</summary>
    public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 15_000)
    {
        var until = Environment.TickCount + timeoutMs;
        while (!Run(condition))
        {
            if (Environment.TickCount > until) Assert.Fail("timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }
}
