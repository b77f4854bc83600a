using System.Reflection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ValneRix.Tray.Tests;

/// <summary>
/// A TrayApplicationContext running its own message loop on an STA thread, as Program runs it,
/// with the test's calls marshalled onto that thread through the context's anchor form.
/// </summary>
internal sealed class TrayUi
{
    // One tray for the whole run, on one STA thread, as Program runs it: under Mono, timers and
    // Application.Exit reach only the first thread that ran a message loop. The quit test ends it
    // and runs last (QuitLastOrderer).
    private static readonly Lazy<TrayUi> Shared = new(() => new TrayUi());
    public static TrayUi Instance => Shared.Value;

    public TrayApplicationContext Context { get; private set; } = null!;
    private Form _anchor = null!;
    public bool LoopEnded { get; private set; }

    private TrayUi()
    {
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            Context = new TrayApplicationContext();
            _anchor = Field<Form>("_uiAnchor");
            ready.Set();
            Application.Run(Context);
            LoopEnded = true;
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.Wait(TimeSpan.FromSeconds(30));
    }

    public T Field<T>(string name) =>
        (T)typeof(TrayApplicationContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Context)!;

    public T Ui<T>(Func<T> f) => (T)_anchor.Invoke(f);

    public void Ui(Action a) => _anchor.Invoke(a);

    /// <summary>Calls one of the context's own private methods on the UI thread.</summary>
    public object? Call(string method) => Ui(() =>
        typeof(TrayApplicationContext).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Context, null));

    /// <summary>Waits for an open form of type F and runs an action on it on the UI thread.</summary>
    public bool OnForm<F>(Action<F> action, int seconds = 10) where F : Form
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            var form = Ui(() => Application.OpenForms.OfType<F>().FirstOrDefault(f => f.Visible));
            if (form != null) { Ui(() => action(form)); return true; }
            Thread.Sleep(100);
        }
        return false;
    }

    public static bool Eventually(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end) { if (condition()) return true; Thread.Sleep(100); }
        return false;
    }

}

/// <summary>Runs the tray's tests in name order, with the quit test last.</summary>
public sealed class QuitLastOrderer : Xunit.Sdk.ITestCaseOrderer
{
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases)
        where TTestCase : Xunit.Abstractions.ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.Name.StartsWith("Quit")).ThenBy(t => t.TestMethod.Method.Name);
}
