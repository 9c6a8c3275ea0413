/*
 * Fetches content-addressed update objects into part files, resuming by HTTP range, and prefetches
 * the next feed revision ahead of time. DownloadFile retries DownloadOnce across mirrors with
 * backoff, then checks the finished file's hash. DownloadOnce appends to or rewrites the part file
 * and keeps the shared bytesDone counter in step with the bytes it writes. PreDownload throttles
 * itself through nextPreDownloadUtc, picks next-feed entries whose hashes the current feed lacks,
 * fetches them two at a time through PreFetchOne, and sets preparedRevision only when every one
 * verifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MivaBex {
public sealed partial class UpdateEngine {
async Task DownloadFile(Entry entry){
var mirrors=UpdateEndpoints();string part=PartPath(entry);Exception last=null;
// Attempt a uses mirror a modulo the mirror count, so 2 mirrors and 3 attempts give the order 0,
// 1, 0. Size errors, matched by message prefix, delete the part file so the next attempt starts
// from zero instead of resuming bad bytes. The wait after attempt a is DownloadBackoffMs[a],
// clamped to the array's last entry.
for(int a=0;a<Math.Max(1,DownloadAttempts);a++){string origin=mirrors[a%mirrors.Count];try{await DownloadOnce(entry,part,origin);last=null;break;}catch(Exception ex){last=ex;if(ex.Message.StartsWith("File exceeds signed size",StringComparison.Ordinal)||ex.Message.StartsWith("Unexpected file size",StringComparison.Ordinal)){try{global::System.IO.File.Delete(part);}catch{}}if(a+1<Math.Max(1,DownloadAttempts))Trace("Download retry "+(a+1)+" for "+entry.Path+" via "+origin+": "+ex.Message);}if(last!=null&&a+1<Math.Max(1,DownloadAttempts))await Task.Delay(DownloadBackoffMs[Math.Min(a,DownloadBackoffMs.Length-1)]);}
// The hash is computed on a pool thread once the attempts end. A mismatch deletes the part so no
// later call resumes from it.
if(last!=null)throw last;string got=await Task.Run(()=>ClientPaths.Hash(part));if(got!=entry.Hash){try{global::System.IO.File.Delete(part);}catch{}throw new Exception("File integrity mismatch: "+entry.Path);}}
/// <summary>
/// An empty entry needs no request: the part file is only created or truncated to zero bytes.
/// </summary>
async Task DownloadOnce(Entry entry,string part,string origin){if(entry.Size==0){if(!global::System.IO.File.Exists(part)||new global::System.IO.FileInfo(part).Length!=0){global::System.IO.File.WriteAllBytes(part,new byte[0]);}return;}long existing=global::System.IO.File.Exists(part)?new global::System.IO.FileInfo(part).Length:0;
// A part longer than the signed size cannot be resumed, so it is discarded.
if(existing>entry.Size){global::System.IO.File.Delete(part);existing=0;}
// A complete part returns without a request, and the caller's hash check judges it. With Size 1000
// and 400 bytes on disk, the request sends Range 400-, and a 206 reply must carry Content-Range
// bytes 400-999/1000. A 200 reply ignores the range, so the file is rewritten and the 400 bytes
// are taken back out of bytesDone. The ten-minute token bounds the headers and every read.
if(existing==entry.Size)return; string url=origin+"patch/objects/"+entry.Hash+".bin";using(var req=new global::System.Net.Http.HttpRequestMessage(global::System.Net.Http.HttpMethod.Get,url)){if(existing>0)req.Headers.Range=new global::System.Net.Http.Headers.RangeHeaderValue(existing,null);using(var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(10)))using(var response=await http.SendAsync(req,global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead,timeout.Token)){if(existing>0&&response.StatusCode==global::System.Net.HttpStatusCode.RequestedRangeNotSatisfiable){global::System.IO.File.Delete(part);throw new global::System.IO.IOException("Range not satisfiable; restarting "+entry.Path);}response.EnsureSuccessStatusCode();if(response.StatusCode==global::System.Net.HttpStatusCode.PartialContent){var range=response.Content.Headers.ContentRange;if(range==null||!string.Equals(range.Unit,"bytes",StringComparison.OrdinalIgnoreCase)||!range.HasRange||!range.HasLength||range.From!=existing||range.To!=entry.Size-1||range.Length!=entry.Size)throw new global::System.IO.IOException("Invalid Content-Range: "+entry.Path);}bool append=existing>0&&response.StatusCode==global::System.Net.HttpStatusCode.PartialContent;if(!append&&existing>0){Interlocked.Add(ref bytesDone,-existing);existing=0;}
long expected=entry.Size-existing;
// The loop throws as soon as the running total passes Size, before writing that chunk. Flush(true)
// pushes the data to disk before the final length check.
if(response.Content.Headers.ContentLength!=null&&response.Content.Headers.ContentLength.Value!=expected)throw new Exception("Unexpected file size: "+entry.Path);using(var source=await response.Content.ReadAsStreamAsync())using(var target=new global::System.IO.FileStream(part,append?global::System.IO.FileMode.Append:global::System.IO.FileMode.Create,global::System.IO.FileAccess.Write,global::System.IO.FileShare.None,65536,true)){var buffer=new byte[65536];long written=existing;int n;while((n=await source.ReadAsync(buffer,0,buffer.Length,timeout.Token))>0){written+=n;if(written>entry.Size)throw new Exception("File exceeds signed size.");await target.WriteAsync(buffer,0,n,timeout.Token);Interlocked.Add(ref bytesDone,n);}target.Flush(true);if(written!=entry.Size)throw new global::System.IO.IOException("Incomplete download: "+entry.Path);}}}}
internal async Task<int> PreDownload(){
if(Current==null||Current.Files==null||Current.Files.Length==0){Trace("Pre-download skipped: current feed unknown");return 0;}
// The next run is scheduled before any work, so a failing fetch still waits the interval plus 0–9
// random minutes.
if(DateTime.UtcNow<nextPreDownloadUtc)return 0;nextPreDownloadUtc=DateTime.UtcNow.AddMinutes(PreDownloadIntervalMinutes+new Random().Next(0,10));PruneParts();
byte[] data=null;FetchResult next=null;try{next=await FetchFeed("patch/next.json","next",ManifestMaxBytes,false);data=next.Data;}catch(Exception ex){Trace("Pre-download: no next revision ("+ex.Message+")");}
if(data==null)return 0;Feed feed;try{feed=DecodeFeed(data);}catch(Exception ex){Trace("Pre-download: no next revision ("+ex.Message+")");return 0;}
if(!next.NotModified)StoreFeed("next",data,next);if(feed.Revision==preparedRevision){Trace("Pre-download: revision "+feed.Revision+" already prepared");return 0;}
if(Current!=null&&feed.Revision<=Current.Revision){Trace("Pre-download: next revision "+feed.Revision+" is not newer");return 0;}
var known=new HashSet<string>(StringComparer.Ordinal);if(Current!=null)foreach(var f in Current.Files)known.Add(f.Hash);
var queue=new HashSet<string>(StringComparer.Ordinal);var needed=new List<Entry>();long bytes=0;
// Entries already in the current feed, or repeated by hash, are skipped. The entry that pushes the
// total past PreDownloadMaxBytes is left out and ends the scan.
foreach(var f in feed.Files){if(known.Contains(f.Hash)||!queue.Add(f.Hash))continue;bytes+=f.Size;if(bytes>PreDownloadMaxBytes){Trace("Pre-download: capped at "+Mb(PreDownloadMaxBytes));break;}needed.Add(f);}
int ok=0;using(var gate=new SemaphoreSlim(2)){
// A failure is only traced, leaving ok lower.
var tasks=needed.Select(async e=>{await gate.WaitAsync();try{await PreFetchOne(e);if(await VerifyLocalPart(e))Interlocked.Increment(ref ok);}catch(Exception ex){Trace("Pre-download skipped "+e.Path+": "+ex.Message);}finally{gate.Release();}}).ToArray();
await Task.WhenAll(tasks);}
// After a cap break, bytes stays above the limit, so a capped revision is never marked prepared.
if(ok==needed.Count&&bytes<=PreDownloadMaxBytes)preparedRevision=feed.Revision;
Trace("Pre-download: revision "+feed.Revision+" ready "+ok+" / "+needed.Count+" object(s)");return ok;}
async Task PreFetchOne(Entry e){
string part=PartPath(e);
// A download happens only when VerifyLocalPart rejects the existing part.
if(!(await VerifyLocalPart(e))){await DownloadFile(e);}
}
}
}
