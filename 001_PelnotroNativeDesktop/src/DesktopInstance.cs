/*
 * Lets a repeated launch for the same user and directory hand off to a running instance. The
 * constructor's background loop serves a current-user-only pipe and calls activate when a client
 * sends the byte 1. ActivateExisting is that client, and both sides name the pipe through Name.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
namespace Pelnotro.Native.Desktop;
/// <summary>
/// Hashing the full path gives relative and absolute forms of one directory the same pipe name; 28
/// of the 64 hex digits are kept.
/// </summary>
internal sealed class DesktopInstance : IDisposable{private NamedPipeServerStream? server;static string Name(string directory)=>"pelnotro-native-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName+"|"+Path.GetFullPath(directory)))).Substring(0,28);
 private readonly CancellationTokenSource stop=new();
 /// <summary>
 /// A fresh single-instance pipe serves each connection, and an IOException retries after 200 ms.
 /// </summary>
 public DesktopInstance(string directory,Action activate){Task.Run(async()=>{while(!stop.IsCancellationRequested){try{using var pipe=new NamedPipeServerStream(Name(directory),PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous);server=pipe;await pipe.WaitForConnectionAsync(stop.Token);var b=new byte[1];if(await pipe.ReadAsync(b,stop.Token)==1&&b[0]==1)activate();}catch(OperationCanceledException){break;}catch(ObjectDisposedException){break;}catch(IOException){if(stop.IsCancellationRequested)break;await Task.Delay(200,stop.Token);}catch(UnauthorizedAccessException){break;}catch(System.Net.Sockets.SocketException){break;}}});}
 /// <summary>
 /// Returns false when nothing accepts the connection within 1200 ms.
 /// </summary>
 public static bool ActivateExisting(string directory){try{using var pipe=new NamedPipeClientStream(".",Name(directory),PipeDirection.Out,PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous);pipe.Connect(1200);pipe.WriteByte(1);pipe.Flush();return true;}catch(IOException){return false;}catch(TimeoutException){return false;}catch(UnauthorizedAccessException){return false;}catch(System.Net.Sockets.SocketException){return false;}}
 public void Dispose(){stop.Cancel();server?.Dispose();}
}
