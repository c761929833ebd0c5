/*
 * Checks that an account's member figures can be saved to and loaded from an XML file in the
 * application folder named by the settings. Credentials are kept out of that file. CopyData is
 * checked too: it brings across fields the file leaves out, yet keeps the target's login.
 */
using System;
using System.IO;
using STCommonData.Context;
using Xunit;

namespace ZaldeNix.Tests
{
    public class OLAccountOfflineTests
    {
        [Fact]
        public void SavedMemberInformationLoadsBackWithoutCredentials()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // Saving and loading both read this setting to find the folder that holds
            // OnlineDataStorageInfo.xml.
            WorkContext.Instance.ContextSettings["OnlineCDPAppPath"] = folder;
            var saved = new OLAccount
            {
                Login = "anna",
                PassWord = "secret",
                MemberAuth = "member-token",
                MemberQuotaBytes = 5000,
                MemberUsedBytes = 1200,
                SubscriptionId = "sub-1",
                StatusFlags = UserStatusEnum.USER_OK,
                IsActivated = true,
                LastBackup = new DateTime(2026, 3, 4, 5, 6, 7),
                History = new[] { new OLMemberStatsRecord { FileCount = 3, FileSize = 99 } },
            };

            Assert.True(saved.SaveOffLineMemberBucketInformation());
            var text = File.ReadAllText(Path.Combine(folder, "OnlineDataStorageInfo.xml"));
            // Neither the password nor the member token may appear anywhere in the saved text.
            Assert.DoesNotContain("secret", text);
            Assert.DoesNotContain("member-token", text);

            var loaded = new OLAccount();
            Assert.True(loaded.LoadOffLineMemberBucketInformation());
            Assert.Equal(5000UL, loaded.MemberQuotaBytes);
            Assert.Equal(1200UL, loaded.MemberUsedBytes);
            Assert.Equal("sub-1", loaded.SubscriptionId);
            Assert.Equal(UserStatusEnum.USER_OK, loaded.StatusFlags);
            Assert.Equal(saved.LastBackup, loaded.LastBackup);
            Assert.Equal(99UL, Assert.Single(loaded.History).FileSize);
            // Login, password and activation are not restored, so a loaded account still needs
            // credentials to reconnect.
            Assert.Null(loaded.PassWord);
            Assert.Null(loaded.Login);
            Assert.False(loaded.IsActivated);

            var copy = new OLAccount { Login = "kept" };
            // CopyData leaves the target's login untouched but copies the member token and
            // activation flag.
            copy.CopyData(saved);
            Assert.Equal("kept", copy.Login);
            Assert.Equal("member-token", copy.MemberAuth);
            Assert.True(copy.IsActivated);
        }

        [Fact]
        public void WithoutAppPathNothingIsSavedOrLoaded()
        {
            // Removing the key makes both calls fail rather than fall back to another folder.
            WorkContext.Instance.ContextSettings.Remove("OnlineCDPAppPath");
            var account = new OLAccount { MemberQuotaBytes = 7 };

            Assert.False(account.SaveOffLineMemberBucketInformation());
            Assert.False(account.LoadOffLineMemberBucketInformation());
            // A failed load leaves values already in memory unchanged.
            Assert.Equal(7UL, account.MemberQuotaBytes);
        }
    }
}
