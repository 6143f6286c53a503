using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed class TesterAutoUpload
    {
        public const string Endpoint = "https://reports.example/test-reports/ingest.php";
        public const int MaxBytes = 16 * 1024;
        [Serializable] public sealed class RemoteIssue { public string category; public string method; public int count; }
        [Serializable] public sealed class Payload
        {
            public int schema = 1; public int consentVersion = 1; public string session; public string launchId; public string buildId;
            public string updatedUtc; public string platform; public string phase; public string role; public bool cleanExit;
            public int width; public int height; public int seed; public int wave; public int errorCount; public int warningCount;
            public int manualMarkers; public double elapsedSeconds; public double averageGameplayFps;
            public long gameplayFrames; public long framesOver50ms; public long framesOver100ms;
            public RemoteIssue[] issues;
        }
        [Serializable] private sealed class Ack { public bool accepted; public string sha256; }
        private const int MaxSessions = 64;
        private readonly string directory, receiptPath; private readonly bool allowNetwork;
        private readonly object gate = new object();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private volatile bool stopped;
        private Task worker;
        private DateTime nextAttempt;
        private int failures;
        private volatile string status = "AUTO REPORT: WAITING";
        private string latest;
        public string Status { get { return status; } }
        public static bool Requested(string[] args) { return TesterDiagnostics.Requested(args) && Array.Exists(args ?? new string[0], x => x == "-ascentAutoReportsV1"); }
        public TesterAutoUpload(string reportDirectory, bool allowNetwork = true)
        {
            this.allowNetwork = allowNetwork;
            directory = Path.Combine(reportDirectory, "AutoPendingV1"); receiptPath = Path.Combine(reportDirectory, "AutoReceiptV1.txt");
        }
        public void Stop() { stopped = true; cancellation.Cancel(); status = "AUTO REPORT: OFF"; }
        private static bool Match(string value, string pattern) { return value != null && Regex.IsMatch(value, "\\A(?:" + pattern + ")\\z", RegexOptions.CultureInvariant); }
        private static bool Range(double value, double max) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 && value <= max; }
        public static bool Valid(Payload p)
        {
            // Every string must match a closed pattern and every number a fixed range, so only
            // known values and counters leave the machine; launchId may be empty.
            if (p == null || p.schema != 1 || p.consentVersion != 1 || !Match(p.session,"[a-f0-9]{32}") || !Match(p.launchId,"([0-9]{1,5}-[0-9]{1,5}-[0-9]{1,5})?")
                || !Match(p.buildId,"ascent-win-test-[a-zA-Z0-9_-]{1,80}|ascent-steam-[a-zA-Z0-9_-]{1,80}|synthetic-preflight") || !Match(p.updatedUtc,"[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}\\.[0-9]{7}Z")
                || !Match(p.platform,"WindowsPlayer|OSXPlayer|Synthetic") || !Match(p.phase,"Startup|HeroSelection|Results|Paused|RouteSelection|RoomTransition|Expedition|Unknown") || !Match(p.role,"Lumi|Bram|Nox|None")
                || !Range(p.width,32768) || !Range(p.height,32768) || !Range(p.wave,100000) || !Range(p.errorCount,int.MaxValue) || !Range(p.warningCount,int.MaxValue)
                || !Range(p.manualMarkers,int.MaxValue) || !Range(p.elapsedSeconds,604800) || !Range(p.averageGameplayFps,10000) || !Range(p.gameplayFrames,1e12) || !Range(p.framesOver50ms,p.gameplayFrames)
                || !Range(p.framesOver100ms,p.framesOver50ms) || p.issues == null || p.issues.Length > 32) return false;
            // Method names are limited to 160 characters and to this namespace or the fixed
            // placeholder, so no user paths or foreign text are sent.
            foreach (RemoteIssue e in p.issues) if (e == null || !Match(e.category,"Warning|RuntimeError|NullReferenceException|MissingReferenceException|IndexOutOfRangeException|ArgumentException|InvalidOperationException|OutOfMemoryException") || e.method == null || e.method.Length>160 || !Match(e.method,"external-or-unavailable|Bririno\\.Ascent\\.[A-Za-z0-9_+.<>]+") || e.count < 1) return false;
            return true;
        }
        public static Payload Capture(TesterDiagnostics.Report r)
        {
            // A missing launchId or role is filled with the empty string or "None", which the
            // patterns accept; other nulls fail validation.
            Payload p = new Payload { session=r.session, launchId=r.launchId??"", buildId=r.buildId, updatedUtc=r.updatedUtc, platform=r.platform, phase=r.phase, role=r.role??"None", cleanExit=r.cleanExit,
                width=r.width,height=r.height,seed=r.seed,wave=r.wave,elapsedSeconds=r.elapsedSeconds,errorCount=r.errorCount,warningCount=r.warningCount,manualMarkers=r.manualMarkers,averageGameplayFps=r.averageGameplayFps,
                gameplayFrames=r.gameplayFrames,framesOver50ms=r.framesOver50ms,framesOver100ms=r.framesOver100ms,
                issues=(r.issues ?? new TesterDiagnostics.Issue[0]).Take(32).Select(i=>new RemoteIssue{category=i.category,method=i.method,count=i.count}).ToArray() };
            // Throwing keeps a report that fails the checks off the queue; Queue turns the
            // exception into a status line.
            if (!Valid(p)) throw new ArgumentException("Invalid remote report.");
            return p;
        }
        /// <summary>
        /// True only for plain files: directories and reparse points are rejected.
        /// </summary>
        private static bool Regular(string path) { return (File.GetAttributes(path) & (FileAttributes.ReparsePoint | FileAttributes.Directory)) == 0; }
        public void Queue(TesterDiagnostics.Report report)
        {
            if (stopped) return;
            try
            {
                Payload p = Capture(report);
                string body = JsonUtility.ToJson(p);
                // The size check runs before the lock and before any file is touched, and matches
                // the limit the sender checks when reading.
                if (Encoding.UTF8.GetByteCount(body) > MaxBytes) throw new IOException();
                lock (gate)
                {
                    Directory.CreateDirectory(directory);
                    // A reparse point here would let writes and deletes reach another folder, so
                    // the queue is refused instead.
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException();
                    latest = Path.Combine(directory, p.session + ".json");
                    if (File.Exists(latest) && !Regular(latest)) throw new IOException();
                    // Keep history bounded without deleting unique unsent tester data.
                    if (!File.Exists(latest) && Directory.GetFiles(directory,"*.json").Length >= MaxSessions) throw new IOException();
                    TesterDiagnostics.WriteAtomic(latest, body);
                }
                Start(false);
            }
            catch { status = "AUTO REPORT: QUEUE FAILED | LOCAL REPORT KEPT"; }
        }
        public void Start(bool force)
        {
            lock(gate)
            {
                // Only one worker runs at a time, and unforced calls respect the back-off
                // deadline; force skips only the deadline.
                if (stopped || !allowNetwork || (worker!=null && !worker.IsCompleted) || (!force && DateTime.UtcNow < nextAttempt)) return;
                worker = Task.Run(SendPending);
            }
        }
        private async Task SendPending()
        {
            try
            {
                string[] files;
                lock(gate) {
                    if (!Directory.Exists(directory) || (File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) return;
                    // The latest session goes first and each pass takes at most 8 files, so a long
                    // backlog cannot hold back the current run; the rest waits for the next pass.
                    files=Directory.GetFiles(directory,"*.json").Where(p=>Match(Path.GetFileName(p),"[a-f0-9]{32}\\.json")).OrderBy(p=>p==latest?0:1).Take(8).ToArray();
                }
                // Redirects, cookies and default credentials are off, so the post goes only to the
                // fixed endpoint and carries nothing else.
                HttpClientHandler handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseDefaultCredentials=false};
                using (handler)
                using (HttpClient client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(4),MaxResponseContentBufferSize=4096})
                {
                    int sent=0;
                    foreach(string file in files)
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        string original; string body;
                        lock (gate)
                        {
                            if (!File.Exists(file) || !Regular(file) || new FileInfo(file).Length > MaxBytes) continue;
                            original = File.ReadAllText(file);
                            Payload q = JsonUtility.FromJson<Payload>(original);
                            // The file name must equal the session inside, so a renamed or copied
                            // file cannot replace another session's report.
                            if (!Valid(q) || Path.GetFileNameWithoutExtension(file) != q.session) continue;
                            // The body is re-serialised from the validated payload, not sent as
                            // read, so fields JsonUtility does not map never leave the machine,
                            // and the digest compares against this exact string.
                            body = JsonUtility.ToJson(q);
                        }
                        status = "AUTO REPORT: SENDING";
                        using(StringContent content=new StringContent(body,Encoding.UTF8,"application/json"))
                        using(HttpResponseMessage response=await client.PostAsync(Endpoint,content,cancellation.Token).ConfigureAwait(false))
                        {
                            string ackText=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            Ack ack=JsonUtility.FromJson<Ack>(ackText);
                            // The server must return 200 and echo the SHA-256 of the exact body
                            // sent, so a proxy page or a partial store counts as failure and the
                            // file stays queued for the back-off path.
                            if ((int)response.StatusCode!=200 || ack == null || !ack.accepted || ack.sha256!=Digest(body)) throw new IOException();
                            lock(gate)
                            {
                                TesterDiagnostics.WriteAtomic(receiptPath,"Accepted UTC: "+DateTime.UtcNow.ToString("O")+"\nSession: "+Path.GetFileNameWithoutExtension(file)+"\nSHA256: "+ack.sha256+"\nDestination: "+Endpoint+"\n");
                                // The file is deleted only if it still holds the text that was
                                // sent; a newer summary for the same session written by Queue in
                                // the meantime survives and goes out on a later pass.
                                if (File.Exists(file) && Regular(file) && new FileInfo(file).Length <= MaxBytes && File.ReadAllText(file)==original) File.Delete(file);
                            }
                            sent++;
                        }
                    }
                    // Even after a clean pass, the next unforced send waits 60 seconds, which
                    // keeps a chatty session from posting every frame.
                    lock(gate){failures=0;nextAttempt=DateTime.UtcNow.AddSeconds(60);}
                    status=sent>0?"AUTO REPORT: SENT / NEW DATA QUEUED":"AUTO REPORT: WAITING / CHECK LOCAL QUEUE";
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { status="AUTO REPORT: OFF"; }
            catch
            {
                // The failure count is capped at 5, so the wait grows 60, 120, 240, 480 seconds
                // and then stays at 600 (30 * 32 = 960, clamped).
                lock(gate){failures=Math.Min(failures+1,5);nextAttempt=DateTime.UtcNow.AddSeconds(Math.Min(600,30*(1<<failures)));}
                status="AUTO REPORT: OFFLINE / RETRY QUEUED";
            }
        }
        /// <summary>
        /// Lower-case hex without separators, the form compared against the server receipt.
        /// </summary>
        public static string Digest(string body) { using (SHA256 h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-","").ToLowerInvariant(); }
        public void Finish()
        {
            // Waits for a running send, then forces one last pass; both waits are bounded so
            // shutdown stalls at most about 7.5 seconds, and any error is swallowed.
            try { worker?.Wait(3000); Start(true); worker?.Wait(4500); }
            catch { }
        }
    }
    public static class ManualReportRequest
    {
        /// <summary>
        /// A save that returns false or throws counts as failed; the folder is only requested after
        /// a successful save.
        /// </summary>
        public static ManualReportResult Execute(Func<bool> save, Action requestFolder)
        {
            try { if (!save()) return ManualReportResult.SaveFailed; } catch { return ManualReportResult.SaveFailed; }
            if (requestFolder == null) return ManualReportResult.Saved;
            try { requestFolder(); return ManualReportResult.SavedFolderRequested; }
            catch { return ManualReportResult.SavedFolderRequestFailed; }
        }
        public static string StatusText(bool writeFailed, ManualReportResult result, bool recent)
        {
            if (writeFailed) return "REPORT NOT SAVED | F9: RETRY";
            if (result == ManualReportResult.SavedFolderRequestFailed) return "REPORT SAVED | FOLDER REQUEST FAILED | F9: RETRY";
            if (result == ManualReportResult.SaveFailed) return "REPORT SAVED | F9: REQUEST FOLDER";
            if (recent && result == ManualReportResult.Saved) return "REPORT SAVED | LOCAL ONLY";
            if (recent && result == ManualReportResult.SavedFolderRequested) return "REPORT SAVED | FOLDER OPEN REQUESTED";
            return "PRIVATE TEST | LOCAL REPORT ONLY | F9: REPORT";
        }
    }
}
