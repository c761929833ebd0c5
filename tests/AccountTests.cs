/*
 * Exercises the account manager against a folder-backed server. Each test starts from one seeded
 * member with a machine token, two versions of one file, one version of another, and a list of
 * cancellation reasons. The constructor also points the shared context at that member. The tests
 * cover account and trial creation, machine tokens, refresh with its offline cache, information
 * reads and updates, migration, cancellation, server readiness and parameter storage. They also
 * check the licence and billing calls, which must refuse. The settings live in a process-wide
 * singleton, so a test that changes the password or machine token changes what later calls in that
 * test read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using STCommonData.Context;
using Xunit;

namespace ZaldeNix.Tests
{
    public class AccountTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own server
        /// folder and seeded data.
        /// </summary>
        private readonly ServerFolder server = new ServerFolder();
        private readonly OLAccountManager manager = new OLAccountManager();
        /// <summary>
        /// Path of the seeded member's key=value file, read back by Member.
        /// </summary>
        private readonly string memberFile;
        private readonly string appPath = ServerFolder.NewFolder();

        public AccountTests()
        {
            memberFile = server.Member("anna", "password=pw\nmemberauth=tok-member\nactivated=1\njoined=1000\nquota=5000\nautorenew=1\npurchaseid=P-1\nemail=anna@example.org\n");
            server.Machine("anna", "OFFICE", "auth=tok-office\nservicetag=ST-OFFICE\n");
            // Times are in seconds. Day 3 plus 5 and plus 50 seconds gives two versions of one
            // file, 5 and 3 bytes long. The other file is stored on day 5 with 7 bytes, so the
            // refresh test expects 15 used bytes and a last backup on day 5.
            server.Version("anna", "OFFICE", "C/a.txt", 86400 * 3 + 5, "12345");
            server.Version("anna", "OFFICE", "C/a.txt", 86400 * 3 + 50, "123");
            server.Version("anna", "OFFICE", "C/b.txt", 86400 * 5, "1234567");
            // One reason per line; the cancellation test expects them to get ids 1 and 2 in file
            // order.
            File.WriteAllText(Path.Combine(server.Root, "reasons.txt"), "Too expensive\nNot needed\n");
            server.Use("anna", "pw", "tok-office");
            WorkContext.Instance.ContextSettings["OnlineCDPAppPath"] = appPath;
            WorkContext.Instance.ContextSettings["OLBackupServiceExePath"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backup");
        }

        /// <summary>
        /// Stops any backup service a test may have left running, since the constructor points the
        /// context at the service executable.
        /// </summary>
        public void Dispose()
        {
            new OLBackupServiceManager().StopService();
        }

        private string Member(string key)
        {
            // The last matching line wins, so a line appended later overrides an earlier one; a
            // key with no line gives null.
            var line = File.ReadAllLines(memberFile).LastOrDefault(l => l.StartsWith(key + "="));
            // Cuts the key and its equals sign: for "cancelled=1" the key is 9 characters, so the
            // substring starts at 10 and gives "1".
            return line == null ? null : line.Substring(key.Length + 1);
        }

        private string ServerSetting(string line)
        {
            // Replaces the whole server settings file, so each call drops the previous setting
            // instead of adding to it.
            File.WriteAllText(Path.Combine(server.Root, "server.txt"), line + "\n");
            return line;
        }

        [Fact]
        public void ChecksWhetherAUserNameIsFree()
        {
            Assert.True(manager.CanCreateUser("newbie"));
            Assert.False(manager.CanCreateUser("anna"));
        }

#pragma warning disable 618
        [Fact]
        public void CreatesAnAccountOrThrowsTheRefusalsReason()
        {
            var account = new OLAccount { Login = "newbie", PassWord = "secret" };
            var settings = new OLAccountSettings { servicetag = "ST-NEW", emailaddress = "new@example.org", firstname = "Nina" };
            // A successful creation fills CurrentMachineAuth. The next lines open the new account
            // with that token and expect its only machine to be named after the service tag.
            Assert.True(manager.CreateAccount(account, settings));
            server.Use("newbie", "secret", account.CurrentMachineAuth);
            Assert.Equal("ST-NEW", OLIndexManager.GetInstance(WorkContext.Instance.ContextSettings).GetMachines().Single().Name);
            Assert.False(manager.CanCreateUser("newbie"));

            // A taken name returns false, while a malformed request with an empty password throws
            // and carries its reason code in the exception's Data.
            Assert.False(manager.CreateAccount(new OLAccount { Login = "anna", PassWord = "x" }, settings));
            var refused = Assert.Throws<CreateAccountFailedException>(() => manager.CreateAccount(new OLAccount { Login = "other", PassWord = "" }, settings));
            // Data holds the code boxed as ulong, so the enum is cast to ulong for the equality to
            // hold.
            Assert.Equal((ulong)CreationReasonCodeError.REQUEST_BADFORMED, refused.Data["Reason"]);
        }
#pragma warning restore 618

        [Fact]
        public void CreatesATrialAccountAndRefusesATakenName()
        {
            var account = new OLAccount { Login = "trial", PassWord = "secret" };
            var settings = new OLAccountSettings { servicetag = "ST-TRIAL", TrialStorageSize = 2, TrialDuration = 30 };
            Assert.True(manager.CreateTrialCloudAccount(ref account, settings));
            Assert.False(string.IsNullOrEmpty(account.CurrentMachineAuth));
            var trialMember = File.ReadAllText(Path.Combine(server.Root, "trial", "member.txt"));
            // Example: 2 shifted left by 30 bits is 2147483648 bytes, the trial size of 2 taken in
            // binary gigabytes.
            Assert.Contains("quota=" + (2UL << 30), trialMember);
            Assert.Contains("auth=" + account.CurrentMachineAuth, File.ReadAllText(Path.Combine(server.Root, "trial", "ST-TRIAL", "machine.txt")));

            var taken = new OLAccount { Login = "anna", PassWord = "x" };
            var refused = Assert.Throws<CreateAccountFailedException>(() => manager.CreateTrialCloudAccount(ref taken, settings));
            // On the trial path a taken name throws instead of returning false, with reason 4.
            Assert.Equal(4UL, refused.Data["Reason"]);
        }

        [Fact]
        public void TrialPopupAndCloudAccountFollowTheServiceTag()
        {
            bool found;
            // The first argument is the same in both calls, so only the service tag changes the
            // answer: a tag with no machine on the server gets the popup.
            Assert.True(OLAccountManager.ShowTrialPopup(9400, "ST-FRESH"));
            Assert.False(OLAccountManager.ShowTrialPopup(9400, "ST-OFFICE"));
            // The call succeeds for both tags; the out flag tells whether a machine with that tag
            // exists.
            Assert.True(manager.MachineHaveACloudAccount("ST-OFFICE", out found));
            Assert.True(found);
            Assert.True(manager.MachineHaveACloudAccount("ST-FRESH", out found));
            Assert.False(found);
        }

        [Fact]
        public void CreatesAMachineTokenForAServiceTag()
        {
            string token = null;
            // A new tag gets a fresh token written to a new machine file, while an existing tag
            // returns its stored token.
            Assert.True(manager.CreateMachineAuth("ST-LAPTOP", ref token));
            Assert.Contains("auth=" + token, File.ReadAllText(Path.Combine(server.Root, "anna", "ST-LAPTOP", "machine.txt")));

            string existing = null;
            Assert.True(manager.CreateMachineAuth("ST-OFFICE", ref existing));
            Assert.Equal("tok-office", existing);

            // The manager was built before this change, yet the next call fails, so it reads the
            // credentials from the context on each call.
            WorkContext.Instance.ContextSettings["OLPassword"] = "wrong";
            Assert.False(manager.CreateMachineAuth("ST-OTHER", ref token));
        }

        [Fact]
        public void RefreshesTheAccountOnlineAndSavesItForOffline()
        {
            // Passing true forces the online read; every expected value below follows from the
            // seeded member and versions.
            manager.RefreshCurrentAccountInfoExtended(true);
            var account = manager.CurrentAccount;
            Assert.True(account.IsOnLineInformation);
            Assert.Equal(5000UL, account.MemberQuotaBytes);
            Assert.Equal(15UL, account.MemberUsedBytes);
            Assert.Equal("P-1", account.PurchaseId);
            Assert.True(account.isAutoRenew);
            // Masks the flags so only the OK bit is checked, whatever other bits are set.
            Assert.Equal(UserStatusEnum.USER_OK, account.StatusFlags & UserStatusEnum.USER_OK);
            // File counts per backup day: two versions on day 3, then one on day 5.
            Assert.Equal(new ulong[] { 2, 1 }, account.History.Select(h => h.FileCount));
            Assert.Equal(ServerFolder.At(86400 * 5), account.LastBackup);
            Assert.NotNull(account.LastUpdateInformation);

            var offline = new OLAccount();
            // A new, empty account loads the copy the refresh saved, so the online refresh also
            // writes the offline cache.
            Assert.True(offline.LoadOffLineMemberBucketInformation());
            Assert.Equal(5000UL, offline.MemberQuotaBytes);
        }

        [Fact]
        public void RefreshTellsACancelledOrUnactivatedMember()
        {
            // After this append the refresh reports only the activation flag. After cancelled=1 it
            // reports only the cancelled flag, so cancellation wins over activation.
            File.AppendAllText(memberFile, "activated=0\n");
            manager.RefreshCurrentAccountInfoExtended(true);
            Assert.Equal(UserStatusEnum.USER_STATUS_NEED_ACTIVATE_ACCOUNT, manager.CurrentAccount.StatusFlags);

            File.AppendAllText(memberFile, "cancelled=1\n");
            manager.RefreshCurrentAccountInfoExtended(true);
            Assert.Equal(UserStatusEnum.USER_CANCELED, manager.CurrentAccount.StatusFlags);
            Assert.True(manager.CurrentAccount.IsCanceled);
        }

        [Fact]
        public void RefreshUsesAFreshCacheAndFallsBackOfflineWithoutAChannel()
        {
            // Cache lifetime of 2 seconds. A copy saved 1 second ago is used as is, so the quota
            // stays 42. One saved 3 seconds ago is stale, and the refresh goes online and gets
            // 5000.
            WorkContext.Instance.ContextSettings["OLCacheTime"] = "2";
            var cached = new OLAccount { MemberQuotaBytes = 42, LastUpdateInformation = DateTime.Now.AddSeconds(-1) };
            Assert.True(cached.SaveOffLineMemberBucketInformation());
            manager.RefreshCurrentAccountInfoExtended();
            Assert.Equal(42UL, manager.CurrentAccount.MemberQuotaBytes);

            cached.LastUpdateInformation = DateTime.Now.AddSeconds(-3);
            cached.SaveOffLineMemberBucketInformation();
            manager.RefreshCurrentAccountInfoExtended();
            Assert.Equal(5000UL, manager.CurrentAccount.MemberQuotaBytes);
            Assert.True(manager.CurrentAccount.IsOnLineInformation);

            cached.SaveOffLineMemberBucketInformation();
            // An unknown token makes the channel fail even when forced, so the refresh falls back
            // to the saved copy and flags the data as not online.
            WorkContext.Instance.ContextSettings["OLMachineID"] = "tok-unknown";
            manager.RefreshCurrentAccountInfoExtended(true);
            Assert.False(manager.CurrentAccount.IsOnLineInformation);
            Assert.Equal(42UL, manager.CurrentAccount.MemberQuotaBytes);
        }

        [Fact]
        public void ReadsAndUpdatesTheAccountInformation()
        {
            var settings = new OLAccountSettings { accountname = "Anna Ltd", address1 = "1 Main St", city = "Lyon", state = "Rhone", postal = "69000", country = "FR", customernumber = "C-7" };
            Assert.True(manager.UpdateAccountInformation(settings));

            var read = new OLAccountSettings();
            Assert.True(new OLAccountManager().GetAccountInformation(new OLAccount { Login = "anna", PassWord = "pw" }, ref read));
            // Fields never set come back as empty strings, not null, as the second address line
            // shows.
            Assert.Equal(new[] { "Anna Ltd", "1 Main St", "", "Lyon", "Rhone", "69000", "FR", "C-7" },
                new[] { read.accountname, read.address1, read.address2, read.city, read.state, read.postal, read.country, read.customernumber });
            // The same read with a wrong password fails.
            Assert.False(manager.GetAccountInformation(new OLAccount { Login = "anna", PassWord = "bad" }, ref read));
        }

        [Fact]
        public void ReadsAndUpdatesTheMemberInformation()
        {
            var account = new OLAccount { Login = "anna", PassWord = "pw" };
            var settings = new OLAccountSettings { emailaddress = "new@example.org", language = "fr", firstname = "Anna", lastname = "Berg", customernumber = "555" };
            Assert.True(manager.UpdateMemberInformation(account, settings));
            Assert.False(manager.UpdateMemberInformation(new OLAccount { Login = "anna", PassWord = "bad" }, settings));

            var read = new OLAccountSettings();
            var readAccount = new OLAccount { Login = "anna", PassWord = "pw" };
            Assert.True(manager.GetMemberInformation(ref readAccount, ref read));
            // The login comes back as accountname, and the value sent as customernumber comes back
            // as homenumber.
            Assert.Equal(new[] { "anna", "new@example.org", "fr", "Anna", "Berg", "555" },
                new[] { read.accountname, read.emailaddress, read.language, read.firstname, read.lastname, read.homenumber });
            Assert.True(readAccount.IsActivated);
            Assert.Equal(ServerFolder.At(1000), readAccount.JoinDate);

            var ex = new OLAccount();
            var exSettings = new OLAccountSettings();
            // Both objects start empty, yet the password and member data come back filled.
            Assert.True(manager.GetAccountInformationEx(ref ex, ref exSettings));
            Assert.Equal("pw", ex.PassWord);
            Assert.Equal("Berg", exSettings.lastname);
        }

        [Fact]
        public void UpdatesAllUserInformationOnlyWhileTheServerIsReady()
        {
            var account = new OLAccount { Login = "anna", PassWord = "pw" };
            var settings = new OLAccountSettings { emailaddress = "all@example.org", city = "Paris", customernumber = "9" };
            Assert.True(manager.UpdateAllUserInformation(account, settings));
            var all = new OLAccountSettings();
            Assert.True(manager.GetAllUserInformation(ref account, ref all));
            Assert.Equal("Paris", all.city);
            Assert.Equal("all@example.org", all.emailaddress);

            settings.emailaddress = "later@example.org";
            // In maintenance both update calls refuse and the stored email keeps its old value.
            // Deleting the settings file ends maintenance, and the next update goes through.
            ServerSetting("maintenance=1");
            Assert.False(manager.UpdateUserInformation(account, settings));
            Assert.False(manager.UpdateAllUserInformation(account, settings));
            Assert.Equal("all@example.org", Member("email"));
            File.Delete(Path.Combine(server.Root, "server.txt"));
            Assert.True(manager.UpdateUserInformation(account, settings));
            Assert.Equal("later@example.org", Member("email"));
        }

        [Fact]
        public void MigrationGivesANewMachineTokenButTheLicenceStays()
        {
            var settings = new OLAccountSettings { servicetag = "ST-NEWPC", licensekey = "KEY-1" };
            // Migrating to a new tag issues a new token into the context's machine id and writes
            // it to the new machine's file.
            manager.LaunchMigration(settings, "tok-office");
            var token = WorkContext.Instance.ContextSettings["OLMachineID"];
            Assert.NotEqual("tok-office", token);
            Assert.Contains("auth=" + token, File.ReadAllText(Path.Combine(server.Root, "anna", "ST-NEWPC", "machine.txt")));

            var machines = new List<OLMachine> { new OLMachine { Name = "OFFICE", MachineAuth = "tok-office" } };
            // The overload taking a machine list returns false here, yet it still creates the new
            // machine folder and replaces the context token.
            Assert.False(manager.LaunchMigration(new OLAccountSettings { servicetag = "ST-NEWER", licensekey = "KEY-2" }, machines));
            Assert.True(Directory.Exists(Path.Combine(server.Root, "anna", "ST-NEWER")));
            Assert.NotEqual(token, WorkContext.Instance.ContextSettings["OLMachineID"]);

            token = WorkContext.Instance.ContextSettings["OLMachineID"];
            WorkContext.Instance.ContextSettings["OLPassword"] = "changed";
            // With a changed password the call throws and leaves the context token as it was.
            Assert.ThrowsAny<Exception>(() => manager.LaunchMigration(settings, "tok-office"));
            Assert.Equal(token, WorkContext.Instance.ContextSettings["OLMachineID"]);
        }

        [Fact]
        public void CancelsWithTheFirstReasonAndDeletesTheMemberWhenAsked()
        {
            var settings = new OLAccountSettings { servicetag = "ST-OFFICE" };
            // The settings name no reason, so the first listed reason, id 1, is recorded; an
            // unknown service tag is refused.
            Assert.True(manager.DoCancel(new OLAccount { Login = "anna" }, settings));
            Assert.Equal("1", Member("cancelled"));
            Assert.Equal("1", Member("cancelreason"));
            Assert.False(manager.DoCancel(new OLAccount { Login = "anna" }, new OLAccountSettings { servicetag = "ST-UNKNOWN" }));

            var mapper = new OLCoreMapper();
            var status = UserStatusEnum.USER_UNKNOWN_STATUS;
            // The mapper needs an open channel before any request; the status goes by reference
            // for the call to update.
            mapper.InitializeChannel(new OLAccount { ServerURL = server.Root, Login = "anna", PassWord = "pw" }, ref status);
            List<OLCancelationItem> reasons;
            Assert.True(mapper.GetCancellationReasons("en-US", out reasons));
            Assert.Equal(new[] { "Too expensive", "Not needed" }, reasons.Select(r => r.Title));
            Assert.Equal(new[] { 1, 2 }, reasons.Select(r => r.Myid));
            // Choosing the second reason records id 2, and passing true also marks the member
            // deleted.
            Assert.True(mapper.CancelAccount("anna", "ST-OFFICE", reasons[1], true));
            Assert.Equal("2", Member("cancelreason"));
            Assert.Equal("1", Member("deleted"));

            File.Delete(Path.Combine(server.Root, "reasons.txt"));
            // Without the reasons file, the same cancellation that succeeded above now fails.
            Assert.False(manager.DoCancel(new OLAccount { Login = "anna" }, settings));
        }

        [Fact]
        public void TellsWhetherTheServerAndWebPortalAreReady()
        {
            Assert.True(manager.ServerIsReadyToUse());
            Assert.True(manager.WebPortalIsReadyToUse());
            // Maintenance makes the server not ready. Replacing the file with the portal switch
            // off brings the server back but not the portal.
            ServerSetting("maintenance=1");
            Assert.False(manager.ServerIsReadyToUse());
            ServerSetting("webportal=0");
            Assert.True(manager.ServerIsReadyToUse());
            Assert.False(manager.WebPortalIsReadyToUse());
        }

        [Fact]
        public void SetsAndReadsSecParametersForAMembersToken()
        {
            var failed = "untouched";
            // A well-formed key=value leaves failed empty. A value without an equals sign still
            // makes the call return true but comes back in failed.
            Assert.True(manager.SetSECParameters("tok-member", "BU1", "u1", "quota=10", ref failed));
            Assert.Equal("", failed);
            Assert.True(manager.SetSECParameters("tok-member", "BU1", "u1", "broken", ref failed));
            Assert.Equal("broken", failed);

            string parameter = null, value = null;
            // Reads back the last accepted parameter, split into name and value; another unit or
            // an unknown token gives false.
            Assert.True(manager.GetSECParameters("tok-member", "BU1", "u1", ref parameter, ref value));
            Assert.Equal("quota", parameter);
            Assert.Equal("10", value);
            Assert.False(manager.GetSECParameters("tok-member", "BU2", "u1", ref parameter, ref value));
            Assert.False(manager.GetSECParameters("tok-wrong", "BU1", "u1", ref parameter, ref value));
        }

#pragma warning disable 618
        [Fact]
        public void LicenceAndBillingCallsAreRefused()
        {
            string auth;
            int reason;
            var settings = new OLAccountSettings { servicetag = "ST-OFFICE", licensekey = "ANY-KEY", emailaddress = "anna@example.org" };
            // Every licence and billing call must refuse; UpdateAccount throws instead of
            // returning false.
            Assert.False(manager.GetMachineAuth("ST-OFFICE", "ANY-KEY", "anna@example.org", out auth, out reason));
            Assert.Throws<CreateAccountFailedException>(() => manager.UpdateAccount(new OLAccount { Login = "anna", PassWord = "pw" }, settings));
            Assert.False(manager.UpdateLicenseKey(settings));
            Assert.False(manager.SetMachinePlan("ST-OFFICE", "SKU", "ANY-KEY", "0", false, true));

            var mapper = new OLCoreMapper();
            var status = UserStatusEnum.USER_UNKNOWN_STATUS;
            mapper.InitializeChannel(new OLAccount { ServerURL = server.Root, Login = "anna", PassWord = "pw" }, ref status);
            bool found;
            // The machine exists on the server, but the licence check still reports it as not
            // found.
            Assert.False(mapper.CheckMemberMachineLicense("ST-OFFICE", out found, out auth));
            Assert.False(found);
            var code = 0;
            Assert.False(mapper.PurchaseStorage("ST-OFFICE", "P", "SKU", "FR", "", "4111111111111111", "12/30", "123", 100, ref code));
            Assert.False(mapper.UpgradeStorage("ST-OFFICE", "P", "SKU", "FR", "", "4111111111111111", "12/30", "123", 100, ref code));
        }
#pragma warning restore 618
    }
}
