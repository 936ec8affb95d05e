/*
 * Runs a sign-in command in a separate terminal and learns its exit code from a receipt file in a
 * temporary folder. Script appends a step that writes the status to that file. RunAsync polls for
 * the file, gives up after five minutes and deletes the folder.
 */
namespace Pelnotro.Native.Desktop;
internal static class LoginFlow
{public static string Script(string command,string receipt,bool windows)
{static string Quote(string text)=>"'"+text.Replace("'","'\\''")+"'";
if(windows){
    // $LASTEXITCODE is null when no external program ran, and that case is recorded as failure 1.
    return command+"; $pelnotro_status = $LASTEXITCODE; if ($null -eq $pelnotro_status) { $pelnotro_status = 1 }; [System.IO.File]::WriteAllText('"+receipt.Replace("'","''")+"', [string]$pelnotro_status)";}
return command+"\npelnotro_status=$?\nprintf '%s' \"$pelnotro_status\" > "+Quote(receipt)+
    "\nif [ \"$pelnotro_status\" -ne 0 ]; then printf '\\nSign-in did not finish. See the message above. Press Enter to close.\\n'; read -r pelnotro_done; fi";
}
public static async Task<int> RunAsync(string command,CancellationToken token)
{var folder=Directory.CreateTempSubdirectory("pelnotro-signin-");
 // Limits the folder to its owner (mode 0700) before the receipt is written into it.
 if(!OperatingSystem.IsWindows())File.SetUnixFileMode(folder.FullName,UnixFileMode.UserExecute|UnixFileMode.UserWrite|UnixFileMode.UserRead);
 var receipt=Path.Combine(folder.FullName,"result");
 try{SignInTerminal.Open(Script(command,receipt,OperatingSystem.IsWindows()),true);
  // Only this timeout becomes an InvalidOperationException; a cancellation by the caller
  // propagates unchanged.
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromMinutes(5));
  // Polls every 500 ms; a partly written or unparsable receipt is skipped and read again until a
  // whole number appears.
  // A receipt the script still holds open for writing is read again on the next poll.
  try{while(true){timeout.Token.ThrowIfCancellationRequested();try{if(File.Exists(receipt)&&int.TryParse((await File.ReadAllTextAsync(receipt,timeout.Token)).Trim(),out var status))return status;}catch(IOException){}await Task.Delay(500,timeout.Token);}}
catch(OperationCanceledException)when(!token.IsCancellationRequested){throw new InvalidOperationException("Sign-in is still pending. Finish in the official terminal/browser, then choose Recheck account.");}
 }finally{try{folder.Delete(true);}catch(IOException){}catch(UnauthorizedAccessException){}}}
}
