/*
 * Keeps the desktop clipboard in step with one remote subscriber, from a hidden control whose UI
 * thread owns all clipboard and cache state; other threads reach it only through GUI, which queues
 * work with BeginInvoke and returns a task. Apply and the WriteBrowser methods set the clipboard,
 * record the new sequence number in observed and mark the agent seeded. Tick, driven by window
 * messages and a 250 ms timer, then reads later local changes and publishes them. The helper
 * executable copies, imports and exports file selections, and each cache copy it makes stays
 * pinned until unpinned, then is freed by CollectCopies once no clipboard list or running helper
 * refers to it. A session epoch, bumped on session messages and availability changes, lets long
 * operations drop results that outlived their session.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Runtime.Versioning;
using System.Collections.Specialized;
using System.Text.Json;
using System.Windows.Forms;

namespace Cage.GuestClipboard;
sealed class ClipboardAgent:Control
{
 /// <summary>
 /// Session is a random per-instance identifier reported by Hello; helper is the executable path
 /// run for every file and cache operation.
 /// </summary>
 internal readonly string Session=Guid.NewGuid().ToString("N");readonly string helper;
 /// <summary>
 /// Starts at 1 and only grows; callers compare a captured value with SessionEpoch to detect a
 /// session message or availability change in between.
 /// </summary>
 long sessionEpoch=1;
 [DllImport("user32.dll")]static extern bool AddClipboardFormatListener(nint window);
 [DllImport("user32.dll")]static extern bool RemoveClipboardFormatListener(nint window);
 [DllImport("user32.dll")]static extern uint GetClipboardSequenceNumber();
 [DllImport("wtsapi32.dll",SetLastError=true)]static extern bool WTSRegisterSessionNotification(nint window,uint flags);
 [DllImport("wtsapi32.dll")]static extern bool WTSUnRegisterSessionNotification(nint window);
 internal static ClipboardAgent Current{get;private set;}
 /// <summary>
 /// approved holds full paths that may be placed on or exported from the clipboard, compared
 /// case-insensitively; selections remembers the last 100 approved path sets so that Approve can
 /// expire old approvals.
 /// </summary>
 HashSet<string> approved=new(StringComparer.OrdinalIgnoreCase);Queue<string[]> selections=new();
 internal long SessionEpoch=>Interlocked.Read(ref sessionEpoch);
 internal bool SessionEventsRegistered{get;private set;}
 /// <summary>
 /// copies maps helper cache ids to the paths they hold; fileReaders lists the paths used by
 /// running helper operations, keyed by a per-call Guid, so CollectCopies does not release them
 /// mid-transfer.
 /// </summary>
 Dictionary<string,CachedCopy> copies=new();Dictionary<Guid,string[]> fileReaders=new();System.Windows.Forms.Timer timer=new(){Interval=250};
 /// <summary>
 /// copiesLoaded records that the helper's existing cache list has been merged into copies;
 /// collectingCopies stops CollectCopies from overlapping itself across awaits; nextCacheCheck
 /// limits collection to once per second.
 /// </summary>
 bool copiesLoaded,collectingCopies;DateTime nextCacheCheck;
 /// <summary>
 /// Pinned keeps a copy alive until it is retired or the subscriber leaves, even when nothing
 /// references it.
 /// </summary>
 sealed class CachedCopy{internal readonly string ID;internal readonly string[] Paths;internal bool Pinned;
  public CachedCopy(string id,string[] paths,bool pinned){ID=id;Paths=paths;Pinned=pinned;}}
 /// <summary>
 /// observed is the last sequence number already handled, so Tick skips writes made by this agent;
 /// seeded holds back local changes until a remote write follows subscribing; reading prevents
 /// overlapping ReadSelection runs; selectionCopy cancels an in-flight file copy.
 /// </summary>
 Channel<JsonObject>? subscriber;uint observed;bool seeded,reading,lastAvailable;CancellationTokenSource? selectionCopy;
 /// <summary>
 /// Creating the control and reading Handle forces the window to exist, which BeginInvoke in GUI
 /// and both listener registrations need.
 /// </summary>
 internal ClipboardAgent(string filesHelper){Current=this;helper=filesHelper;CreateControl();_=Handle;
  if(!File.Exists(helper)||!AddClipboardFormatListener(Handle))throw new InvalidOperationException("clipboard_agent_unavailable");
  // Session notification registration may fail; the flag decides whether Dispose unregisters.
  SessionEventsRegistered=WTSRegisterSessionNotification(Handle,0);
  lastAvailable=SessionGuard.Available();
  observed=GetClipboardSequenceNumber();timer.Tick+=(_,_)=>Tick();timer.Start();}
 protected override void WndProc(ref Message m){
  if(m.Msg==0x031D)Tick();
  // Session messages bump the epoch before the tick, so ReadSelection and Import runs started
  // earlier discard their results.
  if(m.Msg==0x02B1){Interlocked.Increment(ref sessionEpoch);Tick();}
  base.WndProc(ref m);
 }
 protected override void Dispose(bool disposing){
  if(disposing){
   timer.Stop();timer.Dispose();RemoveClipboardFormatListener(Handle);
   if(SessionEventsRegistered)WTSUnRegisterSessionNotification(Handle);
   subscriber?.Writer.TryComplete();
  }
  base.Dispose(disposing);
 }
 /// <summary>
 /// Runs action on the UI thread and completes the task with its result or exception; continuations
 /// run asynchronously so awaiting callers are not resumed inside the queued call.
 /// </summary>
 internal Task<T> GUI<T>(Func<T> action){var result=new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
  BeginInvoke(new Action(()=>{try{result.SetResult(action());}catch(Exception exception){result.SetException(exception);}}));return result.Task;}
 internal Task<uint> Revision()=>GUI(()=>{SessionGuard.Assert();return GetClipboardSequenceNumber();});
 internal Task<bool> PasteImage(byte[] bytes,Action paste)=>GUI(()=>{
  // The bytes are stored unchanged under the PNG format and also as a decoded bitmap for programs
  // that read only images; copy=true keeps the data after the agent exits. The paste callback runs
  // only after the clipboard is set.
  SessionGuard.Assert();Protocol.Png(bytes);using var input=new MemoryStream(bytes);using var loaded=Image.FromStream(input,false,true);using var image=new Bitmap(loaded);var data=new DataObject();data.SetData("PNG",false,new MemoryStream(bytes));data.SetImage(image);Clipboard.SetDataObject(data,true);paste();return true;});
 internal Task<bool> PasteFiles(string[] paths,Action paste)=>GUI(()=>{
  // Approving first lets a later PreparePaste, Apply or Export accept this same selection.
  SessionGuard.Assert();Protocol.Paths(JsonSerializer.SerializeToNode(paths));Approve(paths);var list=new StringCollection();list.AddRange(paths);Clipboard.SetFileDropList(list);
  paste();return true;});
 internal Task<JsonObject> Receipt(uint previous,bool requireChange)=>GUI(()=>{
  // With requireChange, an unchanged sequence number means the expected copy never reached the
  // clipboard, which is reported as an error.
  SessionGuard.Assert();var current=GetClipboardSequenceNumber();if(requireChange&&current==previous)throw new InvalidDataException("clipboard_copy_not_observed");
  return new JsonObject{["revision"]=current,["changed"]=current!=previous,["available"]=true};});
 internal Task<JsonObject> PreparePaste()=>GUI(()=>{
  SessionGuard.Assert();var revision=GetClipboardSequenceNumber();
  // Checks the current content by the rules used when publishing it: file lists must be approved,
  // raw PNG must pass Protocol.Png, other images may have at most 40,000,000 pixels (8000 by 6000
  // is 48,000,000 and fails), and text at most 2,097,152 UTF-8 bytes. The long cast keeps the
  // pixel product from overflowing int.
  if(Clipboard.ContainsFileDropList()){var paths=Protocol.Paths(JsonSerializer.SerializeToNode(Clipboard.GetFileDropList().Cast<string>().ToArray()));AssertApproved(paths);}
  else if(Clipboard.TryGetData<MemoryStream>("PNG",out var png)&&png is not null)Protocol.Png(png.ToArray());
  else if(Clipboard.ContainsImage()){using var picture=Clipboard.GetImage()??throw new InvalidDataException("clipboard_image_unavailable");if((long)picture.Width*picture.Height>40000000L)throw new InvalidDataException("image_limit");using var encoded=new MemoryStream();picture.Save(encoded,ImageFormat.Png);Protocol.Png(encoded.ToArray());}
  else if(Clipboard.ContainsText()&&Protocol.Utf8.GetByteCount(Clipboard.GetText(TextDataFormat.UnicodeText))>Protocol.TextLimit)throw new InvalidDataException("text_limit");
  // A sequence change during the checks means the validated content is no longer what will be
  // pasted.
  if(GetClipboardSequenceNumber()!=revision)throw new InvalidDataException("clipboard_selection_changed");
  return new JsonObject{["revision"]=revision,["available"]=true};});
 internal Task<JsonObject> WriteBrowserPng(uint expectedRevision,byte[] png)=>GUI(()=>{
  SessionGuard.Assert();Protocol.Png(png);if(GetClipboardSequenceNumber()!=expectedRevision)throw new InvalidDataException("clipboard_selection_changed");
  // The revision is checked again after decoding, since another program can replace the clipboard
  // while the image loads.
  using var input=new MemoryStream(png);using var loaded=Image.FromStream(input,false,true);using var image=new Bitmap(loaded);if(GetClipboardSequenceNumber()!=expectedRevision)throw new InvalidDataException("clipboard_selection_changed");
  var data=new DataObject();data.SetData("PNG",false,new MemoryStream(png));data.SetImage(image);Clipboard.SetDataObject(data,true);
  // Recording the new sequence number keeps Tick from reading this write back as a local change,
  // and seeded enables publishing later ones.
  observed=GetClipboardSequenceNumber();seeded=true;Publish(new JsonObject{["png"]=Convert.ToBase64String(png),["source"]="guest"});
  return new JsonObject{["revision"]=observed,["available"]=true};});
 internal Task<JsonObject> WriteBrowserText(uint expectedRevision,string text)=>GUI(()=>{
  SessionGuard.Assert();if(Protocol.Utf8.GetByteCount(text)>Protocol.TextLimit)throw new InvalidDataException("text_limit");
  if(GetClipboardSequenceNumber()!=expectedRevision)throw new InvalidDataException("clipboard_selection_changed");
  // Empty text clears the clipboard instead of storing an empty string.
  if(text.Length==0)Clipboard.Clear();else Clipboard.SetText(text,TextDataFormat.UnicodeText);
  observed=GetClipboardSequenceNumber();seeded=true;Publish(new JsonObject{["text"]=text,["source"]="guest"});
  return new JsonObject{["revision"]=observed,["available"]=true};});
 internal JsonObject Hello()=>new(){["version"]=1,["os"]="windows",["session"]=Session,["formats"]=new JsonArray{"text","png","files"},["available"]=SessionGuard.Available(),["file_release"]=true};
 internal Task<ChannelReader<JsonObject>> Subscribe()=>GUI(()=>
  {if(subscriber is not null)throw new InvalidOperationException("clipboard_busy");
   // Allows one subscriber at a time; its buffer holds 16 messages, and Publish ends the stream
   // rather than waiting when it cannot write.
   subscriber=Channel.CreateBounded<JsonObject>(new BoundedChannelOptions(16){SingleReader=true,FullMode=BoundedChannelFullMode.Wait});
   // Nothing is published until the next remote write, and reading starts from the current
   // sequence.
   seeded=false;observed=GetClipboardSequenceNumber();return subscriber.Reader;});
 /// <summary>
 /// Leaving unpins every cached copy so CollectCopies can release those not still on the clipboard
 /// or in use.
 /// </summary>
 internal Task<bool> Unsubscribe()=>GUI(()=>{subscriber?.Writer.TryComplete();subscriber=null;seeded=false;foreach(var copy in copies.Values)copy.Pinned=false;CollectCopies();return true;});
 /// <summary>
 /// When the message cannot be queued, because there is no subscriber or it refuses the write, file
 /// copies it announced are retired since no one will receive them, and any open stream is
 /// completed with an error.
 /// </summary>
 void Publish(JsonObject message){if(subscriber is not null&&subscriber.Writer.TryWrite(message))return;
  if(message["files"] is not null)RetireCopies(Protocol.Paths(message["files"]));
  subscriber?.Writer.TryComplete(new IOException("clipboard_consumer_slow"));}
 internal void ReportError()=>Publish(new(){["error"]=SessionGuard.Available()?"clipboard_selection_unavailable":"requires_gui_login"});
 void Tick(){
  // Runs on every window message and timer tick, but collection happens at most once per second.
  if(DateTime.UtcNow>=nextCacheCheck){nextCacheCheck=DateTime.UtcNow.AddSeconds(1);CollectCopies();}
  var available=SessionGuard.Available();
  // An availability change bumps the epoch and announces the new state through a hello message.
  if(available!=lastAvailable){Interlocked.Increment(ref sessionEpoch);lastAvailable=available;Publish(Protocol.PublicHello(Hello()));}
  if(!available)selectionCopy?.Cancel();
  if(!available||!seeded||subscriber is null||reading)return;var sequence=GetClipboardSequenceNumber();
  // Claims the reading flag before starting; ReadSelection clears it when done.
  if(sequence==observed)return;reading=true;
  ReadSelection(sequence);
 }

 /// <summary>
 /// Runs on the UI thread, so code after each await resumes there and may use the clipboard and
 /// shared fields. A file list is copied by the helper for up to 30 minutes and published only if
 /// availability, sequence number, subscriber, epoch and seeded all still match; otherwise the
 /// fresh copies are retired.
 /// </summary>
 async void ReadSelection(uint sequence){
  var capturedSubscriber=subscriber;long capturedEpoch=SessionEpoch;
  try{SessionGuard.Assert();JsonObject payload;
   // Original paths are approved before copying; the copies are approved only once they will be
   // published.
   if(Clipboard.ContainsFileDropList()){var selected=Clipboard.GetFileDropList().Cast<string>().ToArray();Protocol.Paths(JsonSerializer.SerializeToNode(selected));Approve(selected);using var copying=new CancellationTokenSource(TimeSpan.FromMinutes(30));selectionCopy=copying;string[] copied;try{copied=await FilePaths("copy",selected,copying.Token);}finally{if(ReferenceEquals(selectionCopy,copying))selectionCopy=null;}
    if(!SessionGuard.Available()||GetClipboardSequenceNumber()!=sequence||!ReferenceEquals(subscriber,capturedSubscriber)||SessionEpoch!=capturedEpoch||!seeded){RetireCopies(copied);return;}Approve(copied);payload=new(){["files"]=JsonSerializer.SerializeToNode(copied)};}
   else if(Clipboard.ContainsData("PNG")||Clipboard.ContainsImage()){
    // Raw PNG data is preferred; other images are re-encoded to PNG after the pixel check.
    byte[] bytes;if(Clipboard.TryGetData<MemoryStream>("PNG",out var png)&&png is not null)bytes=png.ToArray();
    else{using var image=Clipboard.GetImage()??throw new InvalidDataException("clipboard_image_unavailable");if((long)image.Width*image.Height>40000000L)throw new InvalidDataException("image_limit");using var encoded=new MemoryStream();image.Save(encoded,ImageFormat.Png);bytes=encoded.ToArray();}
    Protocol.Png(bytes);payload=new(){["png"]=Convert.ToBase64String(bytes)};
   }
   else{var text=Clipboard.ContainsText()?Clipboard.GetText(TextDataFormat.UnicodeText):"";if(Protocol.Utf8.GetByteCount(text)>Protocol.TextLimit)throw new InvalidDataException("text_limit");payload=new(){["text"]=text};}
   // A sequence change while reading drops the payload without updating observed, so the next Tick
   // reads the newer content.
   if(!SessionGuard.Available()||GetClipboardSequenceNumber()!=sequence)return;observed=sequence;payload["source"]="guest";Publish(payload);}
  // A failure after a newer write, such as a remote Apply that cancelled the copy, leaves observed
  // as that write recorded it.
  catch{if(SessionGuard.Available()&&GetClipboardSequenceNumber()==sequence){observed=sequence;Publish(new JsonObject{["error"]="clipboard_selection_unavailable"});}}
  finally{reading=false;}}
 /// <summary>
 /// Release messages only unpin copies and need no session. Any other message first cancels a
 /// running local file copy, since remote content replaces it.
 /// </summary>
 internal Task<bool> Apply(JsonObject message)=>GUI(()=>{if(message["release"]is not null){RetireCopies(Protocol.Paths(message["release"]));return true;}SessionGuard.Assert();selectionCopy?.Cancel();
  // Requires a positive serial and exactly one content kind; a message with serial 3, text and png
  // gives kinds=2 and is rejected.
  var serial=message["serial"]?.GetValue<long>()??0;var kinds=new[]{"text","png","files"}.Count(message.ContainsKey);if(serial<1||kinds!=1)throw new InvalidDataException("clipboard_message_invalid");
  // Files can be placed only if this agent approved them earlier.
  if(message["files"] is not null){var paths=Protocol.Paths(message["files"]);AssertApproved(paths);var list=new StringCollection();list.AddRange(paths);Clipboard.SetFileDropList(list);}
  else if(message["png"] is not null){var bytes=Convert.FromBase64String(message["png"]!.GetValue<string>());Protocol.Png(bytes);using var input=new MemoryStream(bytes);using var loaded=Image.FromStream(input,false,true);using var image=new Bitmap(loaded);var data=new DataObject();data.SetData("PNG",false,new MemoryStream(bytes));data.SetImage(image);Clipboard.SetDataObject(data,true);}
  else{var text=message["text"]!.GetValue<string>();if(Protocol.Utf8.GetByteCount(text)>Protocol.TextLimit)throw new InvalidDataException("text_limit");if(text.Length==0)Clipboard.Clear();else Clipboard.SetText(text,TextDataFormat.UnicodeText);}
  // The serial is sent back as an ack once the write is recorded.
  observed=GetClipboardSequenceNumber();seeded=true;Publish(new JsonObject{["ack"]=serial});return true;});
 /// <summary>
 /// Results without a cache_id are not tracked. New copies start pinned, and the helper is asked to
 /// publish the entry; PublishCopy discards its errors.
 /// </summary>
 void RememberCopy(JsonObject result){var id=result["cache_id"]?.GetValue<string>();if(string.IsNullOrEmpty(id))return;var selected=Protocol.Paths(result["paths"]);copies[id]=new CachedCopy(id,selected,true);PublishCopy(id);}
 async Task PublishCopy(string id){try{await Cache("publish",id);}catch{}}
 /// <summary>
 /// Unpins every copy sharing any path with the list, case-insensitively, then tries collection.
 /// </summary>
 void RetireCopies(string[] paths){foreach(var copy in copies.Values)if(copy.Paths.Any(path=>paths.Contains(path,StringComparer.OrdinalIgnoreCase)))copy.Pinned=false;CollectCopies();}
 /// <summary>
 /// Treats owned as one directory, the parent of its first path, and reports whether any path is
 /// that directory, lies inside it or is one of its ancestors. Example: owned C:\c\x\a.txt gives
 /// root C:\c\x; C:\c and C:\c\x\b match, C:\d does not. owned must not be empty.
 /// </summary>
 static bool References(string[] paths,string[] owned){var root=Path.GetDirectoryName(owned[0])!;return paths.Any(p=>Path.GetFullPath(p).Equals(root,StringComparison.OrdinalIgnoreCase)||Path.GetFullPath(p).StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||root.StartsWith(Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase));}
 /// <summary>
 /// Runs the helper's cache command with action and id as one JSON argument, drains stderr so the
 /// child cannot block on it, kills the process tree after 10 seconds, and accepts one reply of at
 /// most 31,457,280 bytes (30 MiB) only with exit code 0.
 /// </summary>
 async Task<JsonObject> Cache(string action,string id=""){var start=new ProcessStartInfo(helper){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};start.ArgumentList.Add("cache");start.ArgumentList.Add(JsonSerializer.Serialize(new{action,cache_id=id}))
   ;using var child=Process.Start(start)??throw new IOException("clipboard_cache_unavailable");child.StandardInput.Close();_=child.StandardError.BaseStream.CopyToAsync(Stream.Null);using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(10));using var cancellation=deadline.Token.Register(()=>{try{child.Kill(true);}catch{}});var result=await Protocol.Read(child.StandardOutput.BaseStream,Protocol.WireLimit,deadline.Token)??throw new IOException("clipboard_cache_failed");await child.WaitForExitAsync(deadline.Token);if(child.ExitCode!=0)throw new IOException("clipboard_cache_failed");return result;}
 /// <summary>
 /// On first use, merges the helper's existing entries as unpinned copies; TryAdd keeps entries
 /// already tracked. If listing fails copiesLoaded stays false and the next pass lists again.
 /// </summary>
 async void CollectCopies(){if(collectingCopies||IsDisposed)return;collectingCopies=true;try{if(!copiesLoaded){foreach(var entry in(await Cache("list"))["selections"]!.AsArray()){var id=entry!["cache_id"]!.GetValue<string>();copies.TryAdd(id,new(id,Protocol.Paths(entry["paths"]),false));}copiesLoaded=true;}
  // Iterates a snapshot because released entries are removed. A copy is released only if unpinned
  // and referenced neither by the clipboard file list nor by a running helper; a failed release
  // leaves it for the next pass.
  foreach(var copy in copies.Values.ToArray()){var current=Clipboard.ContainsFileDropList()?Clipboard.GetFileDropList().Cast<string>().ToArray():[];if(!copy.Pinned&&!References(current,copy.Paths)&&!fileReaders.Values.Any(paths=>References(paths,copy.Paths))){try{await Cache("release",copy.ID);copies.Remove(copy.ID);foreach(var path in copy.Paths)approved.Remove(path);}catch{}}}}
 catch{}finally{collectingCopies=false;}}
 /// <summary>
 /// Keeps approvals for the last 100 selections: the 101st call dequeues the oldest set and revokes
 /// each of its paths unless a remaining set also contains it.
 /// </summary>
 void Approve(string[] paths){selections.Enqueue(paths);foreach(var path in paths)approved.Add(Path.GetFullPath(path));while(selections.Count>100){var removed=selections.Dequeue();foreach(var path in removed)if(!selections.Any(s=>s.Contains(path,StringComparer.OrdinalIgnoreCase)))approved.Remove(Path.GetFullPath(path));}}
 /// <summary>
 /// Every path must match an approval by full path, case-insensitively.
 /// </summary>
 void AssertApproved(string[] paths){if(paths.Any(path=>!approved.Contains(Path.GetFullPath(path))))throw new InvalidDataException("selection_not_authorized");}
 /// <summary>
 /// Each launch checks the session first; import reads frames on stdin, other operations read a
 /// JSON path list there.
 /// </summary>
 Process StartHelper(string operation){SessionGuard.Assert();var start=new ProcessStartInfo(helper){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};start.ArgumentList.Add(operation);if(operation!="import")start.ArgumentList.Add("--paths-stdin");var child=Process.Start(start) ?? throw new IOException("file_helper_unavailable");_=child.StandardError.BaseStream.CopyToAsync(Stream.Null);return child;}
 internal async Task<string[]> FilePaths(string operation,string[]? paths,CancellationToken token)
 {
  var reader=Guid.NewGuid();
  // Registers the input paths under this id while the helper runs so their cache copies are not
  // released from under it.
  if(paths is not null)await GUI(()=>{fileReaders[reader]=paths;return true;});
  string[]? created=null;Process? child=null;
  try
  {
   child=StartHelper(operation);
   using var cancellation=token.Register(()=>{try{child.Kill(true);}catch{}});
   if(paths is not null)await JsonSerializer.SerializeAsync(child.StandardInput.BaseStream,paths,cancellationToken:token);
   child.StandardInput.Close();
   // One reply of at most 1,048,576 bytes carries the created paths and cache id.
   var result=await Protocol.Read(child.StandardOutput.BaseStream,Protocol.PathLimit,token)??throw new IOException("file_helper_failed");
   created=Protocol.Paths(result["paths"]);await GUI(()=>{RememberCopy(result);return true;});
   await child.WaitForExitAsync(token);if(child.ExitCode!=0)throw new IOException("file_helper_failed");
   return created;
  }
  catch
  {
   // On failure the child is killed and awaited; created copies are retired, and if the helper
   // never replied copiesLoaded is reset so the next listing finds any copy it made.
   if(child is not null&&!child.HasExited){child.Kill(true);await child.WaitForExitAsync();}
   await GUI(()=>{if(created is not null)RetireCopies(created);else copiesLoaded=false;return true;});
   throw;
  }
  finally
  {
   child?.Dispose();
   // Unregistering the reader and collecting afterwards lets the copies this call protected be
   // released.
   await GUI(()=>{fileReaders.Remove(reader);CollectCopies();return true;});
  }
 }
 internal async Task Import(Stream stream,CancellationToken token){
  // Subscriber and epoch are captured before the upload so the result can be refused if either
  // changes during it.
  var capturedSubscriber=await GUI(()=>subscriber);var capturedEpoch=SessionEpoch;using var child=StartHelper("import");
  using var cancellation=token.Register(()=>{try{child.Kill(true);}catch{}});string[]? paths=null;
  try{
   // Remote frames are fed to the helper's stdin; closing it marks the end of input.
   await Protocol.ReceiveFrames(stream,child.StandardInput.BaseStream,token);child.StandardInput.Close();
   var result=await Protocol.Read(child.StandardOutput.BaseStream,Protocol.PathLimit,token)??throw new IOException("file_helper_failed");paths=Protocol.Paths(result["paths"]);await GUI(()=>{RememberCopy(result);return true;});
   await child.WaitForExitAsync(token);if(child.ExitCode!=0)throw new IOException("file_helper_failed");
   // Imported paths are approved only if session, epoch and subscriber are unchanged; otherwise
   // the catch retires the new copy.
   await GUI(()=>{SessionGuard.Assert();if(SessionEpoch!=capturedEpoch||(capturedSubscriber is not null&&!ReferenceEquals(subscriber,capturedSubscriber)))throw new IOException("clipboard_session_changed");Approve(paths);return true;});
   await Protocol.Write(stream,new JsonObject{["paths"]=JsonSerializer.SerializeToNode(paths)},token);
  }
  catch{
   if(!child.HasExited){child.Kill(true);await child.WaitForExitAsync();}
   await GUI(()=>{if(paths is not null)RetireCopies(paths);else copiesLoaded=false;CollectCopies();return true;});throw;}
 }
 internal async Task Export(Stream stream,JsonNode selection,CancellationToken token){
  var paths=Protocol.Paths(selection);
  var reader=Guid.NewGuid();
  // Only approved paths can be exported, and they stay marked in use for the whole transfer.
  await GUI(()=>{SessionGuard.Assert();AssertApproved(paths);fileReaders[reader]=paths;return true;});
  try
  {
   using var child=StartHelper("export");
   using var cancellation=token.Register(()=>{try{child.Kill(true);}catch{}});
   await JsonSerializer.SerializeAsync(child.StandardInput.BaseStream,paths,cancellationToken:token);
   child.StandardInput.Close();
   // The helper's output is forwarded in frames; the final message reports success from the
   // helper's exit code.
   await Protocol.SendFrames(child.StandardOutput.BaseStream,stream,token);
   await child.WaitForExitAsync(token);
   SessionGuard.Assert();
   await Protocol.Write(stream,new JsonObject{["complete"]=child.ExitCode==0},token);
  }
  finally
  {
   await GUI(()=>{fileReaders.Remove(reader);CollectCopies();return true;});
  }
 }
}
