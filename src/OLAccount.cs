/*
 * Holds an online storage account's login, quota, subscription and status data, and persists the
 * data-contract part of it to an XML file under the directory named by the "OnlineCDPAppPath"
 * context setting. SaveOffLineMemberBucketInformation writes the object, and
 * LoadOffLineMemberBucketInformation reads it back into an existing instance and marks it as
 * offline data. CopyData overwrites this instance with another account's values. Both file methods
 * catch exceptions, log them at DEBUG and report failure only through their Boolean result.
 */
#region NameSpaces

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using STCommonData.Context;
using STCommonData.Extensions;

#endregion


namespace ZaldeNix
{
    [DataContract]
    public class OLAccount
    {
        #region Constructors

        /// <summary>
        /// A new account starts with unknown status and counts as online data; only a successful
        /// offline load sets IsOnLineInformation to false.
        /// </summary>
        public OLAccount()
        {
            StatusFlags = UserStatusEnum.USER_UNKNOWN_STATUS;
            IsOnLineInformation = true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Members marked IgnoreDataMember (both auth strings, password, server URL and the online
        /// flag) are not part of the data contract, so they are never restored from the file.
        /// </summary>
        [IgnoreDataMember]
        public string CurrentMachineAuth { get; set; }
        [DataMember]
        public IEnumerable<OLMemberStatsRecord> History { get; set; }
        [DataMember]
        public DateTime LastBackup { get; set; }
        [DataMember]
        public DateTime LastLogin { get; set; }
        [DataMember]
        public string Login { get; set; }
        [IgnoreDataMember]
        public string MemberAuth { get; set; }
        [DataMember]
        public ulong MemberQuotaBytes { get; set; }
        [DataMember]
        public ulong MemberUsedBytes { get; set; }
        [IgnoreDataMember]
        public string PassWord { get; set; }
        [IgnoreDataMember]
        public string ServerURL { get; set; }
        [DataMember]
        public UserStatusEnum StatusFlags { get; set; }
        [DataMember]
        public DateTime JoinDate { get; set; }
        /// <summary>
        /// expireTime and expireTimeGmt are stored and copied as two separate values; nothing in
        /// this class keeps them in step.
        /// </summary>
        [DataMember]
        public DateTime expireTime { get; set; }
        [DataMember]
        public ulong expireTimeGmt { get; set; }
        [DataMember]
        public bool isAutoRenew { get; set; }
        [DataMember]
        public string PurchaseId { get; set; }
        [DataMember]
        public string SubscriptionId { get; set; }
        [DataMember]
        public Boolean AccountIsMigrated { get; set; }
        [DataMember]
        public Boolean IsActivated { get; set; }
        [DataMember]
        public Boolean IsDeleted { get; set; }
        [DataMember]
        public Boolean IsCanceled { get; set; }
        [DataMember]
        public Boolean IsSuspended { get; set; }
        [DataMember]
        public DateTime? LastUpdateInformation { get; set; }
        [IgnoreDataMember]
        public Boolean IsOnLineInformation { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Returns true only when the setting is non-empty, the file exists, deserialization yields
        /// a non-null object and the copy finishes. A missing setting or file returns false without
        /// logging, while a thrown exception is logged and also returns false.
        /// </summary>
        public Boolean LoadOffLineMemberBucketInformation()
        {
            Boolean ret = false;
            String appDataPath;
            // This read sits outside the try, so only later failures are caught; if the key is
            // absent appDataPath stays null and the method returns false.
            WorkContext.Instance.ContextSettings.TryGetValue("OnlineCDPAppPath", out appDataPath);
            try
            {
                if (!string.IsNullOrEmpty(appDataPath))
                {
                    // The file name is fixed, so load and save target one shared file per
                    // configured directory, whichever account is in use.
                    appDataPath = Path.Combine(appDataPath, "OnlineDataStorageInfo.xml");
                    if (File.Exists(appDataPath))
                    {
                        OLAccount bufferObject = GenericExtension.DeserializeFromFile<OLAccount>(this, appDataPath);
                        if (bufferObject != null)
                        {
                            // Only a subset is restored: JoinDate, Login and the
                            // IsActivated/IsDeleted/IsCanceled/IsSuspended flags keep their
                            // current values. IsOnLineInformation turns false: the data is offline.
                            MemberQuotaBytes = bufferObject.MemberQuotaBytes;
                            MemberUsedBytes = bufferObject.MemberUsedBytes;
                            AccountIsMigrated = bufferObject.AccountIsMigrated;
                            expireTime = bufferObject.expireTime;
                            expireTimeGmt = bufferObject.expireTimeGmt;
                            SubscriptionId = bufferObject.SubscriptionId;
                            PurchaseId = bufferObject.PurchaseId;
                            AccountIsMigrated = bufferObject.AccountIsMigrated;
                            isAutoRenew = bufferObject.isAutoRenew;
                            StatusFlags = bufferObject.StatusFlags;
                            LastBackup = bufferObject.LastBackup;
                            LastLogin = bufferObject.LastLogin;
                            // History takes the loaded object's sequence by reference rather than
                            // copying its items.
                            History = bufferObject.History;
                            LastUpdateInformation = bufferObject.LastUpdateInformation;
                            IsOnLineInformation = false;
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog(@"Unable to Load Member Information " + ex.Message, LogLevel.DEBUG);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Serializes every DataMember property of this instance to the fixed file. Returns false
        /// without writing when the setting is missing or empty, and false after logging when
        /// serialization throws.
        /// </summary>
        public bool SaveOffLineMemberBucketInformation()
        {
            Boolean ret = false;
            String appDataPath;
            WorkContext.Instance.ContextSettings.TryGetValue("OnlineCDPAppPath", out appDataPath);
            try
            {
                if (!string.IsNullOrEmpty(appDataPath))
                {
                    appDataPath = Path.Combine(appDataPath, "OnlineDataStorageInfo.xml");
                    GenericExtension.SerializeToFile<OLAccount>(this, appDataPath);
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog(@"Unable to Save Member Information " + ex.Message, LogLevel.DEBUG);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Copies every data-contract property plus MemberAuth and IsOnLineInformation from
        /// currentAccount; Login, PassWord, ServerURL and CurrentMachineAuth keep this instance's
        /// values. History ends up as the same sequence object, and a null currentAccount throws
        /// NullReferenceException on the first read.
        /// </summary>
        public void CopyData(OLAccount currentAccount)
        {
            AccountIsMigrated = currentAccount.AccountIsMigrated;
            History = currentAccount.History;
            IsActivated = currentAccount.IsActivated;
            IsCanceled = currentAccount.IsCanceled;
            IsDeleted = currentAccount.IsDeleted;
            IsOnLineInformation = currentAccount.IsOnLineInformation;
            IsSuspended = currentAccount.IsSuspended;
            JoinDate = currentAccount.JoinDate;
            LastBackup = currentAccount.LastBackup;
            LastLogin = currentAccount.LastLogin;
            MemberAuth = currentAccount.MemberAuth;
            MemberQuotaBytes = currentAccount.MemberQuotaBytes;
            MemberUsedBytes = currentAccount.MemberUsedBytes;
            PurchaseId = currentAccount.PurchaseId;
            StatusFlags = currentAccount.StatusFlags;
            SubscriptionId = currentAccount.SubscriptionId;
            expireTime = currentAccount.expireTime;
            expireTimeGmt = currentAccount.expireTimeGmt;
            isAutoRenew = currentAccount.isAutoRenew;
            LastUpdateInformation = currentAccount.LastUpdateInformation;
        }
        #endregion
    }
}
