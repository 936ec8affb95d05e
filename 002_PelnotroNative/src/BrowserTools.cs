/*
 * Prepares an isolated headless Chromium for stages that enable browser testing, using a pinned
 * @playwright/mcp package that npm installs under the run store's cache directory. CheckAsync
 * checks which stages may use it and installs the package when it is absent or at another version.
 * It then runs a node probe, downloads Chromium if the probe fails and setup is allowed, and
 * records the working channel in a ready-channel file. For reads that file, so it depends on an
 * earlier successful CheckAsync, and writes a per-stage config for the MCP command line.
 * CheckAsync reports problems as a returned message, and an empty string means ready or not
 * needed.
 */
using System.Text.Json;

namespace Pelnotro.Native;

public sealed class BrowserTools(RunStore store,ICommandRunner commands)
{
    private readonly RunStore s=store;private readonly ICommandRunner commands=commands;
    /// <summary>
    /// The installed package.json version must equal this string exactly, so changing it causes a
    /// reinstall on the next check when setup is allowed.
    /// </summary>
    public const string PackageVersion="0.0.86";
    public string DirectoryPath=>Path.Combine(s.CacheDirectory,"browser-tools");
    private string Cli=>Path.Combine([DirectoryPath,"node_modules","@playwright","mcp","cli.js"]);
    private string Library=>Path.Combine(DirectoryPath,"node_modules","playwright");
    /// <summary>
    /// The browser download path sits under the private directory, so downloaded browsers stay in
    /// PELNOTRO's cache.
    /// </summary>
    private Dictionary<string,string>Environment()=>new(ProjectDependencies.CacheEnvironment(s.CacheDirectory)){["PLAYWRIGHT_BROWSERS_PATH"]=Path.Combine(DirectoryPath,"browsers")};
    /// <summary>
    /// A null report gives false; otherwise any one of the four phrases, matched
    /// case-insensitively, is enough.
    /// </summary>
    public static bool Suggested(string report)=>report is not null&&(report.Contains("browser access host",StringComparison.OrdinalIgnoreCase)||report.Contains("no browser surfaces",StringComparison.OrdinalIgnoreCase)||report.Contains("approval policy",StringComparison.OrdinalIgnoreCase)||report.Contains("approval_policy",StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Static, so only one check runs at a time across all instances that share the install
    /// directory.
    /// </summary>
    private static readonly SemaphoreSlim SetupGate=new(1,1);
    public async Task<string>CheckAsync(string project,Stage[]stages,Action<string>?log,CancellationToken token)
    {
        // Every command runs in the project directory with the cache environment, and each output
        // line passes through AgentActivityParser.Safe before it reaches the log.
        Task<CommandResult>Exec(string executable,string[]args,TimeSpan timeout)=>commands.RunAsync(new(executable,args,Environment()),project,timeout,null,line=>log?.Invoke(AgentActivityParser.Safe(line)),token);
        // With no browser-testing stages, nothing is checked and the empty result means ready.
        var selected=stages.Where(stage=>stage.BrowserTesting).ToArray();if(selected.Length==0)return "";
        if(selected.Any(stage=>stage.Agent!=Agent.Codex||stage.Role!=StageRole.Implementation))return "Isolated browser testing is currently available for Codex implementation stages. Disable it on other stage types.";
        await SetupGate.WaitAsync(token);
        try{
            if(ProcessRunner.Find("node")is null)return "The included browser runtime is missing. Reinstall PELNOTRO using the complete installer, then retry. No separate Node.js installation or model request is needed.";
            // A single selected stage that allows project setup is enough to permit installing and
            // downloading.
            var enabled=selected.Any(stage=>stage.AllowProjectSetup);
            var prefix=Path.Combine([DirectoryPath,"node_modules","@playwright","mcp","package.json"]);bool installed=false;
            // Installed only when package.json and cli.js both exist and the version matches; a
            // package.json without a "version" property counts as not installed.
            if(File.Exists(prefix)&&File.Exists(Cli)){using var doc=JsonDocument.Parse(await File.ReadAllTextAsync(prefix,token));installed=doc.RootElement.TryGetProperty("version",out var version)&&version.GetString()==PackageVersion;}
            if(!installed){
                if(!enabled)return "Browser tools are not installed. Enable project dependency setup with isolated browser testing, then retry. No model request was sent.";
                log?.Invoke("Installing pinned Playwright browser tools in PELNOTRO's private package cache; no global installation.");
                var setup=await Exec("npm",["install","--prefix",DirectoryPath,"--ignore-scripts","--no-audit","--no-fund","--save-exact",$"@playwright/mcp@{PackageVersion}"],TimeSpan.FromMinutes(5));
                if(setup.ExitCode!=0||!File.Exists(Cli))return "Browser tool setup failed before any model request. Check Node/npm and registry access. "+AgentActivityParser.Safe(setup.Error);
            }
            // Tries the system Chrome channel first, then the bundled Chromium, and prints a ready
            // marker for the first one whose page title renders; if both fail it prints all the
            // errors and exits with 1.
            const string probe="const {chromium}=require(process.argv[1]);(async()=>{let errors=[];for(const channel of ['chrome','bundled']){let b;try{b=await chromium.launch({headless:true,chromiumSandbox:true,...(channel==='chrome'?{channel:'chrome'}:{})});const p=await b.newPage();await p.setContent('<title>PELNOTRO browser ready</title>');if(await p.title()!=='PELNOTRO browser ready')throw Error('Render check failed');console.log('PELNOTRO_BROWSER_READY='+channel);return}catch(e){errors.push(e.message)}finally{if(b)await b.close()}}throw Error(errors.join('\\n'))})().catch(e=>{console.error(e.message);process.exit(1)})";
            Task<CommandResult>Probe()=>Exec("node",["-e",probe,Library],TimeSpan.FromSeconds(45));
            log?.Invoke("Checking isolated headless browser launch before requesting a model.");
            var result=await Probe();
            // Without setup permission, a failed probe skips the download and falls through to the
            // failure message below.
            if(result.ExitCode!=0&enabled){
                log?.Invoke("No usable Chrome/browser found. Downloading Playwright Chromium into PELNOTRO's private cache.");
                var install=await Exec("node",[Path.Combine(Library,"cli.js"),"install","chromium"],TimeSpan.FromMinutes(5));
                if(install.ExitCode!=0)return "Browser download failed. Check network access and disk space, then retry. No model request was sent. "+AgentActivityParser.Safe(install.Error);
                result=await Probe();
            }
            // For example, output containing "PELNOTRO_BROWSER_READY=bundled" gives "bundled";
            // output with no marker leaves the channel empty, which counts as failure.
            string channel=result.Output.Contains("PELNOTRO_BROWSER_READY=chrome",StringComparison.Ordinal)?"chrome":result.Output.Contains("PELNOTRO_BROWSER_READY=bundled",StringComparison.Ordinal)?"bundled":"";
            if(result.ExitCode!=0||channel.Length==0)return "The isolated browser could not launch. Install the browser's required OS libraries or Chrome, then retry. No model request was sent. "+AgentCli.Excerpt(AgentActivityParser.Safe(result.Error),1800);
            // For reads this file back to choose the launch channel for each session.
            await File.WriteAllTextAsync(Path.Combine(DirectoryPath,"ready-channel"),channel,token);
            log?.Invoke("Isolated browser is ready. Codex will receive pelnotro_browser tools; the desktop browser host is not required.");return "";
        }catch(Exception exception)when(exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {return "Browser setup needs attention before a model request: "+AgentActivityParser.Safe(exception.Message);}
        finally{SetupGate.Release();}
    }
    public Command For(WorkflowRun run,int index)
    {
        // Throws if CheckAsync never wrote ready-channel.
        var channel=File.ReadAllText(Path.Combine(DirectoryPath,"ready-channel")).Trim();
        // The index is zero-based, so index 0 gives folder stage-1 under the run id written as 32
        // hex digits with no hyphens.
        var session=Path.Combine(DirectoryPath,"sessions",run.Id.ToString("N"),$"stage-{index+1}");Directory.CreateDirectory(session);
        var evidence=Path.Combine(session,"evidence");Directory.CreateDirectory(evidence);
        string config=Path.Combine(session,"config.json");
        var chromium=new Dictionary<string,object>{["headless"]=true,["chromiumSandbox"]=true};
        if(channel=="chrome")chromium["channel"]="chrome";
        // The evidence folder becomes the MCP output directory, so each stage's browser artifacts
        // stay in its own session.
        File.WriteAllText(config,JsonSerializer.Serialize(new{browser=new{browserName="chromium",isolated=true,launchOptions=chromium},outputDir=evidence}));
        // When node is not found, the bare name "node" is used instead.
        return new(ProcessRunner.Find("node")??"node",[Cli,"--config",config],Environment());
    }
}
