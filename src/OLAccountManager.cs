/*
 * Works with one online backup account through OLCoreMapper, taking the server URL, login,
 * password, machine token and proxy options from WorkContext.Instance.ContextSettings. Most
 * methods follow one pattern: refresh the shared currentAccount from settings, open a channel (a
 * raw no-user handle, an anonymous channel or an authenticated one), make one or two service
 * calls, close the channel, and report failure as false plus a log entry. CreateAccount,
 * CreateTrialCloudAccount, UpdateAccount, SetMachinePlan and the void LaunchMigration throw
 * instead, so callers must catch. The delete methods work item by item and raise progress and end
 * notifications through the OnNotifyDeleteFileProgressInfo and OnDeleteEnd delegates, collecting
 * failures in per-instance lists that each run clears first. RefreshCurrentAccountInfoExtended
 * chooses between cached member data and an online fetch using the OLCacheTime freshness window.
 */
using System;
using System.Globalization;
using System.Linq;
using STCommonData.Context;
using System.Collections.Generic;
using System.Security.Principal;
using STCommonData.BackupManagement;
using System.Runtime.CompilerServices;
namespace ZaldeNix
{
    /// <summary>
    /// account management see OLAccount
    /// </summary>
    public class OLAccountManager
    {
        #region attribute
        /// <summary>
        /// Account management
        /// </summary>
        private OLAccount currentAccount = null;

        /// <summary>
        /// deleting error
        /// </summary>
        private List<IFile> errorDeleteList;

        /// <summary>
        /// deleting error
        /// </summary>
        private List<object> errorDeleteFileAndFolderList;
        #endregion

        #region properties
        /// <summary>
        /// Network delete end action for deleting file or folder
        /// </summary>
        public Action<List<object>, DeleteReasonCodeError> OnDeleteEnd { get; set; }

        /// <summary>
        /// Notify delete progress
        /// </summary>
        public Action<int, string> OnNotifyDeleteFileProgressInfo { get; set; }

        /// <summary>
        /// Current account properties
        /// </summary>
        public OLAccount CurrentAccount
        {
            // Every read rewrites the shared account from settings before returning it, so the
            // returned object always reflects the current settings rather than a snapshot. The
            // same instance is handed out on each read and is also mutated by the other methods,
            // so a caller holding it sees later changes made by, for example, a migration writing
            // a new machine token.
            get
            {
                // The account object is created lazily once and then reused; no method ever sets
                // it back to null, so after the first read it is the same object for the manager's
                // lifetime.
                if (currentAccount == null)
                    currentAccount = new OLAccount();

                // A single scratch variable receives each TryGetValue result in turn; each
                // assignment below happens only inside its own success branch, so a stale value
                // from an earlier key is never applied.
                string str;

                // ServerURL is the only field that is always overwritten: when the OLServerURL key
                // is absent the built-in default is used instead. The methods further down read
                // the URL through the indexer instead, so this fallback applies only to reads
                // through this property.
                currentAccount.ServerURL = WorkContext.Instance.ContextSettings.TryGetValue("OLServerURL", out str) ? str : "service.backupstorage.example";

                // Login, password and machine token are only replaced when their key exists. When
                // a key is missing, the previous value stays, which can be a login copied from a
                // caller's account by GetAccountInformation or GetMemberInformation.
                if (WorkContext.Instance.ContextSettings.TryGetValue("OLLogin", out str))
                    currentAccount.Login = str;
                if (WorkContext.Instance.ContextSettings.TryGetValue("OLPassword", out str))
                    currentAccount.PassWord = str;

                // OLMachineID holds the machine token; LaunchMigration writes a newly created
                // token into this same setting, so a read after a migration returns the new token.
                if (WorkContext.Instance.ContextSettings.TryGetValue("OLMachineID", out str))
                    currentAccount.CurrentMachineAuth = str;

                // The object returned here is the same field that later method calls modify, not a
                // copy.
                return currentAccount;
            }
        }
        #endregion

        #region methods

        /// <summary>
        /// Get Show Trial Popup
        /// </summary>
        /// <param name="appid">Application ID</param>
        /// <param name="serviceTag">Service Tag</param>
        /// <returns>Returns true if it showed trial popup</returns>
        public static bool ShowTrialPopup(long appid, string serviceTag)
        {
            // Static and uses no instance state, so it can be called without building a manager.
            // The reason code starts at 0 and is filled by the mapper's out parameter.
            var trialPopupReasonCode = 0;

            var trialPopup = OLCoreMapper.ShowTrialCloudAccountPopup(appid, serviceTag, out trialPopupReasonCode);

            // The reason code is only logged when the popup is not to be shown; a true result
            // leaves no log entry. It is formatted with the invariant culture so log text does not
            // depend on regional settings.
            if (!trialPopup)
                WorkContext.Instance.LogMgr.WriteLog("don't Show Trial Popup : " + trialPopupReasonCode.ToString(CultureInfo.InvariantCulture), LogLevel.Information);

            return trialPopup;
        }

        /// <summary>
        /// Determines if users can create an account
        /// </summary>
        /// <param name="userName">The username</param>
        /// <returns>True if the username can be assigned</returns>
        public bool CanCreateUser(string userName)
        {
            // Stays false on every failure path: a zero handle, a failed check, an unavailable
            // name, or any exception, which is logged as a warning and swallowed rather than
            // rethrown.
            bool bRes = false;
            try
            {
                // Proxy settings are read leniently. When a key is missing TryGetValue leaves the
                // string null, and int.TryParse or uint.TryParse on null or non-numeric text
                // yields 0, so a missing or malformed OLUseProxy or OLProxyPort becomes 0. Missing
                // address, login and password strings are passed on as null.
                int useProxy;
                string strTemp;
                WorkContext.Instance.ContextSettings.TryGetValue("OLUseProxy", out strTemp);
                int.TryParse(strTemp, out useProxy);
                uint proxyPort;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPort", out strTemp);
                uint.TryParse(strTemp, out proxyPort);
                string proxyAddress;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyAddress", out proxyAddress);
                string proxyLogin;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyLogin", out proxyLogin);
                string proxyPwd;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPwd", out proxyPwd);

                // The URL comes from the settings indexer, not from the CurrentAccount property,
                // so the property's default URL does not apply here. Any exception raised while
                // opening is caught below and turns into a false result.
                IntPtr handle = OLCoreMapper.OpenChannelNoUser(WorkContext.Instance.ContextSettings["OLServerURL"],
                                                                            useProxy,
                                                                            proxyAddress,
                                                                            proxyPort,
                                                                            proxyLogin,
                                                                            proxyPwd);

                // A zero handle means no channel was opened; nothing is checked and nothing needs
                // closing, only a warning is written.
                if (handle != IntPtr.Zero)
                {
                    UInt32 bIsAvailable = 0;
                    // The availability flag is an out value written by the native call; it starts
                    // at 0 so an unwritten flag reads as unavailable.
                    UInt32 bRet = OLCoreMapper.CheckUsername(handle, userName, ref bIsAvailable);

                    // Both values must be exactly 1. For example, a successful call (bRet 1) that
                    // reports the name as taken (bIsAvailable 0) leaves the result false, as does
                    // bRet 0 with any flag.
                    if (bRet == 1 && bIsAvailable == 1)
                        bRes = true;

                    // The handle is closed once the check is done, whatever its outcome, before
                    // the method returns its result.
                    OLCoreMapper.CloseChannel(handle);
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog("Can create user error : unable to initialize client", LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Can create user error : " + ex.Message, LogLevel.Warning);
            }

            return bRes;
        }

        /// <summary>
        /// Start create account
        /// </summary>
        /// <param name="account">account to create</param>
        /// <param name="settings">associated settings</param>
        [Obsolete("flow has changed creation operation thru cleverbridge and kinetic")]
        public bool CreateAccount(OLAccount account, OLAccountSettings settings)
        {
            // Returns true only when the name is free and creation succeeds. An unavailable name
            // returns false without an exception; a creation failure throws
            // CreateAccountFailedException; any exception is logged and rethrown.
            bool bRes = false;
            try
            {
                // Proxy values are read with the same lenient parsing as CanCreateUser: missing or
                // non-numeric numbers become 0 and missing strings stay null.
                int useProxy;
                string strTemp;
                WorkContext.Instance.ContextSettings.TryGetValue("OLUseProxy", out strTemp);
                int.TryParse(strTemp, out useProxy);
                uint proxyPort;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPort", out strTemp);
                uint.TryParse(strTemp, out proxyPort);
                string proxyAddress;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyAddress", out proxyAddress);
                string proxyLogin;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyLogin", out proxyLogin);
                string proxyPwd;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPwd", out proxyPwd);

                IntPtr handle = OLCoreMapper.OpenChannelNoUser(WorkContext.Instance.ContextSettings["OLServerURL"],
                                                         useProxy,
                                                         proxyAddress,
                                                         proxyPort,
                                                         proxyLogin,
                                                         proxyPwd);
                // A zero handle is only logged, so the method returns false without throwing in
                // that case.
                if (handle != IntPtr.Zero)
                {
                    UInt32 bIsAvailable = 0;
                    // The login is checked for availability before anything is created; when it is
                    // not available the inner block is skipped, the handle is closed after it, and
                    // false is returned.
                    UInt32 bRet = OLCoreMapper.CheckUsername(handle, account.Login, ref bIsAvailable);

                    if (bRet == 1 && bIsAvailable == 1)
                    {
                        // Each 1024-character buffer receives a token written by the native call:
                        // the member token and the machine token for the new account.
                        System.Text.StringBuilder memberToken = new System.Text.StringBuilder(1024);
                        System.Text.StringBuilder machineToken = new System.Text.StringBuilder(1024);

                        // Filled by the native call when creation fails and carried into the
                        // exception so callers can tell failure causes apart.
                        UInt64 outReasonCode = 0;

                        // The settings fields are passed positionally, so their order has to match
                        // the mapper's parameter list exactly; swapping two string fields would
                        // compile and still send wrong data.
                        bRet = OLCoreMapper.CreateAccount(handle, settings.appid, settings.customernumber,
                                                                       account.Login, account.PassWord,
                                                                       settings.emailaddress, settings.country, settings.brand,
                                                                       settings.sku, settings.mod, settings.autorenew, settings.language,
                                                                       settings.firstname, settings.lastname, settings.accountname,
                                                                       settings.homenumber, settings.businessphone, settings.cellphone, settings.address1, settings.address2,
                                                                       settings.city, settings.state, settings.postal, settings.lob, settings.servicetag, settings.licensekey, settings.CleverBridgeRefID,
                                                                       memberToken, machineToken, ref outReasonCode);

                        // On success both tokens are copied into the caller's account object, not
                        // into currentAccount, so the shared account only learns them through
                        // settings or later calls.
                        if (bRet == 1)
                        {
                            account.MemberAuth = memberToken.ToString();
                            account.CurrentMachineAuth = machineToken.ToString();
                            bRes = true;
                        }
                        else
                        {

                            // The handle is closed here because the throw skips the close that
                            // follows this block; the exception then reaches the catch below,
                            // which logs and rethrows it.
                            OLCoreMapper.CloseChannel(handle);
                            throw new CreateAccountFailedException("Failed to create account reason Code : " + outReasonCode.ToString(CultureInfo.InvariantCulture), outReasonCode, null);
                        }

                    }
                    OLCoreMapper.CloseChannel(handle);
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog("Error creating account: unable to open channel", LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error creating account: " + ex.Message, LogLevel.Warning);
                // Rethrowing with a bare throw keeps the original stack trace, so callers see the
                // CreateAccountFailedException or whatever else failed, not a new exception.
                throw;
            }

            return bRes;
        }

        /// <summary>
        /// Create a trial cloud account
        /// </summary>
        /// <param name="account">account to create</param>
        /// <param name="settings">Associated account settings</param>
        /// <returns>True if the cloud account was created</returns>
        public bool CreateTrialCloudAccount(ref OLAccount account, OLAccountSettings settings)
        {
            // Has no default value because every path either assigns it from the creation call or
            // throws.
            bool bRes;

            // The mapper is created outside the try so the finally block can close its channel on
            // every path, including every throw below.
            OLCoreMapper olCloudMapper = new OLCoreMapper();
            try
            {
                int useProxy;
                string strTemp;
                WorkContext.Instance.ContextSettings.TryGetValue("OLUseProxy", out strTemp);
                int.TryParse(strTemp, out useProxy);
                uint proxyPort;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPort", out strTemp);
                uint.TryParse(strTemp, out proxyPort);
                string proxyAddress;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyAddress", out proxyAddress);
                string proxyLogin;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyLogin", out proxyLogin);
                string proxyPwd;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPwd", out proxyPwd);

                // An anonymous channel is enough for checking a name and creating a trial; no
                // login is needed yet because the account does not exist.
                olCloudMapper.InitializeAnonymousChannel();

                uint isAvailable;
                // The bool result says whether the name check succeeded and the name is usable;
                // isAvailable carries the detailed status that the else branch turns into an
                // error.
                var res = olCloudMapper.CheckUsername(account.Login, out isAvailable);

                if (res)
                {
                    int reasonCode;
                    // The 1024-character buffer receives the machine token written by the trial
                    // creation call.
                    var message = new System.Text.StringBuilder(1024);

                    // Trial creation uses the two-letter language and country codes plus the trial
                    // storage size, duration and flags from the settings object.
                    bRes = olCloudMapper.CreateTrialCloudAccount(settings.appid, settings.servicetag,
                        account.Login, account.PassWord, settings.emailaddress,
                        settings.TwoISOLetterLanguage, settings.TwoISOLetterCountry,
                        settings.TrialStorageSize, settings.TrialDuration, settings.TrialFlags, message, out reasonCode);

                    // A false result becomes an exception carrying the reason code cast to ulong,
                    // so a successful return from this method always means true.
                    if (!bRes)
                        throw new CreateAccountFailedException("Failed to create trial cloud account reason Code : " + reasonCode.ToString(CultureInfo.InvariantCulture), (ulong)reasonCode, null);

                    // Only the machine token is set on the account; no member token is read on
                    // this path.
                    account.CurrentMachineAuth = message.ToString();
                    WorkContext.Instance.LogMgr.WriteLog(
                        "set current machine auth", LogLevel.Verbose);
                }
                else
                {
                    // Status 3 is mapped to USERNAME_NOT_AVAILABLE. Any other failing status
                    // becomes the exception's code as it is: for example, status 3 yields the
                    // 'already exist' message, while status 5 yields code 5.
                    if (isAvailable == 3)
                        throw new CreateAccountFailedException("Failed to create trial cloud account username already exist", (ulong)CreationReasonCodeError.USERNAME_NOT_AVAILABLE, new Exception());

                    throw new CreateAccountFailedException("Failed to create trial cloud account reason Code : " + isAvailable.ToString(CultureInfo.InvariantCulture), isAvailable, null);
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error creating account: " + ex.Message, LogLevel.Warning);
                // Every failure, including the exceptions thrown above, is logged and then
                // rethrown; the finally block still closes the channel afterwards.
                throw;
            }
            finally
            {
                
                // Runs after success, after a thrown failure and after the rethrow, so the
                // anonymous channel is closed on every path.
                olCloudMapper.CloseChannel();
            }

            return bRes;
        }

        /// <summary>
        /// Update account
        /// </summary>
        /// <param name="account">an account</param>
        /// <param name="settings">settings</param>
        /// <returns></returns>
        public bool UpdateAccount(OLAccount account, OLAccountSettings settings)
        {
            // Can only return true: every failing path throws CreateAccountFailedException, so
            // callers must treat exceptions as the failure signal.
            bool bRes;
            OLCoreMapper mapper;
            // Starts at 0 and is shared by both steps: GetMachineAuth may set it first, and the
            // update call may overwrite it later.
            int reasonCode = 0;
            string machineAuth;
            // A machine token is fetched anonymously from the service tag, license key and email
            // first; GetMachineAuth swallows its own exceptions and returns false, which lands in
            // the else branch here.
            if (GetMachineAuth(settings.servicetag, settings.licensekey, settings.emailaddress, out machineAuth, out reasonCode))
            {
                // The fresh token is stored on the caller's account before the authenticated
                // channel is opened, so the channel is opened with this token.
                account.CurrentMachineAuth = machineAuth;
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;
                mapper = new OLCoreMapper();
                // The member token is read only after the channel has been initialised with the
                // account's login, password and new machine token.
                mapper.InitializeChannelEx(account, ref enumStatus);
                account.MemberAuth = mapper.GetMemberAuth();
                // mod: perform update
                bRes = mapper.UpdateUsernamePassword(account.MemberAuth,account.Login,account.PassWord, ref reasonCode);
                // The channel is closed before the result is checked, so the throws that follow do
                // not leave it open.
                mapper.CloseChannel();
                if (!bRes)
                {
                    // The log records only whether each token is present or missing, never the
                    // token text itself.
                    WorkContext.Instance.LogMgr.WriteLog("Can't update account : member token " + (string.IsNullOrEmpty(account.MemberAuth) ? "missing" : "present") + " machine token " + (string.IsNullOrEmpty(account.CurrentMachineAuth) ? "missing" : "present"), LogLevel.Warning);
                    // Reason code 3 is reported as USERNAME_NOT_AVAILABLE; any other reason uses
                    // the fixed code 10 with the reason kept in the message.
                    if (reasonCode == 3) // username unavailable
                        throw new CreateAccountFailedException("Unable to update user account username already exist", (ulong)CreationReasonCodeError.USERNAME_NOT_AVAILABLE, new Exception());

                    throw new CreateAccountFailedException("Unable to update user account reason " + reasonCode.ToString(CultureInfo.InvariantCulture), 10, new Exception());

                }
            }
            else
            {
                // Token retrieval failure also uses code 10; the message includes the reason code,
                // service tag and license key.
                throw new CreateAccountFailedException("Unable to retreive authentication token reason : "+reasonCode.ToString(CultureInfo.InvariantCulture)+"service tag : " + settings.servicetag + " license key " + settings.licensekey, 10, new Exception());
            }

            return bRes;
        }

        /// <summary>
        /// Create machine auth
        /// </summary>
        /// <param name="serviceTag">service tag</param>
        /// <param name="machineAuth">output machine auth</param>
        /// <returns>succeed</returns>
        public bool CreateMachineAuth(string serviceTag, ref string machineAuth)
        {
            // Returns false on failure: exceptions are logged and swallowed rather than rethrown.
            bool bRes = false;
            try
            {
                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                // Credentials come from the settings indexer, overwriting whatever the shared
                // account held; the existing machine token on the account is left as it is.
                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];

                // The plain InitializeChannel variant is used here; the member token read right
                // after it is the authority for creating a machine token bound to the service tag.
                olPortalMapper.InitializeChannel(currentAccount, ref enumStatus);
                currentAccount.MemberAuth = olPortalMapper.GetMemberAuth();

                // The new token is written into the caller's ref string by the mapper; the result
                // of that call is returned as it is.
                bRes = olPortalMapper.CreateMachineAuth(currentAccount.MemberAuth, serviceTag, ref machineAuth);

                olPortalMapper.CloseChannel();
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Can't create machien auth : " + ex.Message, LogLevel.Warning);
            }

            return bRes;
        }

        /// <summary>
        /// Get the machine license
        /// </summary>
        /// <param name="serviceTag">the service tag</param>
        /// <param name="key1">the first 16-character license</param>
        /// <param name="email">the email</param>
        /// <param name="machineAuthKey">(OUT) the machine authentication token KEY</param>
        /// <param name="reasonCode">(out) the reason code at failure</param>
        /// <returns>true if succeed</returns>
        public bool GetMachineAuth(string serviceTag, string key1, string email, out string machineAuthKey, out int reasonCode)
        {
            // Both outs are set before the try so they are defined even when an exception is
            // swallowed: machineAuthKey is then empty and reasonCode is 0.
            bool bRes = false;
            machineAuthKey = string.Empty;
            reasonCode = 0;
            try
            {
                OLCoreMapper olCloudMapper = new OLCoreMapper();
                // No login is needed; the token is fetched from the service tag, license key and
                // email alone over an anonymous channel.
                olCloudMapper.InitializeAnonymousChannel();

                bRes = olCloudMapper.GetMachineLicense(serviceTag, key1, email, ref machineAuthKey, ref reasonCode);
                olCloudMapper.CloseChannel();
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Can't get machine authentication : " + ex.Message, LogLevel.Warning);
            }
            return bRes;
        }

        /// <summary>
        /// Know if machine have cloud account
        /// </summary>
        /// <param name="serviceTag">Service tag of the machine</param>
        /// <param name="cloudAccountFound">Will equals true if cloud account found</param>
        /// <returns>Return true if succeed</returns>
        public bool MachineHaveACloudAccount(string serviceTag, out bool cloudAccountFound)
        {
            // Two results are separate: the return says whether the query itself succeeded, while
            // cloudAccountFound says whether an account exists. A successful query can return true
            // with cloudAccountFound false.
            bool bRes = false;
            cloudAccountFound = false;
            try
            {
                OLCoreMapper olCloudMapper = new OLCoreMapper();
                olCloudMapper.InitializeAnonymousChannel(); // no authentification needed

                var reasonCode = 0;
                bRes = olCloudMapper.MachineHaveAlreadyACloudAccount(serviceTag, out cloudAccountFound, out reasonCode);
                olCloudMapper.CloseChannel();

                // The reason code is logged only for a failed query, at Information level;
                // exceptions are logged separately as warnings.
                if (!bRes)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Can't get machine cloud account information : " + reasonCode, LogLevel.Information);
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Can't get machine cloud account information : " + ex.Message, LogLevel.Warning);
            }

            return bRes;
        }

        /// <summary>
        /// Do migration account
        /// </summary>
        /// <param name="resultList">output list of all account machine</param>
        /// <returns>succeed</returns>
        public bool DoMigrationAccount(out List<OLMachine> resultList)
        {
            // resultList is set to a new empty list first, so it is never null, even when the
            // method fails or throws internally.
            bool bRes = false;
            resultList = new List<OLMachine>();
            try
            {
                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
                // Unlike CreateMachineAuth, this path also loads the machine token from settings
                // before opening the channel.
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                olPortalMapper.InitializeChannel(currentAccount, ref enumStatus);
                var list = olPortalMapper.GetMachinesEx();
                olPortalMapper.CloseChannel();

                // Only unarchived machines (Archive == 0) are kept, and true means at least one
                // remains. Example: three machines with Archive 0, 1, 0 give a two-item list and
                // true; if all are archived the list is empty and the result is false.
                if (list.Count > 0)
                {
                    resultList = list.Where(x => x.Archive == 0).ToList();
                    bRes = resultList.Count > 0;
                }

            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Can't Do Migration Account : " + ex.Message, LogLevel.Warning);
            }

            return bRes;
        }

        /// <summary>
        /// Get setting for sec account setting
        /// </summary>
        /// <param name="sessionAuthToken">Session Authentication Token</param>
        /// <param name="businessUnitId">The Business Unit Id</param>
        /// <param name="userId">The user Id</param>
        /// <param name="parameter">The parameter to get.</param>
        /// <param name="value">The value of the paramter (in/out parameters).</param>
        /// <returns>true if the parameters were retrieved</returns>
        public bool GetSECParameters(string sessionAuthToken, string businessUnitId, string userId, 
                                            ref string parameter, 
                                            ref string value )
        {
            // Stays false unless the native call returns exactly 1; every exception is logged and
            // swallowed.
            bool bRes = false;

            try
            {
                int useProxy;
                string strTemp;
                WorkContext.Instance.ContextSettings.TryGetValue("OLUseProxy", out strTemp);
                int.TryParse(strTemp, out useProxy);
                uint proxyPort;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPort", out strTemp);
                uint.TryParse(strTemp, out proxyPort);
                string proxyAddress;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyAddress", out proxyAddress);
                string proxyLogin;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyLogin", out proxyLogin);
                string proxyPwd;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPwd", out proxyPwd);

                IntPtr handle = OLCoreMapper.OpenChannelNoUser(WorkContext.Instance.ContextSettings["OLServerURL"],
                                                                            useProxy,
                                                                            proxyAddress,
                                                                            proxyPort,
                                                                            proxyLogin,
                                                                            proxyPwd);
                // The incoming parameter and value are not sent to the service; the ref arguments
                // only receive results.
                if (handle != IntPtr.Zero)
                {
                    // Each buffer holds up to 4096 characters, and its capacity is passed
                    // alongside it so the native side knows how much it may write.
                    System.Text.StringBuilder param = new System.Text.StringBuilder(4096);
                    System.Text.StringBuilder val = new System.Text.StringBuilder(4096);
                    UInt32 bRet = OLCoreMapper.GetParameters(handle,sessionAuthToken, businessUnitId, userId, param,param.Capacity, val,  val.Capacity);

                    // The ref arguments are replaced only on success; on failure the caller keeps
                    // whatever values it passed in.
                    if (bRet == 1)
                    {
                        parameter = param.ToString();
                        value = val.ToString();
                        bRes = true;
                    }

                    OLCoreMapper.CloseChannel(handle);
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog("Can't get parameters error : unable to initialize client", LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Can't get parameters error : " + ex.Message, LogLevel.Warning);
            }

            return bRes;
        }

        /// <summary>
        /// Set setting for sec account setting
        /// </summary>
        /// <param name="sessionAuthToken">Session Authentication Token</param>
        /// <param name="businessUnitId">The Business Unit Id</param>
        /// <param name="userId">The user Id</param>
        /// <param name="parameter">The parameter to set.</param>
        /// <param name="failedParam">The parameter that failed to set.</param>
        /// <returns>the result of operation</returns>
        public bool SetSECParameters(string sessionAuthToken, string businessUnitId, string userId, 
                                    string parameter, 
                                    ref string failedParam)
        {
            // Returns true when the native call returns 1; failedParam then receives the text the
            // call wrote, which may name a parameter that was not applied even though the result
            // is true.
            bool bRes = false;

            try
            {
                int useProxy;
                string strTemp;
                WorkContext.Instance.ContextSettings.TryGetValue("OLUseProxy", out strTemp);
                int.TryParse(strTemp, out useProxy);
                uint proxyPort;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPort", out strTemp);
                uint.TryParse(strTemp, out proxyPort);
                string proxyAddress;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyAddress", out proxyAddress);
                string proxyLogin;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyLogin", out proxyLogin);
                string proxyPwd;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPwd", out proxyPwd);

                IntPtr handle = OLCoreMapper.OpenChannelNoUser(WorkContext.Instance.ContextSettings["OLServerURL"],
                                                                            useProxy,
                                                                            proxyAddress,
                                                                            proxyPort,
                                                                            proxyLogin,
                                                                            proxyPwd);
                if (handle != IntPtr.Zero)
                {
                    // The 4096-character buffer and its capacity are passed so the native call can
                    // report which parameter failed.
                    System.Text.StringBuilder failedparam = new System.Text.StringBuilder(4096);

                    UInt32 bRet = OLCoreMapper.SetParameters(handle, sessionAuthToken, businessUnitId, userId,  parameter, failedparam, failedparam.Capacity);

                    // failedParam is only overwritten on success; on failure the caller's original
                    // string stays.
                    if (bRet == 1)
                    {
                        failedParam = failedparam.ToString();
                        bRes = true;
                    }

                    OLCoreMapper.CloseChannel(handle);
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog("Can't set parameters error : unable to initialize client", LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Can't set parameters error : " + ex.Message, LogLevel.Warning);
            }

            return bRes;
        }

        /// <summary>
        /// Perform migration(blocking).
        /// </summary>
        /// <param name="accountSettings">Migration parameter's.</param>
        /// <param name="oldMachineAuth">The old machine authentication.</param>
        public void LaunchMigration(OLAccountSettings accountSettings, string oldMachineAuth)
        {
            // The mapper lives outside the try so the finally block can close its channel after a
            // thrown failure as well.
            var olCloudMapper = new OLCoreMapper();

            try
            {
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];

                // The plain InitializeChannel variant is used, with login and password from
                // settings and whatever machine token the shared account held before.
                olCloudMapper.InitializeChannel(currentAccount, ref enumStatus);
                var memberauth = olCloudMapper.GetMemberAuth();
                // An empty member token does not clear the stored one; the account keeps any
                // earlier member token, which is then used to request the new machine token.
                if (!string.IsNullOrEmpty(memberauth))
                    currentAccount.MemberAuth = memberauth;

                var newMachineAuth = string.Empty;
                // Without a new token the migration stops here, before the OLMachineID setting is
                // touched.
                if (!olCloudMapper.CreateMachineAuthEx(currentAccount.MemberAuth, accountSettings.servicetag, ref newMachineAuth))
                    throw new Exception("Unable to create the new machine authentication");

                // The chained assignment writes the new token to the settings store and the shared
                // account in one step. From here on the settings hold the new token even if the
                // steps below throw.
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"] = newMachineAuth;

                // If the server is not ready the method throws after the settings already hold the
                // new token.
                if (olCloudMapper.ServerIsReady())
                {
                    olCloudMapper.MigrateLicense(accountSettings.servicetag, currentAccount.CurrentMachineAuth, oldMachineAuth, accountSettings.licensekey);
                }
                else
                {
                    throw new Exception("Server is unavailble");
                }
            }
            catch (Exception ex)
            {
                // Logged, then rethrown: this method returns nothing, so the exception is how the
                // caller learns that the migration did not complete.
                WorkContext.Instance.LogMgr.WriteLog("Can't Do Migration Account : " + ex.Message, LogLevel.Warning);
                // Rethrown with a bare throw, so the original stack trace is kept; the finally
                // block then closes the channel.
                throw;
            }
            finally
            {
                olCloudMapper.CloseChannel();
            }
        }

        /// <summary>
        /// Perform migration(blocking).
        /// </summary>
        /// <param name="accountSettings">Migration parameter's.</param>
        /// <param name="machineListToMigrate">list of machines to migrate</param>
        ///
        public bool LaunchMigration(OLAccountSettings accountSettings, List<OLMachine> machineListToMigrate)
        {
            // Returns false unless every step succeeds and the machine list is not empty;
            // exceptions are logged and swallowed.
            bool bRes = false;
            // Logged at Verbose level with the new machine's service tag and license key.
            WorkContext.Instance.LogMgr.WriteLog(string.Format(CultureInfo.InvariantCulture,
                   "migration Account launched ! : new machine S: {0} - K: {1}",
                   accountSettings.servicetag, accountSettings.licensekey), LogLevel.Verbose);

            try
            {
                var olCloudMapper = new OLCoreMapper();

                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];

                olCloudMapper.InitializeChannel(currentAccount, ref enumStatus);
                var memberauth = olCloudMapper.GetMemberAuth();
                // Without a member token nothing else is attempted and an error is logged; the
                // result stays false.
                if (!string.IsNullOrEmpty(memberauth))
                {
                    currentAccount.MemberAuth = memberauth;
                    var newMachineAuth = string.Empty;
                    if (olCloudMapper.CreateMachineAuthEx(currentAccount.MemberAuth, accountSettings.servicetag, ref newMachineAuth))
                    {
                        // As in the other overload, the new token is written both to the
                        // OLMachineID setting and to the shared account before any machine is
                        // migrated.
                        currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"] = newMachineAuth;

                        // If the server is not ready the result silently stays false, with no log
                        // entry.
                        if (olCloudMapper.ServerIsReady())
                        {
                            // The result starts true only for a non-empty list, so an empty list
                            // returns false. Every machine is attempted even after a failure.
                            // Example: three machines returning true, false, true give false, with
                            // all three tried and logged.
                            bRes = machineListToMigrate.Count > 0;
                            foreach (var oldmachine in machineListToMigrate)
                            {
                                // Each old machine's name and license code are logged before its
                                // migration call.
                                WorkContext.Instance.LogMgr.WriteLog(string.Format(CultureInfo.InvariantCulture,
                                    "Migrate machine N: {0} - K: {1} ", oldmachine.Name, oldmachine.LicenseCode), LogLevel.Information);

                                // One failed machine makes the whole result false.
                                var migrated = olCloudMapper.MigrateLicense(accountSettings.servicetag, currentAccount.CurrentMachineAuth,
                                                                    oldmachine.MachineAuth, accountSettings.licensekey);
                                bRes &= migrated;

                                // The status of each machine is logged right after its call, so
                                // the log shows which machine failed.
                                WorkContext.Instance.LogMgr.WriteLog(string.Format(CultureInfo.InvariantCulture,
                                    "    ==> Migration status: {0} ", migrated), LogLevel.Information);
                            }
                        }
                    }
                    else
                    {
                        WorkContext.Instance.LogMgr.WriteLog("Can't do migration account no machine authentication detected !", LogLevel.Error);
                    }
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog("Can't do migration account no member authentication detected !", LogLevel.Error);
                }

                olCloudMapper.CloseChannel();
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("can't do migration Account : " + ex.Message, LogLevel.Warning);
            }
            return bRes;
        }

        /// <summary>
        /// Set machine plan
        /// </summary>
        /// <param name="servicetag">The Service Tag for the machine</param>
        /// <param name="sku">Sku of the plan to apply</param>
        /// <param name="license">Machine Key 1 of the license to apply</param>
        /// <param name="activation">Key 1 of the activation, or use 0 for immediate activation</param>
        /// <param name="upgrade">True= Prorated upgrade, false = buy</param>
        /// <param name="autoextend">True = autoextend</param>
        /// <returns>return the succed status result</returns>
        public bool SetMachinePlan(string servicetag, string sku, string license, string activation, bool upgrade, bool autoextend)
        {
            // All arguments are logged at Warning level before any work, whatever the outcome.
            WorkContext.Instance.LogMgr.WriteLog(string.Format(CultureInfo.InvariantCulture,
                                                "Set machine plan tag: {0} sku: {1} license: {2} activation: {3} upgrade: {4} autoextend: {5}",
                                                servicetag, sku, license, activation, upgrade, autoextend), LogLevel.Warning);

            // Left unassigned here: the catch always rethrows, so the return is reached only after
            // the try assigned it.
            bool bRet;

            try
            {

                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];

                // Unlike most methods here, the machine token is taken from settings only when the
                // account has none, so a token already held by the shared account is kept.
                if (string.IsNullOrEmpty(currentAccount.CurrentMachineAuth))
                    currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                // The Ex channel variant is used here; the plan call then runs on that
                // authenticated channel.
                olPortalMapper.InitializeChannelEx(currentAccount, ref enumStatus);
                bRet = olPortalMapper.SetMachinePlanWrapper(servicetag, sku, license, activation, upgrade, autoextend);

                if(!bRet)
                    WorkContext.Instance.LogMgr.WriteLog("set machine plan failed ! ", LogLevel.Information);

                olPortalMapper.CloseChannel();
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Can't set machine plan : " + ex.Message, LogLevel.Warning);
                // Failures are logged and rethrown, so this method never returns false because of
                // an exception.
                throw;
            }

            return bRet;
        }

        /// <summary>
        /// Refresh Member Info
        /// </summary>
        [Obsolete("use  RefreshCurrentAccountInfoExtended instead ", true)]
        public void RefreshCurrentAccountInfo()
        {
            // Marked obsolete with error set to true, so any call to it fails to compile; the
            // extended method below is the usable path.
            try
            {
                OLBackupServiceManager olSvcMgr = new OLBackupServiceManager();
                if (olSvcMgr.ServiceState != enumOnlineBackupServiceState.Started)
                {
                    // The warning is written only when StartService reports success yet the state
                    // is still not Started; a false StartService result is not logged.
                    if (olSvcMgr.StartService() && olSvcMgr.ServiceState != enumOnlineBackupServiceState.Started)
                        WorkContext.Instance.LogMgr.WriteLog("Can't get all member info service is not started", LogLevel.Warning);
                }

                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                olPortalMapper.InitializeChannelEx(currentAccount, ref enumStatus);

                bool refreshDone = olPortalMapper.RefreshMemberInfo(currentAccount);
                olPortalMapper.CloseChannel();

                // When the online refresh fails, the offline member data is loaded into the shared
                // account and IsOnLineInformation is set to false.
                if (!refreshDone)
                {
                    // can't refresh because no network or something , take a saved result 
                    WorkContext.Instance.LogMgr.WriteLog("Loading off line information", LogLevel.Information);
                    currentAccount.LoadOffLineMemberBucketInformation();
                    currentAccount.IsOnLineInformation = false;
                }
                else
                {
                    currentAccount.IsOnLineInformation = true;
                }


            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Can't get member info : " + ex.Message, LogLevel.Warning);
            }

        }

        /// <summary>
        /// Refresh Member Info
        /// </summary>
        /// <param name="doForce">Force retrieving account info ignoring cache</param>
        public void RefreshCurrentAccountInfoExtended(bool doForce = false)
        {
            // All failures, including a failed service start and channel errors, are logged and
            // swallowed; the shared account may then be only partly updated.
            try
            {
                // Starts true so that the cache path, which makes no online call, counts as a
                // successful refresh.
                var refreshDone = true;
                if (currentAccount == null)
                    currentAccount = new OLAccount();

                // The shared account is rewritten from settings first; on the cache path its
                // member data then comes from CopyData.
                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                // A separate account object receives the cached data, so the shared account is
                // only changed if the cache is actually chosen.
                var oldAccount = new OLAccount();

                // first load data from cache
                // if it failed, retrieving online data is forced
                doForce = !oldAccount.LoadOffLineMemberBucketInformation() ? true : doForce;

                // The cache is fresh while now is within OLCacheTime seconds of the last update.
                // Example: last update 10:00:00 with 30 s; at 10:00:20 the gap is 20 s, so the
                // cache is used; at 10:00:40 the gap is 40 s, so the data is fetched online.
                var time = DateTime.Now;
                // Starts equal to doForce; this only matters when doForce is false. If anything in
                // the try throws, useCache stays false and the data is fetched online.
                var useCache = doForce;
                if (!doForce)
                {
                    try
                    {
                        // When there is no stored update time, time stays at now, the gap is 0
                        // seconds, and the cache is treated as fresh.
                        if (oldAccount.LastUpdateInformation.HasValue)
                            time = oldAccount.LastUpdateInformation.Value;

                        var cacheTime = GetOfflineCacheTime();
                        // The gap is negative for past timestamps; Math.Abs makes a future
                        // timestamp count too. For example, a stamp 10 seconds ahead with a
                        // 30-second window gives 10 ≤ 30, so the cache is used.
                        var diffTime = (time - DateTime.Now).TotalSeconds;

                        useCache = Math.Abs(diffTime) <= cacheTime;
                    }
                    //We catch and do nothing since it's better to let the user know there's an error from the direct call to GetMemberInfoEx()in RefreshMemberInfoEx()
                    catch
                    {
                    }
                }

                // Both conditions are needed because useCache was preset from doForce; a forced
                // refresh always takes the online path.
                if (!doForce && useCache)
                {
                    // The cached account receives the same settings-derived URL, login, password
                    // and token as the shared account before the copy.
                    oldAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                    oldAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                    oldAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
                    oldAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                    WorkContext.Instance.LogMgr.WriteLog("Getting information in cache : " + time.ToString(CultureInfo.InvariantCulture), LogLevel.Verbose);

                    // copy requested member information info in new Account
                    currentAccount.CopyData(oldAccount);
                }
                else
                {
                    // The backup service is started if needed, but the online refresh is attempted
                    // even when the service still does not report Started.
                    OLBackupServiceManager olSvcMgr = new OLBackupServiceManager();
                    if (olSvcMgr.ServiceState != enumOnlineBackupServiceState.Started)
                    {
                        if (olSvcMgr.StartService() && olSvcMgr.ServiceState != enumOnlineBackupServiceState.Started)
                            WorkContext.Instance.LogMgr.WriteLog("Can't get all member info service is not started", LogLevel.Warning);
                    }

                    OLCoreMapper olPortalMapper = new OLCoreMapper();
                    UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                    // The online path refreshes the shared account directly rather than the cached
                    // copy.
                    olPortalMapper.InitializeChannelEx(currentAccount, ref enumStatus);

                    //call this to include into cache
                    refreshDone = olPortalMapper.RefreshMemberInfoEx(currentAccount);

                    olPortalMapper.CloseChannel();
                }

                // A failed online refresh falls back to the offline data. On the cache path
                // refreshDone is still true, so IsOnLineInformation is set to true even though the
                // data came from the cache.
                if (!refreshDone)
                {
                    // can't refresh because no network or something , take a saved result 
                    WorkContext.Instance.LogMgr.WriteLog("Loading off line information", LogLevel.Information);
                    currentAccount.LoadOffLineMemberBucketInformation();
                    currentAccount.IsOnLineInformation = false;
                }
                else
                {
                    currentAccount.IsOnLineInformation = true;
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Can't get member (extended) info : " + ex.Message, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Do sec cancelation
        /// </summary>
        /// <param name="account">account</param>
        /// <param name="accountSettings">additionnal information about account</param>
        /// <returns>succed</returns>
        public bool DoCancel(OLAccount account, OLAccountSettings accountSettings)
        {
            // Returns false when there are no cancellation reasons or on any exception, which is
            // logged and swallowed.
            bool bRes = false;
            try
            {
                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                // The channel uses the settings credentials, while the cancellation itself names
                // the login of the account argument.
                olPortalMapper.InitializeChannel(currentAccount, ref enumStatus);
                List<OLCancelationItem> list;
                // The reason list is requested in the settings' language, or in en-US when the
                // language is null or empty.
                olPortalMapper.GetCancellationReasons(!string.IsNullOrEmpty(accountSettings.language)? accountSettings.language: "en-US", out list);
                if (list.Count > 0)
                {
                    // The first reason in the list is always used, and false is passed as the last
                    // argument of CancelAccount.
                    bRes = olPortalMapper.CancelAccount(account.Login, accountSettings.servicetag, list[0], false);
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog("can't do cancel no cancelation item found !", LogLevel.Information);
                }
                olPortalMapper.CloseChannel();
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Can't do Cancel : " + ex.Message, LogLevel.Warning);
            }
            return bRes;
        }

        /// <summary>
        /// Tell us if the server is ready to recieve requests else false
        /// </summary>
        /// <returns>Can we use the server</returns>
        public bool ServerIsReadyToUse()
        {
            // Returns false on any exception; the result otherwise comes from the server readiness
            // check alone.
            bool bRes = false;
            try
            {
                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                olPortalMapper.InitializeChannelEx(currentAccount, ref enumStatus);
                // The active machine is set to the shared account's token before the server
                // readiness is asked.
                olPortalMapper.SetActiveMachine(currentAccount.CurrentMachineAuth);
                bRes = olPortalMapper.ServerIsReady();
                olPortalMapper.CloseChannel();
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Can't get server information : " + ex.Message, LogLevel.Warning);
            }

            return bRes;
        }

        /// <summary>
        /// Delete one file on OLA
        /// </summary>
        /// <param name="targetDeleteFile">File Version to delete</param>
        /// <returns>Result of delete</returns>
        public bool StartDeleteFile(IFileVersion targetDeleteFile)
        {
            // Has no try/catch: exceptions from the settings indexer or the mapper propagate to
            // the caller. No progress or end notification is raised for a single file.
            bool bRes = false;

            // The shared error list is created once and then cleared on each later call, so it
            // never keeps failures from an earlier run.
            if (errorDeleteList == null)
                errorDeleteList = new List<IFile>();
            else
                errorDeleteList.Clear();

            OLCoreMapper olCloudMapper = new OLCoreMapper();
            UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

            if (currentAccount == null)
                currentAccount = new OLAccount();

            currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
            currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
            currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
            currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

            olCloudMapper.InitializeChannel(currentAccount, ref enumStatus);

            // If the channel is not usable nothing is attempted and the result is false, with no
            // log entry.
            if (olCloudMapper.ChannelIsOk())
            {
                if (olCloudMapper.SetActiveMachine(currentAccount.CurrentMachineAuth))
                {
                    int reasonCode = 0;

                    // Only versions whose file is an OLFile are deleted, because the delete needs
                    // its archive code; any other file leaves the result false.
                    var file = targetDeleteFile.File as OLFile;
                    if (file != null)
                    {
                        // The server identifies the file by machine, volume, parent folder and
                        // file id together with the archive code.
                        bRes = olCloudMapper.DeleteServerFileWrapper(targetDeleteFile.File.Machine.Id, targetDeleteFile.File.Volume.Id,
                                                                        targetDeleteFile.File.ParentFolder.Id, targetDeleteFile.File.Id, file.archiveCode ,ref reasonCode);
                    }
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog(" Unable to set active machine  ", LogLevel.Warning);
                }

            }
            // The channel is closed after both the success and the failure branches.
            olCloudMapper.CloseChannel();
            return bRes;
        }

        /// <summary>
        /// Start delete all file backup in list
        /// </summary>
        /// <param name="targetDeleteList">target where a list of file are stored</param>
        /// <returns>Result of the Delete</returns>
        public bool StartDeleteFileCollection(List<IFileVersion> targetDeleteList)
        {
            // Returns true only when the list is non-empty and every item was deleted without
            // error. No exception handling: failures inside the loop propagate to the caller.
            bool bRes = false;

            // Both shared error lists are reset so that an end notification never includes
            // failures from an earlier run.
            if (errorDeleteFileAndFolderList == null)
                errorDeleteFileAndFolderList = new List<object>();
            else
                errorDeleteFileAndFolderList.Clear();

            if (errorDeleteList == null)
                errorDeleteList = new List<IFile>();
            else
                errorDeleteList.Clear();

            OLCoreMapper olCloudMapper = new OLCoreMapper();
            UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

            if (currentAccount == null)
                currentAccount = new OLAccount();

            currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
            currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
            currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
            currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

            olCloudMapper.InitializeChannel(currentAccount, ref enumStatus);

            if (olCloudMapper.ChannelIsOk())
            {
                // If setting the active machine fails, the method returns false with no end
                // notification, unlike a bad channel, which does raise one.
                if (olCloudMapper.SetActiveMachine(currentAccount.CurrentMachineAuth))
                {
                    int nbTotalFile = targetDeleteList.Count();
                    int nbDeleteFile = 0;

                    // An empty list sends no notifications and returns false.
                    if (nbTotalFile > 0)
                    {
                        foreach (IFileVersion item in targetDeleteList)
                        {
                            // Counting before the delete makes the last item report 100 percent.
                            nbDeleteFile++; //for notify event
                            int reasonCode = 0;
                            var file = item.File as OLFile;
                            // Items whose file is not an OLFile are skipped without being recorded
                            // as errors, but they still count towards progress.
                            if (file != null)
                            {
                                if (!olCloudMapper.DeleteServerFileWrapper(item.File.Machine.Id, item.File.Volume.Id,
                                                                        item.File.ParentFolder.Id, item.File.Id, file.archiveCode, ref reasonCode))
                                    errorDeleteList.Add(item.File);
                            }
                            // Example with four items: the percentages reported are 25, 50, 75 and
                            // 100.
                            NotifyDeleteProgression(nbTotalFile, nbDeleteFile, item.File.Name);
                            // A one-second pause follows every item, blocking the calling thread;
                            // ten items take at least ten seconds.
                            System.Threading.Thread.Sleep(1000);
                        }

                        if (errorDeleteList != null && errorDeleteList.Count > 0)
                        {
                            // On failure the handlers get a new List<object> holding the failed
                            // files, separate from the field that the next run clears.
                            NotifyDeleteEnd(new List<object>(errorDeleteList), DeleteReasonCodeError.Error_DeleteFiles);
                        }
                        else
                        {
                            bRes = true;
                            // On success the handlers receive the shared list, which is empty at
                            // this point because it was cleared at the start.
                            NotifyDeleteEnd(errorDeleteFileAndFolderList, DeleteReasonCodeError.Success);
                        }
                    }
                }

            }
            else
            {
                // A failed channel is reported with the generic Error code and the empty list.
                NotifyDeleteEnd(errorDeleteFileAndFolderList, DeleteReasonCodeError.Error);
            }

            olCloudMapper.CloseChannel();
            return bRes;
        }

        /// <summary>
        /// Start delete all file backup and folder backup in list
        /// </summary>
        /// <param name="targetDeleteList">target where a list of file and unique Id to delete are stored</param>
        /// <returns>Result of the Delete</returns>
        public bool StartDeleteFileAndFolderCollection(List<object> targetDeleteList)
        {
            // Unlike the file-only method, failures here are kept in a single mixed list of files,
            // folders and unrecognised items.
            bool bRes = false;

            if (errorDeleteFileAndFolderList == null)
                errorDeleteFileAndFolderList = new List<object>();
            else
                errorDeleteFileAndFolderList.Clear();

            OLCoreMapper olCloudMapper = new OLCoreMapper();
            UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

            if (currentAccount == null)
                currentAccount = new OLAccount();

            currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
            currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
            currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
            currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

            olCloudMapper.InitializeChannel(currentAccount, ref enumStatus);

            if (olCloudMapper.ChannelIsOk())
            {
                if (olCloudMapper.SetActiveMachine(currentAccount.CurrentMachineAuth))
                {
                    int nbTotalFile = targetDeleteList.Count();
                    int nbDeleteFile = 0;

                    if (nbTotalFile > 0)
                    {
                        foreach (object item in targetDeleteList)
                        {
                            nbDeleteFile++; //for notify event

                            // Type tests run in this order, so an object that is both a file
                            // version and a folder is handled as a file version.
                            if (item is IFileVersion)
                            {
                                IFileVersion versionItem = item as IFileVersion;
                                OLFile olFile = versionItem.File as OLFile;
                                UInt64 archiveCode = 0;
                                // A file version that is not an OLFile is still sent for deletion,
                                // with archive code 0.
                                if (olFile != null) { archiveCode = olFile.archiveCode; }

                                int reasonCode = 0;
                                if (!olCloudMapper.DeleteServerFileWrapper(versionItem.File.Machine.Id, versionItem.File.Volume.Id,
                                                                        versionItem.File.ParentFolder.Id, versionItem.File.Id, archiveCode, ref reasonCode))
                                    errorDeleteFileAndFolderList.Add(versionItem.File);
                                NotifyDeleteProgression(nbTotalFile, nbDeleteFile, versionItem.File.Name);

                                System.Threading.Thread.Sleep(1000);
                            }
                            else if (item is IFolder)
                            {
                                IFolder folderItem = item as IFolder;
                                int reasonCode = 0;
                                // Folders are deleted by machine, volume and folder id; no parent
                                // id is sent.
                                if (!olCloudMapper.DeleteServerFolderWrapper(folderItem.Machine.Id, folderItem.Volume.Id,
                                                                             folderItem.Id, ref reasonCode))
                                    errorDeleteFileAndFolderList.Add(folderItem);
                                NotifyDeleteProgression(nbTotalFile, nbDeleteFile, folderItem.Name);

                                System.Threading.Thread.Sleep(1000);
                            }
                            else
                            {
                                // Items that are neither a file version nor a folder are recorded
                                // as failures without a progress notification or pause.
                                errorDeleteFileAndFolderList.Add(item);
                            }
                        }

                        if (errorDeleteFileAndFolderList != null && errorDeleteFileAndFolderList.Count > 0)
                        {
                            // Handlers receive the shared field itself, so its contents are
                            // cleared by the next delete run on this manager.
                            NotifyDeleteEnd(errorDeleteFileAndFolderList, DeleteReasonCodeError.Error_DeleteFiles);
                        }
                        else
                        {
                            bRes = true;
                            NotifyDeleteEnd(errorDeleteFileAndFolderList, DeleteReasonCodeError.Success);
                        }
                    }
                }

            }
            else
            {
                // A failed channel reports the generic Error code with the empty list.
                NotifyDeleteEnd(errorDeleteFileAndFolderList, DeleteReasonCodeError.Error);
            }

            olCloudMapper.CloseChannel();
            return bRes;

        }

        /// <summary>
        /// Update account information
        /// </summary>
        /// <param name="settings">Settings contain all paramaters for account information</param>
        /// <returns>reuslt of the update</returns>
        public bool UpdateAccountInformation(OLAccountSettings settings)
        {
            // Returns false on failure; exceptions are logged and swallowed.
            bool bRet = false;

            try
            {
                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                olPortalMapper.InitializeChannel(currentAccount, ref enumStatus);

                bRet = olPortalMapper.UpdateAccountInfo(settings);

                // The channel is closed before the result is logged.
                olPortalMapper.CloseChannel();
                if (!bRet)
                {
                    WorkContext.Instance.LogMgr.WriteLog(" Update Account Info failed! ", LogLevel.Information);
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog(" Unable update account information  " + ex.Message, LogLevel.Warning);
            }

            return bRet;
        }

        /// <summary>
        /// Update account information
        /// </summary>
        /// <param name="account">Current account</param>
        /// <param name="settings">Settings contain all paramaters for account information</param>
        /// <returns>Result of retrieve account information</returns>
        public bool GetAccountInformation(OLAccount account, ref OLAccountSettings settings)
        {
            // Returns the result of the account lookup; exceptions are logged and swallowed.
            bool bRet = false;

            try
            {
                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                // Login and password come from the caller's account, not from settings, and remain
                // on the shared account afterwards; a CurrentAccount read only replaces them when
                // the matching setting keys exist.
                currentAccount.Login = account.Login;
                currentAccount.PassWord = account.PassWord;
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                olPortalMapper.InitializeChannel(currentAccount, ref enumStatus);
                // The settings object is passed by ref and filled by the mapper.
                bRet = olPortalMapper.GetAccountInfo(ref settings);

                if (!bRet)
                {
                    WorkContext.Instance.LogMgr.WriteLog(" Get Account Info failed! ", LogLevel.Information);
                }

                olPortalMapper.CloseChannel();
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog(" Unable get account information  " + ex.Message, LogLevel.Warning);
            }

            return bRet;
        }

        /// <summary>
        /// Update member information
        /// </summary>
        /// <param name="account">Current account</param>
        /// <param name="settings">Settings contain all paramaters for account information</param>
        /// <returns>Result of the update</returns>
        public bool UpdateMemberInformation(OLAccount account, OLAccountSettings settings)
        {
            // The channel is opened with the settings credentials, while the account argument
            // supplies the data to update.
            bool bRet = false;

            try
            {
                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                olPortalMapper.InitializeChannel(currentAccount, ref enumStatus);

                bRet = olPortalMapper.UpdateUserInfo(account, settings);
                if (!bRet)
                {
                    WorkContext.Instance.LogMgr.WriteLog(" Update Member Information Info failed! ", LogLevel.Information);
                }

                olPortalMapper.CloseChannel();
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog(" Unable update member information  " + ex.Message, LogLevel.Warning);
            }

            return bRet;
        }

        /// <summary>
        /// Update member information
        /// </summary>
        /// <param name="account">Current account</param>
        /// <param name="settings">Settings contain all paramaters for account information</param>
        /// <returns>Result of retrieve member imformation</returns>
        public bool GetMemberInformation(ref OLAccount account, ref OLAccountSettings settings)
        {
            // Like GetAccountInformation, the channel is opened with the caller's login and
            // password, which are then stored on the shared account.
            bool bRet = false;

            try
            {
                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = account.Login;
                currentAccount.PassWord = account.PassWord;
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                olPortalMapper.InitializeChannel(currentAccount, ref enumStatus);

                // Both arguments are passed by ref, so the mapper may fill the caller's account
                // and settings objects, or replace them.
                bRet = olPortalMapper.GetUserInfo(ref account, ref settings);
                if (!bRet)
                {
                    WorkContext.Instance.LogMgr.WriteLog(" Get Member Information Info failed! ", LogLevel.Information);
                }
                olPortalMapper.CloseChannel();
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog(" Unable get member information  " + ex.Message, LogLevel.Warning);
            }

            return bRet;
        }

        /// <summary>
        /// Update account information extended (SEC)
        /// </summary>
        /// <param name="account">Current account</param>
        /// <param name="settings">Settings contain all paramaters for account information</param>
        /// <returns>Result of retrieve account information</returns>
        public bool GetAccountInformationEx(ref OLAccount account, ref OLAccountSettings settings)
        {
            // The direction is the reverse of GetMemberInformation: the settings credentials and
            // machine token are copied into the caller's account before the lookup.
            bool bRet = false;

            try
            {
                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                // These copies make the account argument match the shared account before
                // GetUserInfo fills it.
                account.Login = currentAccount.Login;
                account.PassWord = currentAccount.PassWord;
                account.ServerURL = currentAccount.ServerURL;
                account.CurrentMachineAuth = currentAccount.CurrentMachineAuth;
                olPortalMapper.InitializeChannel(currentAccount, ref enumStatus);

                bRet = olPortalMapper.GetUserInfo(ref account, ref settings);
                if (!bRet)
                {
                    WorkContext.Instance.LogMgr.WriteLog(" Get Account Information (surcharged) failed! ", LogLevel.Information);
                }
                olPortalMapper.CloseChannel();
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog(" Unable get member information  " + ex.Message, LogLevel.Warning);
            }

            return bRet;
        }

        /// <summary>
        /// Update all user information
        /// </summary>
        /// <param name="account">Current account</param>
        /// <param name="settings">Settings contain all paramaters for account information</param>
        /// <returns>Result of the update</returns>
        public bool UpdateAllUserInformation(OLAccount account, OLAccountSettings settings)
        {
            // If the server is not ready, nothing is updated, nothing is logged, and the result is
            // false.
            bool bRet = false;

            try
            {
                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                olPortalMapper.InitializeChannel(currentAccount, ref enumStatus);

                if (olPortalMapper.ServerIsReady())
                {
                    // The account update runs first; a failure here is only logged.
                    bRet = olPortalMapper.UpdateAccountInfo(settings);
                    if (!bRet)
                    {
                        WorkContext.Instance.LogMgr.WriteLog(" Update Account Info failed! ", LogLevel.Information);
                    }

                    // This overwrites the first result, so the method returns only the user
                    // update's outcome. Example: a failed account update followed by a successful
                    // user update returns true.
                    bRet = olPortalMapper.UpdateUserInfo(account, settings);
                    if (!bRet)
                    {
                        WorkContext.Instance.LogMgr.WriteLog(" Update User Info Info failed! ", LogLevel.Information);
                    }

                }

                olPortalMapper.CloseChannel();
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog(" Unable update all user information  " + ex.Message, LogLevel.Warning);
            }

            return bRet;

        }

        /// <summary>
        /// Get As much as possible user information
        /// </summary>
        /// <param name="account">Current account</param>
        /// <param name="settings">Settings contain all paramaters for account information</param>
        /// <returns>Result of the get</returns>
        public bool GetAllUserInformation(ref OLAccount account, ref OLAccountSettings settings)
        {
            // Runs two lookups, each with its own channel; each one logs and swallows its own
            // exceptions.
            bool  bRet = false;

            try
            {
                // The account argument is passed by value here; only the second call can replace
                // the caller's reference.
                bRet = GetAccountInformation(account, ref settings);
                if (!bRet)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Get Account Information failed! ", LogLevel.Information);
                }

                // This overwrites the first result, so a failed account lookup followed by a
                // successful member lookup still returns true.
                bRet = GetMemberInformation(ref account, ref settings);
                if (!bRet)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Get Member Information failed! ", LogLevel.Information);
                }

            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog(" Unable update all user information  " + ex.Message, LogLevel.Warning);
            }

            return bRet;

        }

        /// <summary>
        /// Update machine list
        /// </summary>
        /// <param name="currentMachineList">List to update</param>
        /// <returns>Result of the update</returns>
        public bool UpdateMachineList(ref List<OLMachine> currentMachineList)
        {
            // The machine list is passed by ref, so the mapper may update it in place or replace
            // the caller's list.
            bool bRet = false;

            try
            {
                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                olPortalMapper.InitializeChannel(currentAccount, ref enumStatus);

                bRet = olPortalMapper.UpdateMachineList(ref currentMachineList);
                if (!bRet)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Update Machine List failed! ", LogLevel.Information);
                }
                olPortalMapper.CloseChannel();

            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog(" Update Machine List failed  " + ex.Message, LogLevel.Warning);
            }

            return bRet;
        }

        /// <summary>
        /// Update user information
        /// </summary>
        /// <param name="account">Current account</param>
        /// <param name="settings">Current setting</param>
        /// <returns>Result of the update</returns>
        public bool UpdateUserInformation(OLAccount account, OLAccountSettings settings)
        {
            bool bRet = false;

            try
            {
                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                olPortalMapper.InitializeChannel(currentAccount, ref enumStatus);

                // If the server is not ready, nothing is sent and the result stays false, with no
                // log entry.
                if (olPortalMapper.ServerIsReady())
                {
                    bRet = olPortalMapper.UpdateUserInfo(account, settings);
                    if (!bRet)
                    {
                        WorkContext.Instance.LogMgr.WriteLog("Update User Info failed! ", LogLevel.Information);
                    }

                }

                olPortalMapper.CloseChannel();
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog(" Update Machine List failed  " + ex.Message, LogLevel.Warning);
            }

            return bRet;

        }

        /// <summary>
        /// change license key 
        /// </summary>
        /// <param name="settings">Current setting for license change</param>
        /// <returns>Result of the update</returns>
        public bool UpdateLicenseKey(OLAccountSettings settings)
        {
            bool bRet = false;

            try
            {
                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                olPortalMapper.InitializeChannel(currentAccount, ref enumStatus);

                // The license key change is attempted only when the server reports ready;
                // otherwise false is returned without a log entry.
                if (olPortalMapper.ServerIsReady())
                {
                    bRet = olPortalMapper.UpdateLicenseKey(settings);
                    if (!bRet)
                    {
                        WorkContext.Instance.LogMgr.WriteLog("Update User Info failed! ", LogLevel.Information);
                    }
                }

                olPortalMapper.CloseChannel();
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog(" Update Machine List failed  " + ex.Message, LogLevel.Warning);
            }

            return bRet;

        }

        /// <summary>
        /// Tell us if the web portal is ready to use
        /// </summary>
        /// <returns>Can we use the web portal</returns>
        public bool WebPortalIsReadyToUse()
        {
            // The Ex channel variant is used; the result comes only from the web portal readiness
            // check.
            bool bRes = false;
            try
            {
                OLCoreMapper olPortalMapper = new OLCoreMapper();
                UserStatusEnum enumStatus = UserStatusEnum.USER_UNKNOWN_STATUS;

                if (currentAccount == null)
                    currentAccount = new OLAccount();

                currentAccount.ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"];
                currentAccount.Login = WorkContext.Instance.ContextSettings["OLLogin"];
                currentAccount.PassWord = WorkContext.Instance.ContextSettings["OLPassword"];
                currentAccount.CurrentMachineAuth = WorkContext.Instance.ContextSettings["OLMachineID"];

                // Settings supply all credentials and the machine token for this check.
                olPortalMapper.InitializeChannelEx(currentAccount, ref enumStatus);
                bRes = olPortalMapper.WebPortalIsReady();
                olPortalMapper.CloseChannel();
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog(" WebPortal Is Ready To Use " + ex.Message, LogLevel.Warning);
            }

            return bRes;
        }

        /// <summary>
        /// Notify we have a Error when we tried to delete files
        /// </summary>
        private void NotifyDeleteEnd(List<object> newErrorDeleteList, DeleteReasonCodeError newErrorCode)
        {
            // Each subscriber is invoked separately from the invocation list. An exception from
            // one handler stops the rest and propagates into the delete method, which has no
            // catch.
            if (OnDeleteEnd != null)
                foreach (var evt in OnDeleteEnd.GetInvocationList())
                {
                    // Handlers of the exact Action type are called directly; any other delegate
                    // goes through DynamicInvoke with the two arguments boxed in an array.
                    var method = evt as Action<List<object>, DeleteReasonCodeError>;
                    if (method != null)
                        method.Invoke(newErrorDeleteList, newErrorCode);
                    else
                        evt.DynamicInvoke(new object[] { newErrorDeleteList, newErrorCode });
                }
        }

        /// <summary>
        /// Notify files transfert progression.
        /// </summary>
        private void NotifyDeleteProgression(int totalfiles, int nbDeleteFile, string currentDeleteFiles)
        {
            if (OnNotifyDeleteFileProgressInfo != null)
            {
                // Integer math truncates, and multiplying first keeps precision: 1 of 3 gives 33,
                // 2 of 3 gives 66, 3 of 3 gives 100. Callers only reach this with a total above
                // zero.
                int percent = nbDeleteFile * 100 / totalfiles;

                // The percent is computed once and shared by every subscriber, which receive it
                // with the name of the item just handled.
                foreach (var evt in OnNotifyDeleteFileProgressInfo.GetInvocationList())
                {
                    var method = evt as Action<int, string>;
                    if (method != null)
                        method.Invoke(percent, currentDeleteFiles);
                    else
                        evt.DynamicInvoke(new object[] { percent, currentDeleteFiles });
                }
            }

        }

        /// <summary>
        /// Get the offline cache timefrom regedit
        /// </summary>
        /// <returns>cache time</returns>
        private int GetOfflineCacheTime()
        {
            // Returns the cache window in seconds. A missing key, an empty value, non-numeric text
            // and 0 all end up as 30; for example "120" gives 120.
            var cacheTime = 0;
            string value;

            // When the text is not a number, TryParse sets cacheTime to 0, which the check below
            // turns into 30.
            if (!WorkContext.Instance.ContextSettings.TryGetValue("OLCacheTime", out value))
                cacheTime = 30;
            else if (!string.IsNullOrEmpty(value))
                int.TryParse(value, out cacheTime);

            // Only zero is replaced. A negative value such as -5 is returned as is, and since an
            // absolute gap is never at most -5, the cache is then never used.
            if (cacheTime == 0)
                cacheTime = 30;

            return cacheTime;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public OLAccountManager() { }

        #endregion
    }
}
