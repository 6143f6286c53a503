/*
 * Collects opt-in tester diagnostics into a JSON report for each session: log counts, issue kinds
 * keyed by the first game method on the stack, and frame pacing. With automatic consent it also
 * queues a whitelisted copy for HTTP delivery. At startup TesterDiagnostics resolves consent from
 * command-line flags, a build marker file and a saved consent file; Begin then hooks Unity's log
 * and quit events and spawns a Sampler that republishes the report every 30 seconds. Each Publish
 * hands the report to TesterAutoUpload.Queue, which validates it, rewrites this session's pending
 * file and starts a background worker. The worker posts pending files and deletes one only after
 * the server echoes the SHA-256 of the posted body, backing off after failures; the gate lock
 * serializes file access between the main thread and that worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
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
    /// <summary>
    /// Queue runs on the Unity main thread while SendPending runs on a thread-pool task; gate
    /// guards every file operation under the report directory and the scheduling fields worker,
    /// nextAttempt, failures and latest.
    /// </summary>
    public sealed class TesterAutoUpload
    {
        /// <summary>
        /// A non-empty ASCENT_REPORT_ENDPOINT environment variable replaces the built-in endpoint;
        /// the value is read once when the class is initialized.
        /// </summary>
        public static readonly string Endpoint = Environment.GetEnvironmentVariable("ASCENT_REPORT_ENDPOINT") is string set && set.Length > 0 ? set : "https://reports.example/test-reports/ingest.php";
        /// <summary>
        /// Checked twice: as the UTF-8 byte count of the body before queueing, and as the file
        /// length before a pending file is read back.
        /// </summary>
        public const int MaxBytes = 16 * 1024;
        [Serializable] public sealed class RemoteIssue { public string category; public string method; public int count; }
        /// <summary>
        /// JsonUtility serializes public fields, so every field here is one Valid must constrain;
        /// seed and cleanExit are copied without a range check.
        /// </summary>
        [Serializable] public sealed class Payload
        {
            public int schema = 1; public int consentVersion = 1; public string session; public string launchId; public string buildId;
            public string updatedUtc; public string platform; public string phase; public string role; public bool cleanExit;
            public int width; public int height; public int seed; public int wave; public int errorCount; public int warningCount;
            public int manualMarkers; public double elapsedSeconds; public double averageGameplayFps;
            public long gameplayFrames; public long framesOver50ms; public long framesOver100ms;
            public RemoteIssue[] issues;
        }
        /// <summary>
        /// The server reply; an upload counts only when accepted is true and sha256 equals Digest
        /// of the exact body that was posted.
        /// </summary>
        [Serializable] private sealed class Ack { public bool accepted; public string sha256; }
        /// <summary>
        /// Queue refuses to create a new pending file once 64 .json files exist, so older unsent
        /// files are never evicted to make room.
        /// </summary>
        private const int MaxSessions = 64;
        private readonly string directory, receiptPath; private readonly bool allowNetwork;
        private readonly object gate = new object();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Set by Stop without the lock, so it is volatile for Queue and the worker to see
        /// promptly.
        /// </summary>
        private volatile bool stopped;
        private Task worker;
        /// <summary>
        /// Earliest time a non-forced Start may launch the worker: 60 seconds after a finished
        /// pass, or the backoff delay after a failed one.
        /// </summary>
        private DateTime nextAttempt;
        private int failures;
        private volatile string status = "AUTO REPORT: WAITING";
        /// <summary>
        /// Path of the current session's pending file; SendPending sorts it ahead of the others.
        /// </summary>
        private string latest;
        public string Status { get { return status; } }
        /// <summary>
        /// Both flags are needed, and TesterDiagnostics.Requested already fails when the refusal
        /// flag is present, so refusal always wins.
        /// </summary>
        public static bool Requested(string[] args) { return TesterDiagnostics.Requested(args) && Array.Exists(args ?? new string[0], x => x == "-ascentAutoReportsV1"); }
        public TesterAutoUpload(string reportDirectory, bool allowNetwork = true)
        {
            this.allowNetwork = allowNetwork;
            directory = Path.Combine(reportDirectory, "AutoPendingV1"); receiptPath = Path.Combine(reportDirectory, "AutoReceiptV1.txt");
        }
        /// <summary>
        /// Cancelling the token ends an in-flight post or the loop between files; Start returns
        /// early once stopped is set.
        /// </summary>
        public void Stop() { stopped = true; cancellation.Cancel(); status = "AUTO REPORT: OFF"; }
        /// <summary>
        /// The pattern is anchored with \A and \z, so the whole value must match rather than a
        /// substring; for example, "abc" fails the pattern "a", and null never matches.
        /// </summary>
        private static bool Match(string value, string pattern) { return value != null && Regex.IsMatch(value, "\\A(?:" + pattern + ")\\z", RegexOptions.CultureInvariant); }
        /// <summary>
        /// Rejects NaN, infinities, negatives and values above max; int and long fields are widened
        /// to double for the check.
        /// </summary>
        private static bool Range(double value, double max) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 && value <= max; }
        /// <summary>
        /// Applied before queueing and again to every file read back from disk, so a pending file
        /// that breaks any rule is never posted.
        /// </summary>
        public static bool Valid(Payload p)
        {
            // session must be 32 lowercase hex digits, the Guid "N" format; updatedUtc must have
            // exactly seven fractional digits and a trailing Z, as DateTime.UtcNow.ToString("O")
            // gives; launchId may be empty or three dash-separated numbers such as 12-3-45; the
            // frame counters must satisfy framesOver100ms ≤ framesOver50ms ≤ gameplayFrames.
            if (p == null || p.schema != 1 || p.consentVersion != 1 || !Match(p.session,"[a-f0-9]{32}") || !Match(p.launchId,"([0-9]{1,5}-[0-9]{1,5}-[0-9]{1,5})?")
                || !Match(p.buildId,"ascent-win-test-[a-zA-Z0-9_-]{1,80}|ascent-steam-[a-zA-Z0-9_-]{1,80}|synthetic-preflight") || !Match(p.updatedUtc,"[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}\\.[0-9]{7}Z")
                || !Match(p.platform,"WindowsPlayer|OSXPlayer|Synthetic") || !Match(p.phase,"Startup|HeroSelection|Results|Paused|RouteSelection|RoomTransition|Expedition|Unknown") || !Match(p.role,"Lumi|Bram|Nox|None")
                || !Range(p.width,32768) || !Range(p.height,32768) || !Range(p.wave,100000) || !Range(p.errorCount,int.MaxValue) || !Range(p.warningCount,int.MaxValue)
                || !Range(p.manualMarkers,int.MaxValue) || !Range(p.elapsedSeconds,604800) || !Range(p.averageGameplayFps,10000) || !Range(p.gameplayFrames,1e12) || !Range(p.framesOver50ms,p.gameplayFrames)
                || !Range(p.framesOver100ms,p.framesOver50ms) || p.issues == null || p.issues.Length > TesterDiagnostics.MaxIssues) return false;
            // Every issue needs a listed category, a non-null method of at most 160 characters
            // that is either the placeholder or a Bririno.Ascent name, and a count of at least 1.
            foreach (RemoteIssue e in p.issues) if (e == null || !Match(e.category,"Warning|RuntimeError|NullReferenceException|MissingReferenceException|IndexOutOfRangeException|ArgumentException|InvalidOperationException|OutOfMemoryException") || e.method == null || e.method.Length>160 || !Match(e.method,"external-or-unavailable|Bririno\\.Ascent\\.[A-Za-z0-9_+.<>]+") || e.count < 1) return false;
            return true;
        }
        public static Payload Capture(TesterDiagnostics.Report r)
        {
            // A null launchId becomes an empty string and a null role becomes "None", both values
            // Valid accepts; at most MaxIssues issues are copied.
            Payload p = new Payload { session=r.session, launchId=r.launchId??"", buildId=r.buildId, updatedUtc=r.updatedUtc, platform=r.platform, phase=r.phase, role=r.role??"None", cleanExit=r.cleanExit,
                width=r.width,height=r.height,seed=r.seed,wave=r.wave,elapsedSeconds=r.elapsedSeconds,errorCount=r.errorCount,warningCount=r.warningCount,manualMarkers=r.manualMarkers,averageGameplayFps=r.averageGameplayFps,
                gameplayFrames=r.gameplayFrames,framesOver50ms=r.framesOver50ms,framesOver100ms=r.framesOver100ms,
                issues=(r.issues ?? new TesterDiagnostics.Issue[0]).Take(TesterDiagnostics.MaxIssues).Select(i=>new RemoteIssue{category=i.category,method=i.method,count=i.count}).ToArray() };
            // Queue catches this exception, so an invalid report only changes the status text.
            if (!Valid(p)) throw new ArgumentException("Invalid remote report.");
            return p;
        }
        /// <summary>
        /// True only for a path that is neither a directory nor a reparse point (symbolic link or
        /// junction); GetAttributes throws for a missing path, which is why each caller checks
        /// File.Exists first.
        /// </summary>
        private static bool Regular(string path) { return (File.GetAttributes(path) & (FileAttributes.ReparsePoint | FileAttributes.Directory)) == 0; }
        public void Queue(TesterDiagnostics.Report report)
        {
            if (stopped) return;
            try
            {
                // Validation, size and file failures all land in the single catch below; the local
                // session report is written separately by Publish.
                Payload p = Capture(report);
                string body = JsonUtility.ToJson(p);
                // An oversized body is turned into an IOException so that the same catch handles
                // it.
                if (Encoding.UTF8.GetByteCount(body) > MaxBytes) throw new IOException();
                lock (gate)
                {
                    Directory.CreateDirectory(directory);
                    // Refuses a pending folder that is a reparse point, so writes cannot be
                    // redirected elsewhere.
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException();
                    // The file is named by the session, so each later Queue in this launch
                    // overwrites the same file with the newer summary instead of adding one.
                    latest = Path.Combine(directory, p.session + ".json");
                    if (File.Exists(latest) && !Regular(latest)) throw new IOException();
                    // Keep history bounded without deleting unique unsent tester data.
                    if (!File.Exists(latest) && Directory.GetFiles(directory,"*.json").Length >= MaxSessions) throw new IOException();
                    TesterDiagnostics.WriteAtomic(latest, body);
                }
                // Respects the backoff, so a report queued during backoff waits for a later Start
                // after nextAttempt or the forced one in Finish.
                Start(false);
            }
            catch { status = "AUTO REPORT: QUEUE FAILED | LOCAL REPORT KEPT"; }
        }
        /// <summary>
        /// At most one worker runs at a time; force skips only the nextAttempt wait, not the
        /// stopped, allowNetwork or running-worker checks, and allowNetwork false means files are
        /// queued but never sent.
        /// </summary>
        public void Start(bool force)
        {
            lock(gate)
            {
                if (stopped || !allowNetwork || (worker!=null && !worker.IsCompleted) || (!force && DateTime.UtcNow < nextAttempt)) return;
                worker = Task.Run(SendPending);
            }
        }
        /// <summary>
        /// Takes a snapshot of file names under the lock, then re-reads and re-validates each file
        /// under the lock, posts outside it and, after a verified ack, writes the receipt and
        /// deletes the file. An exception ends the whole pass and schedules a backoff, while a
        /// skipped file does not.
        /// </summary>
        private async Task SendPending()
        {
            try
            {
                string[] files;
                lock(gate) {
                    if (!Directory.Exists(directory) || (File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) return;
                    // Keeps only names of 32 hex digits plus .json; OrderBy is stable and puts
                    // latest first (key 0), then takes eight, so with ten pending files the
                    // current session and seven others go in this pass.
                    files=Directory.GetFiles(directory,"*.json").Where(p=>Match(Path.GetFileName(p),"[a-f0-9]{32}\\.json")).OrderBy(p=>p==latest?0:1).Take(8).ToArray();
                }
                // Redirects, cookies and default credentials are disabled; a reply over 4096 bytes
                // or slower than 4 seconds throws and counts as a failure.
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
                            // Skips a file that has vanished, is a link or directory, or exceeds
                            // MaxBytes; continue leaves the lock normally.
                            if (!File.Exists(file) || !Regular(file) || new FileInfo(file).Length > MaxBytes) continue;
                            original = File.ReadAllText(file);
                            Payload q = JsonUtility.FromJson<Payload>(original);
                            // The file name must equal the session inside it; the body is
                            // re-serialized from q, so only Payload fields are posted, whatever
                            // else the file held.
                            if (!Valid(q) || Path.GetFileNameWithoutExtension(file) != q.session) continue;
                            body = JsonUtility.ToJson(q);
                        }
                        status = "AUTO REPORT: SENDING";
                        using(StringContent content=new StringContent(body,Encoding.UTF8,"application/json"))
                        using(HttpResponseMessage response=await client.PostAsync(Endpoint,content,cancellation.Token).ConfigureAwait(false))
                        {
                            string ackText=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            Ack ack=JsonUtility.FromJson<Ack>(ackText);
                            // Any non-200 status, refusal or digest mismatch throws, which leaves
                            // this file queued and aborts the rest of the pass.
                            if ((int)response.StatusCode!=200 || ack == null || !ack.accepted || ack.sha256!=Digest(body)) throw new IOException();
                            lock(gate)
                            {
                                // Only the most recent accepted upload is recorded; each success
                                // overwrites the receipt.
                                TesterDiagnostics.WriteAtomic(receiptPath,"Accepted UTC: "+DateTime.UtcNow.ToString("O")+"\nSession: "+Path.GetFileNameWithoutExtension(file)+"\nSHA256: "+ack.sha256+"\nDestination: "+Endpoint+"\n");
                                // Deletes only if the file still holds exactly the text that was
                                // sent; if Queue rewrote it with a newer summary meanwhile, the
                                // newer one stays for the next pass.
                                if (File.Exists(file) && Regular(file) && new FileInfo(file).Length <= MaxBytes && File.ReadAllText(file)==original) File.Delete(file);
                            }
                            sent++;
                        }
                    }
                    // A pass that ends without an exception resets the backoff, even when every
                    // file was skipped.
                    lock(gate){failures=0;nextAttempt=DateTime.UtcNow.AddSeconds(60);}
                    status=sent>0?"AUTO REPORT: SENT / NEW DATA QUEUED":"AUTO REPORT: WAITING / CHECK LOCAL QUEUE";
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { status="AUTO REPORT: OFF"; }
            catch
            {
                // failures is capped at 5 and the delay is 30·2^failures seconds, capped at 600:
                // one failure waits 60 s, then 120, 240 and 480, and the fifth gives 960, cut to
                // 600.
                lock(gate){failures=Math.Min(failures+1,5);nextAttempt=DateTime.UtcNow.AddSeconds(Math.Min(600,30*(1<<failures)));}
                status="AUTO REPORT: OFFLINE / RETRY QUEUED";
            }
        }
        /// <summary>
        /// Produces 64 lowercase hex characters with no separators, which must equal ack.sha256
        /// exactly.
        /// </summary>
        public static string Digest(string body) { using (SHA256 h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-","").ToLowerInvariant(); }
        public void Finish()
        {
            // Called while quitting: waits up to 3 s for a running pass, forces one more pass that
            // ignores the backoff, then waits up to 4.5 s; this blocks the caller, and any
            // exception is swallowed so the quit continues.
            try { worker?.Wait(3000); Start(true); worker?.Wait(4500); }
            catch { }
        }
    }
    /// <summary>
    /// Opt-in tester diagnostics: counters, issue kinds and frame pacing of this session, kept as a
    /// structured report beside the player's profile and, with automatic consent, queued for
    /// TesterAutoUpload. Nothing is collected before consent is given.
    /// </summary>
    public static class TesterDiagnostics
    {
        /// <summary>
        /// The numeric values are the same ints that ResolveConsentMode returns and
        /// SetInGameConsent accepts.
        /// </summary>
        public enum ConsentMode { Off = 0, PrivateSession = 1, Automatic = 2 }
        [Serializable] public sealed class Issue { public string category; public string method; public int count; }
        [Serializable] public sealed class Report
        {
            public string session; public string launchId; public string buildId; public string updatedUtc; public string platform;
            public string phase; public string role; public bool cleanExit; public int width; public int height; public int seed; public int wave;
            public double elapsedSeconds; public int errorCount; public int warningCount; public int manualMarkers; public double averageGameplayFps;
            public long gameplayFrames; public long framesOver50ms; public long framesOver100ms;
            public Issue[] issues;
        }
        /// <summary>
        /// These exact strings are stored in the consent file; any other text read back, including
        /// none, asks again on a stamped build.
        /// </summary>
        public const string ConsentNo = "ASCENT_REMOTE_V1_NO";
        public const string ConsentLocal = "ASCENT_REMOTE_V1_LOCAL";
        public const string ConsentYes = "ASCENT_REMOTE_V1_YES";
        /// <summary>
        /// Limits the number of distinct category and method pairs kept; a new pair beyond the
        /// limit is dropped, while counts of known pairs still grow.
        /// </summary>
        internal const int MaxIssues = 32;
        /// <summary>
        /// Exception type names that get a category of their own; any other exception stays
        /// RuntimeError.
        /// </summary>
        private static readonly string[] IssueCategories = { "NullReferenceException", "MissingReferenceException", "IndexOutOfRangeException", "ArgumentException", "InvalidOperationException", "OutOfMemoryException" };
        /// <summary>
        /// A new id for each process launch; it names the session report, the pending file, the ZIP
        /// and the smoke folder.
        /// </summary>
        private static readonly string session = Guid.NewGuid().ToString("N");
        private static readonly Dictionary<string, Issue> issues = new Dictionary<string, Issue>();
        private static bool started, collecting, promptAnswered, zipFailed;
        /// <summary>
        /// Holds the ResolveConsentMode value, where -1 means the prompt is still open.
        /// </summary>
        private static int resolvedMode, errorCount, warningCount, manualMarkers;
        private static long gameplayFrames, framesOver50ms, framesOver100ms;
        private static double gameplaySeconds;
        /// <summary>
        /// Real time when collection began; elapsedSeconds is measured from it, not from
        /// application start.
        /// </summary>
        private static float collectStartedAt;
        /// <summary>
        /// Null until StampedBuild first reads the marker; an empty string means not stamped, and
        /// the result is cached either way.
        /// </summary>
        private static string buildMarker;
        private static ManualReportResult lastManualResult;
        private static TesterAutoUpload uploader;
        private static GameObject sampler;

        /// <summary>
        /// The consent probe runs inside the isolated main combat validation with a synthetic build
        /// identity and its own report folder for this launch. It is the tester diagnostics smoke
        /// without a diagnostics flag, so the consent is left to the prompt.
        /// </summary>
        public static bool ConsentSmokeMode =>
            DevelopmentStorageScope.MainCombatValidation &&
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentTesterDiagnosticsSmoke") >= 0;
        /// <summary>
        /// In the consent probe each launch gets its own folder, so consent and queued reports
        /// never carry over between runs.
        /// </summary>
        public static string ReportDirectory => ConsentSmokeMode
            ? Path.Combine(DevelopmentStorageScope.PersistentPath, "ConsentSmoke", session)
            : Path.Combine(DevelopmentStorageScope.PersistentPath, "TesterReports");
        public static string ConsentPath => Path.Combine(ReportDirectory, "ConsentV1.txt");
        /// <summary>
        /// These properties call EnsureStarted, so consent is resolved even when they are read
        /// before Unity runs the startup hook.
        /// </summary>
        public static bool IsAvailable { get { EnsureStarted(); return collecting; } }
        public static bool AutomaticDeliveryEnabled { get { EnsureStarted(); return collecting && uploader != null; } }
        public static bool ConsentPromptPending { get { EnsureStarted(); return resolvedMode < 0 && !promptAnswered; } }
        /// <summary>
        /// Only a stamped tester build without a diagnostics flag asks in game; a flag decides the
        /// mode by itself.
        /// </summary>
        public static bool CanOfferInGameConsent { get { EnsureStarted(); return StampedBuild && !FlagDecides(Environment.GetCommandLineArgs()); } }
        public static string MenuLabel
        {
            get
            {
                if (!IsAvailable) return "LOCAL REPORT\nUNAVAILABLE";
                // None means no manual save has been made yet this session.
                if (lastManualResult == ManualReportResult.None) return "SAVE REPORT ZIP\nNO UPLOAD";
                if (lastManualResult == ManualReportResult.SaveFailed) return "SAVE FAILED\nRETRY LOCAL REPORT";
                return zipFailed ? "ZIP FAILED\nJSON SAVED" : "ZIP SAVED\nSAVE AGAIN";
            }
        }

        private static bool Has(string[] args, string flag) { return Array.IndexOf(args ?? new string[0], flag) >= 0; }
        /// <summary>
        /// Either flag means the command line decides the mode, so no in-game prompt is offered.
        /// </summary>
        private static bool FlagDecides(string[] args) { return Has(args, "-ascentNoDiagnostics") || Has(args, "-ascentLocalDiagnostics"); }
        public static bool Requested(string[] args) { return Has(args, "-ascentLocalDiagnostics") && !Has(args, "-ascentNoDiagnostics"); }

        /// <summary>
        /// -1 asks for consent, 0 is off, 1 local only and 2 automatic delivery. A refusal flag wins
        /// over everything; saved consent is inherited only by a build that allows it.
        /// </summary>
        public static int ResolveConsentMode(string[] args, bool inheritSaved, string saved)
        {
            // Checked in this order: refusal, automatic, local, then saved consent only when
            // inheritSaved. With both the local and the auto flag the result is 2; the auto flag
            // alone fails TesterAutoUpload.Requested and falls through to saved consent.
            if (Has(args, "-ascentNoDiagnostics")) return 0;
            if (TesterAutoUpload.Requested(args)) return 2;
            if (Has(args, "-ascentLocalDiagnostics")) return 1;
            // On an unstamped build with no flags this returns off without reading the saved
            // choice.
            if (!inheritSaved) return 0;
            switch (saved)
            {
                case ConsentNo: return 0;
                case ConsentLocal: return 1;
                case ConsentYes: return 2;
                default: return -1;
            }
        }

        /// <summary>
        /// A tester build carries tester-build-id.txt beside its data folder: at most 80 hex digits
        /// or hyphens.
        /// </summary>
        private static bool StampedBuild
        {
            get
            {
                // The consent probe counts as stamped without reading any marker.
                if (ConsentSmokeMode) return true;
                if (buildMarker != null) return buildMarker.Length > 0;
                buildMarker = string.Empty;
                try
                {
                    // The marker sits in the parent folder of Application.dataPath.
                    string markerPath = Path.Combine(Path.GetDirectoryName(Application.dataPath), "tester-build-id.txt");
                    if (File.Exists(markerPath))
                    {
                        string marker = File.ReadAllText(markerPath).Trim();
                        // The trimmed text must be 1 to 80 hex digits or hyphens; it becomes
                        // buildId "ascent-win-test-" plus the marker, which Valid's build pattern
                        // accepts.
                        if (marker.Length > 0 && marker.Length <= 80 && Array.TrueForAll(marker.ToCharArray(), c => Uri.IsHexDigit(c) || c == '-')) buildMarker = marker;
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return buildMarker.Length > 0;
            }
        }

        /// <summary>
        /// Unity calls this before the first scene loads; the public properties call it too, and
        /// started makes it run only once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void EnsureStarted()
        {
            if (started) return;
            started = true;
            // The saved consent is inherited only by a stamped build.
            resolvedMode = ResolveConsentMode(Environment.GetCommandLineArgs(), StampedBuild, ReadConsent());
            if (resolvedMode > 0) Begin(resolvedMode == 2);
        }

        public static string ReadConsent()
        {
            // A missing or unreadable file gives an empty string, which resolves to -1 on a
            // stamped build.
            try { return File.Exists(ConsentPath) ? File.ReadAllText(ConsentPath).Trim() : string.Empty; }
            catch (IOException) { return string.Empty; }
            catch (UnauthorizedAccessException) { return string.Empty; }
        }

        /// <summary>
        /// Writes beside the target and then moves over it, so a reader never sees half a file; a
        /// failed write leaves the old file as it was.
        /// </summary>
        public static void WriteAtomic(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A .tmp file left behind by a failed write is simply overwritten by the next call.
            string temporary = path + ".tmp";
            // Written without a byte-order mark.
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            // File.Replace swaps the temporary file into an existing target; Move is used when
            // there is no target yet.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        public static bool SetInGameConsent(ConsentMode mode) { return SetInGameConsent((int)mode); }

        /// <summary>
        /// Collection stops before the choice is written, so a refusal takes effect even when it
        /// cannot be saved; false means the choice was not saved and nothing is collected.
        /// </summary>
        public static bool SetInGameConsent(int choice)
        {
            // Rejects the call when the prompt cannot be offered or the choice is outside 0 to 2.
            if (!CanOfferInGameConsent || choice < 0 || choice > 2) return false;
            // Set before the write, so the prompt closes even when saving fails.
            promptAnswered = true;
            // Local-only consent stops just the uploader; refusal also stops collection.
            if (choice < 2) StopUploader();
            if (choice == 0) Stop();
            try { WriteAtomic(ConsentPath, choice == 2 ? ConsentYes : choice == 1 ? ConsentLocal : ConsentNo); }
            catch (Exception)
            {
                // A failed write stops everything, even for automatic consent, and leaves
                // resolvedMode unchanged.
                StopUploader();
                Stop();
                return false;
            }
            resolvedMode = choice;
            if (choice > 0) Begin(choice == 2);
            return true;
        }

        private static void Begin(bool automatic)
        {
            // Repeat calls skip the hooks, so switching from local to automatic only adds the
            // uploader.
            if (!collecting)
            {
                collecting = true;
                collectStartedAt = Time.realtimeSinceStartup;
                Application.logMessageReceived += Logged;
                Application.quitting += Quitting;
                sampler = new GameObject("TESTER_DIAGNOSTICS");
                sampler.AddComponent<Sampler>();
                // The sampler object survives scene loads, so counting continues across scenes.
                UnityEngine.Object.DontDestroyOnLoad(sampler);
            }
            // The HTTP worker stays off in the consent probe; the queue is still written.
            if (automatic && uploader == null) uploader = new TesterAutoUpload(ReportDirectory, !ConsentSmokeMode);
            // Publishing at once writes the first session report and, with automatic consent,
            // queues it.
            Publish(false);
        }

        private static void StopUploader()
        {
            uploader?.Stop();
            uploader = null;
        }

        private static void Stop()
        {
            // Unhooks events and destroys the sampler but keeps the counters and issues; the
            // uploader is stopped separately.
            if (!collecting) return;
            collecting = false;
            Application.logMessageReceived -= Logged;
            Application.quitting -= Quitting;
            if (sampler != null) UnityEngine.Object.Destroy(sampler);
            sampler = null;
        }

        private static void Quitting()
        {
            if (!collecting) return;
            // The final report is marked as a clean exit before Finish gives the uploader one last
            // attempt, which can block for about 7.5 seconds.
            Publish(true);
            uploader?.Finish();
        }

        /// <summary>
        /// Saves the session report and, with automatic consent, queues the same summary.
        /// </summary>
        private static bool Publish(bool cleanExit)
        {
            if (!collecting) return false;
            Report report = Capture(cleanExit);
            // Queue runs before the local write and swallows its own failures, so only the local
            // save decides the return value.
            uploader?.Queue(report);
            try
            {
                // Saved indented for people to read; the queued payload is serialized compactly.
                WriteAtomic(SessionPath, JsonUtility.ToJson(report, true));
                return true;
            }
            catch (Exception) { return false; }
        }

        private static string SessionPath => Path.Combine(ReportDirectory, "session-" + session + ".json");

        public static Report Capture(bool cleanExit)
        {
            // Without an AscentGame the phase is Startup and seed and wave are 0.
            AscentGame game = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
            PlayerHero player = game != null ? game.Player : null;
            return new Report
            {
                session = session, launchId = null, buildId = ConsentSmokeMode ? "synthetic-preflight" : "ascent-win-test-" + buildMarker,
                updatedUtc = DateTime.UtcNow.ToString("O"), platform = ConsentSmokeMode ? "Synthetic" : Application.platform.ToString(),
                phase = Phase(game), role = player != null && player.Role != null ? player.Role.Id.ToString() : null, cleanExit = cleanExit,
                width = Screen.width, height = Screen.height, seed = game != null ? game.RunSeed : 0, wave = game != null ? game.Wave : 0,
                elapsedSeconds = Math.Max(0.0, Time.realtimeSinceStartup - collectStartedAt), errorCount = errorCount, warningCount = warningCount,
                manualMarkers = manualMarkers, averageGameplayFps = gameplaySeconds > 0.0 ? gameplayFrames / gameplaySeconds : 0.0,
                gameplayFrames = gameplayFrames, framesOver50ms = framesOver50ms, framesOver100ms = framesOver100ms,
                issues = issues.Values.Select(i => new Issue { category = i.category, method = i.method, count = i.count }).ToArray()
            };
        }

        private static string Phase(AscentGame game)
        {
            // Checked in order, so a paused results screen reports Results, not Paused.
            if (game == null) return "Startup";
            if (game.ChoosingHero) return "HeroSelection";
            if (game.IsRunOver || game.IsRunComplete) return "Results";
            if (game.IsPaused) return "Paused";
            if (game.ChoosingRoute) return "RouteSelection";
            if (game.IsRoomTransitioning) return "RoomTransition";
            return "Expedition";
        }

        /// <summary>
        /// Keeps only the kind of each problem and the first game method on its stack; the message
        /// text itself is never stored.
        /// </summary>
        private static void Logged(string condition, string stackTrace, LogType type)
        {
            // Info logs return early below; only warnings, errors, asserts and exceptions are
            // counted.
            string category;
            if (type == LogType.Warning) { warningCount++; category = "Warning"; }
            else if (type == LogType.Error || type == LogType.Assert || type == LogType.Exception)
            {
                errorCount++;
                category = "RuntimeError";
                if (type == LogType.Exception && condition != null)
                {
                    // The type name is the text before the first colon, reduced to its last dotted
                    // part, so "System.NullReferenceException: ..." yields NullReferenceException.
                    int colon = condition.IndexOf(':');
                    string name = colon > 0 ? condition.Substring(0, colon) : condition;
                    name = name.Substring(name.LastIndexOf('.') + 1);
                    if (Array.IndexOf(IssueCategories, name) >= 0) category = name;
                }
            }
            else return;
            string method = GameMethod(stackTrace);
            string key = category + "|" + method;
            // Each category and method pair is one entry; a repeat only raises its count.
            if (issues.TryGetValue(key, out Issue issue)) issue.count++;
            else if (issues.Count < MaxIssues) issues.Add(key, new Issue { category = category, method = method, count = 1 });
        }

        private static string GameMethod(string stackTrace)
        {
            if (!string.IsNullOrEmpty(stackTrace))
            {
                // Each line drops a leading "at ", is cut at the first space or parenthesis, and
                // has ':' turned into '.', so "Bririno.Ascent.PlayerHero:Update ()" becomes
                // Bririno.Ascent.PlayerHero.Update.
                foreach (string raw in stackTrace.Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("at ", StringComparison.Ordinal)) line = line.Substring(3);
                    int end = line.IndexOfAny(new[] { ' ', '(' });
                    if (end > 0) line = line.Substring(0, end);
                    line = line.Replace(':', '.');
                    // The first frame in the game's own namespace wins; this pattern and length
                    // cap match what Valid demands for method.
                    if (line.Length <= 160 && Regex.IsMatch(line, "\\ABririno\\.Ascent\\.[A-Za-z0-9_+.<>]+\\z", RegexOptions.CultureInvariant)) return line;
                }
            }
            // Returned when there is no trace or no game frame in it.
            return "external-or-unavailable";
        }

        /// <summary>
        /// A manual report counts as a marker, refreshes the session report and packs it into a
        /// ZIP the tester can hand over; nothing is sent.
        /// </summary>
        public static ManualReportResult SaveLocalReport()
        {
            if (!IsAvailable) return ManualReportResult.None;
            // The marker is counted even if the save then fails.
            manualMarkers++;
            bool zipped = false;
            // With no folder action, Execute can only return Saved or SaveFailed.
            lastManualResult = ManualReportRequest.Execute(() =>
            {
                if (!Publish(false)) return false;
                zipped = WriteZip();
                return true;
            }, null);
            // True only when the JSON was saved but the ZIP was not.
            zipFailed = lastManualResult != ManualReportResult.SaveFailed && !zipped;
            return lastManualResult;
        }

        private static bool WriteZip()
        {
            // Named by session and UTC time to the second, so two saves within the same second
            // replace the earlier ZIP.
            string path = Path.Combine(ReportDirectory, "report-" + session + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".zip");
            string temporary = path + ".tmp";
            try
            {
                // The archive is built in the .tmp file first, so the final name only ever appears
                // for a finished archive.
                using (FileStream stream = File.Create(temporary))
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
                    archive.CreateEntryFromFile(SessionPath, Path.GetFileName(SessionPath));
                if (File.Exists(path)) File.Delete(path);
                File.Move(temporary, path);
                return true;
            }
            catch (Exception)
            {
                // Removes a partial archive; a failure to delete it is ignored.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch (Exception) { }
                return false;
            }
        }

        /// <summary>
        /// Frame pacing counts only expedition play; the report is refreshed every 30 seconds.
        /// </summary>
        private sealed class Sampler : MonoBehaviour
        {
            /// <summary>
            /// Real time of the next periodic Publish, first set 30 s after the sampler starts.
            /// </summary>
            private float nextPublish;
            private AscentGame game;

            private void Awake() { nextPublish = Time.realtimeSinceStartup + 30f; }

            private void Update()
            {
                // Searched for every frame until a game object is found, then cached.
                if (game == null) game = FindFirstObjectByType<AscentGame>();
                if (game != null && Phase(game) == "Expedition")
                {
                    // Unscaled time, so pausing or changing the time scale does not distort
                    // pacing.
                    float step = Time.unscaledDeltaTime;
                    gameplayFrames++;
                    gameplaySeconds += step;
                    // A 120 ms frame raises both counters; a 70 ms frame raises only the 50 ms
                    // one.
                    if (step > 0.05f) framesOver50ms++;
                    if (step > 0.1f) framesOver100ms++;
                }
                // Publishes every 30 s of real time in any phase, which also re-queues the upload.
                if (Time.realtimeSinceStartup < nextPublish) return;
                nextPublish = Time.realtimeSinceStartup + 30f;
                Publish(false);
            }
        }
    }

    /// <summary>
    /// Turns a save callback and an optional folder-open callback into a ManualReportResult without
    /// letting either throw.
    /// </summary>
    public static class ManualReportRequest
    {
        public static ManualReportResult Execute(Func<bool> save, Action requestFolder)
        {
            // A save that returns false or throws is SaveFailed, and the folder action then never
            // runs.
            try { if (!save()) return ManualReportResult.SaveFailed; } catch { return ManualReportResult.SaveFailed; }
            if (requestFolder == null) return ManualReportResult.Saved;
            try { requestFolder(); return ManualReportResult.SavedFolderRequested; }
            catch { return ManualReportResult.SavedFolderRequestFailed; }
        }
        /// <summary>
        /// Failures take priority; success text shows only while recent is true, otherwise the
        /// default F9 hint is shown.
        /// </summary>
        public static string StatusText(bool writeFailed, ManualReportResult result, bool recent)
        {
            if (writeFailed) return "REPORT NOT SAVED | F9: RETRY";
            if (result == ManualReportResult.SavedFolderRequestFailed) return "REPORT SAVED | FOLDER REQUEST FAILED | F9: RETRY";
            if (result == ManualReportResult.SaveFailed) return "REPORT NOT SAVED | F9: RETRY";
            if (recent && result == ManualReportResult.Saved) return "REPORT SAVED | LOCAL ONLY";
            if (recent && result == ManualReportResult.SavedFolderRequested) return "REPORT SAVED | FOLDER OPEN REQUESTED";
            return "PRIVATE TEST | LOCAL REPORT ONLY | F9: REPORT";
        }
    }
}
