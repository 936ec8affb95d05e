using System.Buffers.Text;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Pelnotro.Native.Desktop;

[assembly: AvaloniaTestApplication(typeof(App))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace Pelnotro.Native.Desktop.Tests;

/// <summary>
/// The program's window over a fresh data directory, driven on the headless UI thread. The agent
/// stand-ins (stubs/bin, by StandIn.OnPath) come first on PATH, before a terminal program that runs
/// its command in place, without a window, and presses Enter once.
/// </summary>
sealed class Desktop : IDisposable
{
    public readonly string Data = Directory.CreateTempSubdirectory("pelnotro-desktop-").FullName;
    public readonly RunStore Store;

    static Desktop()
    {
        var terminal = Directory.CreateTempSubdirectory("pelnotro-terminal-bin-").FullName;
        File.WriteAllText(Path.Combine(terminal, "x-terminal-emulator"), "#!/bin/sh\nshift\nprintf '\\n' | \"$@\"\n");
        File.SetUnixFileMode(Path.Combine(terminal, "x-terminal-emulator"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", terminal + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        StandIn.OnPath();
    }

    public Desktop()
    {
        Store = new RunStore(Data);
        // Nothing listens on port 9, so the cloud calls the window makes fail at once.
        Store.SavePreference("pelnotroServer", "http://127.0.0.1:9");
    }

    /// <summary>Runs a test body on the UI thread of the headless application.</summary>
    public static Task Run(Func<Task> body) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(Desktop).Assembly).Dispatch(async () => { await body(); return 0; }, CancellationToken.None);

    public MainWindow Open()
    {
        var window = new MainWindow(Store);
        window.Show();
        return window;
    }

    /// <summary>
    /// Passes the gate the way a test may: the window's engine gets a cloud whose verifier holds a key
    /// pair made here, and an account with a licence signed by it. Nothing in the program can do this.
    /// The account's cloud is cloudUrl; the licence entitles automatic loops and any features named.
    /// </summary>
    public void Licensed(MainWindow window, string cloudUrl = "https://cloud.example", params string[] features)
    {
        var engine = Field<WorkflowEngine>(window, "engine");
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        var cloud = new PelnotroCloud(Store, engine.Secrets, engine.Http) { Verifier = new LicenseVerifier(((Ed25519PublicKeyParameters)pair.Public).GetEncoded()) };
        typeof(WorkflowEngine).GetField("cloud", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(engine, cloud);
        var device = Guid.NewGuid();
        engine.Secrets.Set(PelnotroCloud.SecretKey, "device-secret");
        RunStore.WriteJson(Path.Combine(Store.DataDirectory, "pelnotro-account.json"), new PelnotroAccount(cloudUrl, device, "dev@example.test", "Dev", "pro", DateTimeOffset.Now));
        static string Part(byte[] bytes) => Base64Url.EncodeToString(bytes);
        var body = Part(JsonSerializer.SerializeToUtf8Bytes(new { alg = "EdDSA", typ = "JWT" })) + "." + Part(JsonSerializer.SerializeToUtf8Bytes(new
        {
            deviceId = device, plan = "pro", exp = DateTimeOffset.Now.AddDays(14).ToUnixTimeSeconds(),
            entitlements = new { maxDevices = 3, features = features.Append("automaticLoops").Distinct().ToDictionary(name => name, _ => true) }
        }));
        var signer = new Ed25519Signer();
        signer.Init(true, pair.Private);
        signer.BlockUpdate(Encoding.ASCII.GetBytes(body), 0, body.Length);
        File.WriteAllText(Path.Combine(Store.DataDirectory, "pelnotro-license.jwt"), body + "." + Part(signer.GenerateSignature()));
        typeof(MainWindow).GetMethod("ApplyAccess", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, null);
        if (!cloud.Access().Allowed) throw new InvalidOperationException("The test licence did not pass the gate.");
    }

    /// <summary>The window's private field of that name.</summary>
    public static T Field<T>(MainWindow window, string field) =>
        (T)typeof(MainWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;

    /// <summary>A page the shell builds, read from the window's field of that name.</summary>
    public static Control Page(MainWindow window, string field) => Field<Control>(window, field);

    /// <summary>Waits up to 5 s for the window to own a dialog, and returns it.</summary>
    public static async Task<Window> Dialog(MainWindow window)
    {
        for (var tries = 0; tries < 100 && window.OwnedWindows.Count == 0; tries++) await Task.Delay(50);
        return window.OwnedWindows.Single();
    }

    /// <summary>Every control under root, the items of lists and tabs included, built or not yet shown.</summary>
    public static IEnumerable<T> All<T>(ILogical root) => Walk(root).Distinct().OfType<T>();

    static IEnumerable<ILogical> Walk(ILogical node) =>
        node.LogicalChildren.Concat(node is ItemsControl { ItemsSource: System.Collections.IEnumerable items } ? items.OfType<ILogical>() : [])
            .SelectMany(child => Walk(child).Prepend(child));

    /// <summary>Clicks the button showing this caption, as text or as an icon button's label.</summary>
    public static void Click(ILogical root, string caption) =>
        All<Button>(root).First(button => button.Content as string == caption || All<TextBlock>(button).Any(text => text.Text == caption))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Waits up to 20 s for a text under root that starts with the given one.</summary>
    public static async Task<string> WaitFor(ILogical root, string start)
    {
        for (var tries = 0; tries < 200; tries++)
        {
            if (All<TextBlock>(root).FirstOrDefault(text => text.Text?.StartsWith(start) == true) is { } found) return found.Text!;
            await Task.Delay(100);
        }
        throw new TimeoutException("No text starting with “" + start + "” appeared. Texts: " + string.Join(" | ", All<TextBlock>(root).Select(text => text.Text)));
    }

    public void Dispose()
    {
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}
