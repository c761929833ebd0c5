/*
 * Drives the backup service end to end against a folder-backed server. The constructor seeds one
 * member whose machine backs up a fresh source folder. It opens an index so the engine belongs to
 * that machine, and records every service event into lists. RunBackup starts a backup, waits for
 * the end event and returns the last status. StoredVersions lists stored files whose names hold an
 * at sign under the machine's C volume. The tests cover start and stop, full and incremental
 * backups, cancelling, reloading changed settings and checking a proxy through a local listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using STCommonData.BackupManagement;
using STCommonData.Context;
using Xunit;

namespace ZaldeNix.Tests
{
    public class BackupServiceTests : IDisposable
    {
        private readonly ServerFolder server = new ServerFolder();
        private readonly string source = ServerFolder.NewFolder();
        private readonly string machineFile;
        private readonly OLBackupServiceManager service = new OLBackupServiceManager();
        private readonly List<string> steps = new List<string>();
        private readonly List<int> progress = new List<int>();
        private readonly List<string> fileProgress = new List<string>();
        private readonly List<KD_last_status_code> starts = new List<KD_last_status_code>();
        private readonly List<KD_last_status_code> ends = new List<KD_last_status_code>();
        /// <summary>
        /// Set by the end handler so RunBackup can block until the backup finishes; reset before
        /// each start so an earlier end isn't taken for the new one.
        /// </summary>
        private readonly ManualResetEvent ended = new ManualResetEvent(false);

        public BackupServiceTests()
        {
            server.Member("anna", "password=pw\n");
            machineFile = server.Machine("anna", "OFFICE", "auth=tok-office\nsource=" + source + "\n");
            server.Use("anna", "pw", "tok-office");
            WorkContext.Instance.ContextSettings["OLBackupServiceExePath"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backup");
            // The engine belongs to the machine whose token opened the last channel.
            OLIndexManager.GetInstance(WorkContext.Instance.ContextSettings);
            // These handlers lock their lists because events can arrive while a test is reading
            // the lists.
            service.OnStepChanged += text => { lock (steps) steps.Add(text); };
            service.OnNotifyProgressInfo += (percent, left) => { lock (progress) progress.Add(percent); };
            service.OnNotifyFileProgressInfo += (percent, file, left) => { lock (fileProgress) fileProgress.Add(file); };
            service.OnBackupStart += code => starts.Add(code);
            service.OnBackupEnd += code => { ends.Add(code); ended.Set(); };
        }

        public void Dispose()
        {
            service.StopService();
        }

        private void Source(string path, string content)
        {
            var file = Path.Combine(source, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }

        private KD_last_status_code RunBackup()
        {
            ended.Reset();
            Assert.True(service.StartBackupNow());
            Assert.True(ended.WaitOne(TimeSpan.FromSeconds(60)));
            // A short pause after the end event lets handlers still running finish before the
            // lists are read.
            Thread.Sleep(300);
            // Returns the newest end code, so each of several runs in one test reports its own
            // result.
            return ends.Last();
        }

        private List<string> StoredVersions()
        {
            var volume = Path.Combine(server.Root, "anna", "OFFICE", "C");
            // Paths become relative by cutting the volume path and its separator; a missing volume
            // folder means nothing has been stored yet.
            return Directory.Exists(volume)
                ? Directory.GetFiles(volume, "*@*", SearchOption.AllDirectories).Select(f => f.Substring(volume.Length + 1)).ToList()
                : new List<string>();
        }

        [Fact]
        public void ServiceStartsAndStops()
        {
            Assert.Equal(enumOnlineBackupServiceState.Stopped, service.ServiceState);
            Assert.True(service.StartService());
            Assert.Equal(enumOnlineBackupServiceState.Started, service.ServiceState);
            Assert.True(service.StopService());
            Assert.Equal(enumOnlineBackupServiceState.Stopped, service.ServiceState);

            WorkContext.Instance.ContextSettings["OLBackupServiceExePath"] = "";
            // An empty executable path alone turns the state to Error, and starting then fails.
            Assert.Equal(enumOnlineBackupServiceState.Error, service.ServiceState);
            Assert.False(service.StartService());
        }

        [Fact]
        public void BackupStoresTheSourceAndRaisesItsEvents()
        {
            Source("a.txt", "alpha");
            Source("Docs/b.txt", "beta");
            // A backup can't start before the service does.
            Assert.False(service.StartBackupNow());
            Assert.True(service.StartService());

            Assert.Equal(KD_last_status_code.en_lsc_backup_is_up_to_date, RunBackup());
            Assert.Single(starts);
            Assert.Contains("Sending file", steps);
            Assert.Equal("Backup is up to date", steps.Last());
            Assert.Contains(fileProgress, f => f == "a.txt" || f == "b.txt");
            Assert.Equal(100, progress.Last());

            var index = OLIndexManager.GetInstance(WorkContext.Instance.ContextSettings);
            var root = index.GetVolumeRoot(index.GetVolumes().Single());
            var children = index.GetChildren(root).ToList();
            // Expected in this order: the folder first, then the file at the root.
            Assert.Equal(new[] { "Docs", "a.txt" }, children.Select(c => c.Name));
            Assert.Equal(2UL, index.GetMachines().Single().FileCount);

            // Changing one file stores one more version, so the count goes from 2 to 3. A further
            // run with no change stores nothing and reports up to date.
            Source("a.txt", "alpha 2");
            RunBackup();
            Assert.Equal(3, StoredVersions().Count);
            Assert.Equal(KD_last_status_code.en_lsc_backup_is_up_to_date, RunBackup());
            Assert.Equal(3, StoredVersions().Count);
        }

        [Fact]
        public void CancelStopsTheBackupAndTheService()
        {
            // Eight files give the backup enough work that the cancel after 1.5 seconds lands
            // mid-run, so 1 to 7 stored versions are accepted.
            for (var i = 0; i < 8; i++)
            {
                Source("file" + i + ".txt", "content " + i);
            }
            Assert.True(service.StartService());
            ended.Reset();
            Assert.True(service.StartBackupNow());
            Thread.Sleep(1500);

            service.CancelBackup();
            Assert.True(ended.WaitOne(TimeSpan.FromSeconds(30)));
            Assert.Equal(KD_last_status_code.en_lsc_backup_cancelled_by_user, ends.Last());
            Assert.InRange(StoredVersions().Count, 1, 7);
            // Cancelling also leaves the service stopped.
            Assert.Equal(enumOnlineBackupServiceState.Stopped, service.ServiceState);
        }

        [Fact]
        public void EngineFollowsTheSettingsOnceTold()
        {
            var other = ServerFolder.NewFolder();
            File.WriteAllText(Path.Combine(other, "moved.txt"), "moved");
            // The machine file now names another source, but the running engine keeps the old one
            // until notified, so the first backup stores nothing.
            File.WriteAllText(machineFile, "auth=tok-office\nsource=" + other + "\n");
            Assert.True(service.StartService());
            Assert.Equal(KD_last_status_code.en_lsc_backup_is_up_to_date, RunBackup());
            Assert.Empty(StoredVersions());

            Assert.True(service.NotifySettingsUpdate());
            RunBackup();
            // Stored names start with the file name and an at sign, so only the first ten
            // characters are compared.
            Assert.Equal("moved.txt@", Assert.Single(StoredVersions()).Substring(0, 10));
        }

        [Fact]
        public void ProxyCheckAsksTheProxyForATunnel()
        {
            // Port 0 lets the system pick a free port. The thread below plays a proxy and answers
            // exactly two connections.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = (uint)((IPEndPoint)listener.LocalEndpoint).Port;
            var requests = new List<string>();
            var proxy = new Thread(() =>
            {
                for (var i = 0; i < 2; i++)
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var buffer = new byte[4096];
                        var request = Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                        requests.Add(request);
                        // Grants the tunnel only when the request carries the expected Basic
                        // credentials, and otherwise answers 407.
                        var allowed = request.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("joe:secret")));
                        var answer = Encoding.ASCII.GetBytes(allowed ? "HTTP/1.1 200 Connection established\r\n\r\n" : "HTTP/1.1 407 Proxy Authentication Required\r\n\r\n");
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            });
            proxy.Start();

            Assert.True(service.CheckProxySettings("127.0.0.1", port, "joe", "secret", "backup.example", 443));
            // The wrong password gets the 407 answer, so the check returns false.
            Assert.False(service.CheckProxySettings("127.0.0.1", port, "joe", "wrong", "backup.example", 443));
            proxy.Join();
            listener.Stop();
            Assert.StartsWith("CONNECT backup.example:443 HTTP/1.1", requests[0]);
            // The proxy thread has ended and the listener is stopped, so this third check can't
            // connect and returns false.
            Assert.False(service.CheckProxySettings("127.0.0.1", port, "joe", "secret", "backup.example", 443));
        }
    }
}
