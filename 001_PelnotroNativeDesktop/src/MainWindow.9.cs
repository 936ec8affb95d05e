/*
 * Provides the main window's dialogs for starting a Git worktree chat and for running project
 * dependency setup, plus small drawing helpers and the run view's stage and connection status
 * display. The worktree flow gets a branch name in a modal dialog and asks the engine to create
 * the worktree. It then saves a new session for that worktree and switches to it. Dependency setup
 * opens a non-modal log window and streams engine output into it until the work finishes or is
 * stopped. Connection preflight results are cached per agent in `preflight` and refreshed at most
 * once a minute unless forced.
 */
using Avalonia; using Avalonia.Controls; using Avalonia.Controls.Primitives; using Avalonia.Collections; using Avalonia.Interactivity; using Avalonia.Input.Platform; using Avalonia.Layout; using Avalonia.Media; using Avalonia.Platform.Storage; using Avalonia.Threading; using System; using System.IO; using System.Collections.Generic; using System.ComponentModel; using System.Linq; using System.Threading; using System.Threading.Tasks;
namespace Pelnotro.Native.Desktop;
sealed partial class MainWindow:Window{
 async Task CreateWorktreeChatAsync(){
  FlushSession();var source=ChatProjects.Root(Settings());
  if(!Directory.Exists(source))throw new ArgumentException("Choose an existing Git project first.");
  // The default branch name is timestamped to the second, e.g. pelnotro/20250101-093000, so
  // repeated creations rarely collide.
  var branch=new TextBox{Text="pelnotro/"+DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss"),MaxLength=100};
  var error=Text("",12,Accent);var dialog=new Window{Title="New Git worktree chat",Width=620,SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner};
  // The dialog is disabled during creation so a second click cannot start another one.
  // `Close(info)` hands the `WorktreeInfo` back as the dialog result. IO, invalid-operation and
  // argument errors are shown inline and the dialog is re-enabled; any other exception propagates.
  var create=Button("Create worktree & chat",async()=>{dialog.IsEnabled=false;try{var info=await engine.Worktrees.CreateAsync(source,branch.Text??"",windowLifetime.Token);dialog.Close(info);}catch(Exception ex) when(ex is IOException or InvalidOperationException or ArgumentException){error.Text=ex.Message;dialog.IsEnabled=true;}});
  var body=Stack(14,Text("Isolated Git worktree",23,Accent),Text(source,13,Muted),Text("A new branch starts at HEAD. Uncommitted changes stay in the original folder. This creates a separate project chat; existing runs keep their current folder and evidence.",14),Text("New branch",12,Muted),branch,error,Row(create,Button("Cancel",()=>{dialog.Close();return Task.CompletedTask;})));body.Margin=new(20);dialog.Content=body;
  // A null result means the dialog was closed without creating a worktree, so no session is made.
  var result=await dialog.ShowDialog<WorktreeInfo?>(this);if(result is null)return;
  // The new session points at the worktree folder, keeps the source project and branch, and copies
  // the current stages and task text as its draft. It is inserted at the top of the list, and
  // `forceChatSelection` is set before `SwitchSession`.
  var settings=new WorkflowSettings(result.Project,stages.ToArray(),result.SourceProject,result.Branch,6_000_000);var session=store.CreateSession(settings)with{Title="Worktree · "+result.Branch,Draft=task.Text??""};store.SaveSession(session);sessions.Insert(0,session);forceChatSelection=true;SwitchSession(session.Id);
 }
 /// <summary>
 /// The linked token lets both the Stop button and window shutdown cancel setup.
 /// </summary>
 async Task PrepareProjectAsync(){var root=(project.Text??"").Trim();if(!Directory.Exists(root))throw new ArgumentException("Choose an existing project first.");using var cancel=CancellationTokenSource.CreateLinkedTokenSource(windowLifetime.Token);
 var output=MultiLine(350,"");output.Height=double.NaN;output.IsReadOnly=true;output.FontFamily=new("monospace");var title=Text("Preparing declared dependencies locally",16,Accent);var stop=new Button{Content="Stop setup"};var dialog=new Window{Title="Project dependency setup",Width=900,Height=560,WindowStartupLocation=WindowStartupLocation.CenterOwner};
 var grid=new Grid{RowDefinitions=new RowDefinitions("Auto,*,Auto"),RowSpacing=12,Margin=new(16)};grid.Children.Add(Stack(5,title,Text(root,12,Muted)));Grid.SetRow(output,1);grid.Children.Add(output);var actions=Row(stop,Button("Copy log",async()=>{if(Clipboard is not null)await Clipboard.SetTextAsync(output.Text??"");}));Grid.SetRow(actions,2);grid.Children.Add(actions);dialog.Content=grid;bool finished=false;
 // `finished` decides what Stop does: while setup runs it cancels, and afterwards it closes the
 // window. Closing the window mid-run also cancels.
 stop.Click+=(_,_)=>{if(finished)dialog.Close();else cancel.Cancel();};dialog.Closing+=(_,_)=>{if(!finished)cancel.Cancel();};dialog.Show(this);
 // Each output line is posted to the UI thread because the engine callback may run elsewhere. The
 // `finally` block flips the Stop button to Close whether setup succeeded, stopped or failed.
 try{var result=await engine.PrepareProjectAsync(root,line=>Dispatcher.UIThread.Post(()=>output.Text=output.Text+line+"\n"),cancel.Token);title.Text="Dependency setup finished";output.Text+="\n"+result;notice.Text=result;}catch(OperationCanceledException){title.Text="Dependency setup stopped";}catch(Exception ex) when(ex is IOException or InvalidOperationException or UnauthorizedAccessException){title.Text="Dependency setup needs attention";output.Text+="\n"+ex.Message;}finally{finished=true;stop.Content="Close";}}
 static Avalonia.Controls.Shapes.Path LineIcon(string path,IBrush stroke,double size=18)=>new(){Data=Geometry.Parse(path),Stroke=stroke,StrokeThickness=1.8,StrokeLineCap=PenLineCap.Round,StrokeJoin=PenLineJoin.Round,Width=size,Height=size,Stretch=Stretch.Uniform,VerticalAlignment=VerticalAlignment.Center};
 /// <summary>
 /// The fill uses the colour at 16% opacity and the border at 55%, so the pill is a tinted outline
 /// of the text colour.
 /// </summary>
 static Border Pill(string text,IBrush color,double size=11)=>new(){CornerRadius=new(10),Padding=new(9,2),VerticalAlignment=VerticalAlignment.Center,Background=new SolidColorBrush(((ISolidColorBrush)color).Color,.16),BorderBrush=new SolidColorBrush(((ISolidColorBrush)color).Color,.55),BorderThickness=new(1),Child=Text(text,size,color)};
 /// <summary>
 /// An Unverified connection whose last check succeeded under seven days ago is shown as Verified.
 /// For example, a passing check three days old yields ("✓","Verified") instead of the amber
 /// "Installed · not verified".
 /// </summary>
 static(string Glyph,string Label,string Color)Describe(ConnectionStatus status){if(status.State==ConnectionState.Unverified&&status.LastCheck is{Ok:true}check&&DateTimeOffset.Now-check.At<TimeSpan.FromDays(7))return("✓","Verified","#7FCF9A");return status.State switch{ConnectionState.SignedIn=>("✓","Connected","#7FCF9A"),ConnectionState.Verified=>("✓","Verified","#7FCF9A"),ConnectionState.Unverified=>("●","Installed · not verified","#E3C26B"),ConnectionState.SignedOut=>("✗","Signed out","#ED8D8E"),ConnectionState.Failed=>("✗","Check failed","#ED8D8E"),_=>("○","Not installed","#91A0AF")};}
 /// <summary>
 /// Agents are deduplicated, and each uses the profile of its first stage. The check is skipped
 /// while one is already running. Unless forced, it is also skipped when every agent has a cached
 /// entry and the last full pass was under 60 seconds ago. For example, a second call 30 seconds
 /// later returns at once, but a newly added agent triggers a check.
 /// </summary>
 async Task RefreshPreflightAsync(bool force=false){var groups=(SelectedRun()?.Stages??stages.ToArray()).GroupBy(stage=>stage.Agent).Select(group=>(group.Key,group.First().ProfileId)).ToArray();bool missing=groups.Any(item=>!preflight.ContainsKey(item.Key));if(preflightBusy||(!force&&!missing&&DateTimeOffset.Now-preflightAt<TimeSpan.FromSeconds(60)))return;preflightBusy=true;
  // Each agent shows "Checking" and the view re-renders before its await, so progress appears one
  // agent at a time. Cancellation returns without updating `preflightAt`, and `finally` always
  // clears the busy flag.
  try{foreach(var (agent,profile)in groups){preflight[agent]=("…","Checking","#91A0AF");RenderRunView();try{preflight[agent]=Describe(await engine.InspectConnectionAsync(agent,profile,windowLifetime.Token));}catch(OperationCanceledException){return;}catch(Exception ex) when(ex is IOException or InvalidOperationException or Win32Exception){preflight[agent]=("✗","Check failed","#ED8D8E");}RenderRunView();}preflightAt=DateTimeOffset.Now;}finally{preflightBusy=false;}}
 (string Label,IBrush Color)StageState(WorkflowRun? run,int index){if(run is null)return("Pending",Muted);if(index<run.Completed.Length)return("Passed",Green);if(index!=run.StageIndex)return("Pending",Muted);return run.Status switch{RunStatus.Running=>("Running",Accent),RunStatus.NeedsAttention or RunStatus.Failed=>run.Recovery==Recovery.BlockedUser?("Blocked",Red):("Needs attention",Amber),RunStatus.Interrupted=>("Interrupted",Amber),RunStatus.Cancelled=>("Stopped",Muted),RunStatus.Completed=>("Passed",Green),_=>("Ready",Muted)};}
 static Control Circle(string glyph,IBrush color,double size=30,bool filled=false)=>new Border{Width=size,Height=size,CornerRadius=new(size/2),BorderThickness=new(2),BorderBrush=color,Background=filled?new SolidColorBrush(((ISolidColorBrush)color).Color,.18):Brushes.Transparent,VerticalAlignment=VerticalAlignment.Top,Child=new TextBlock{Text=glyph,Foreground=color,FontSize=size*.5,FontWeight=FontWeight.Bold,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}};
 /// <summary>
 /// Labels not listed here, such as Pending or Ready, get no glyph.
 /// </summary>
 static string Glyph(string label)=>label switch{"Passed"=>"✓","Running"=>"◌","Blocked"or"Needs attention"or"Interrupted"=>"!","Stopped"=>"■",_=>""};
 void BuildRunViewParts(){attentionCard=new Border{Background=Brush.Parse("#2A1517"),BorderBrush=Brush.Parse("#7A3138"),BorderThickness=new(1),CornerRadius=new(10),Padding=new(16),Child=recoveryPanel};detailsExpander=new Expander{Header="Logs, conversation & preview",HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch,Content=workspaceTabs};workspaceTabs.Height=460;statusPill.Child=globalStatus;metaRow=Row(processElapsed,processStats);}
}
