/*
 * Binds the exports of a native backup service library and wraps them in instance methods that
 * share one channel handle, _SocketClient. One of the Initialize methods must open the channel
 * first. Each wrapper that needs it checks for a zero handle, logs and returns an empty or false
 * result, and CloseChannel releases it. A native return of 1 means success. Listing methods copy a
 * native buffer into a managed array, decode integers and int32-length UTF-8 strings with a
 * running offset into machine, volume, folder, file and version objects, then call FreeBuffer.
 * Newer cached .dat files in the OLLocalCachePath folder stand in for server versions as hybrid
 * versions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using STCommonData.CategoryManagement;
using STCommonData.Context;
using STCommonData.BackupManagement;
using System.Linq;
using System.Globalization;

namespace ZaldeNix
{
    /// <summary>
    /// Each instance holds one channel handle that all its wrappers share. The handle's lifetime
    /// runs from an Initialize call, through any number of wrapper calls, to CloseChannel. The
    /// static ShowTrialCloudAccountPopup opens a handle of its own and never touches _SocketClient.
    /// </summary>
    public class OLCoreMapper
    {
        /// <summary>
        /// Takes no channel handle, so the call does not depend on _SocketClient. Cdecl matches the
        /// calling convention declared for every export of the library in this class.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BackupNow();

        /// <summary>
        /// Like BackupNow, it carries no channel argument and returns a raw uint status to whoever
        /// calls it directly.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint CancelBackup();

        /// <summary>
        /// Strings go across as wide UTF-16 pointers because of CharSet.Unicode with LPTStr, and
        /// the check runs without an open channel. sizeReasonString is the character count the
        /// callee is told it may write into reasonString, so passing the builder's Capacity keeps
        /// the two in step.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern uint CheckProxySettings([MarshalAs(UnmanagedType.LPTStr)] string proxyHost, uint proxyPort, [MarshalAs(UnmanagedType.LPTStr)] string username, [MarshalAs(UnmanagedType.LPTStr)] string password, [MarshalAs(UnmanagedType.LPTStr)] string remoteServer, uint remoteServerPort, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder reasonString, int sizeReasonString);

        /// <summary>
        /// The native reason code comes back through the ref argument. The managed CheckUsername
        /// overload below reads both this code and the return value.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern uint CheckUsername(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string username, ref uint reasoncode);

        /// <summary>
        /// Native counterpart of the parameterless CloseChannel method. The two overloads are told
        /// apart by the IntPtr argument, so the call inside the instance method resolves here.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void CloseChannel(IntPtr socketHandle);

        /// <summary>
        /// Takes a channel plus the account fields as wide strings. memberauth and machineAuth are
        /// marked LPStr, so those two output builders are marshalled as narrow 8-bit character
        /// buffers. reasonCode is 64-bit here, unlike the 32-bit reason codes of the other exports.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern uint CreateAccount(IntPtr socket, long appid, [MarshalAs(UnmanagedType.LPTStr)] string customernumber, [MarshalAs(UnmanagedType.LPTStr)] string username, [MarshalAs(UnmanagedType.LPTStr)] string password, [MarshalAs(UnmanagedType.LPTStr)] string emailaddress, [MarshalAs(UnmanagedType.LPTStr)] string country, [MarshalAs(UnmanagedType.LPTStr)] string brand, [MarshalAs(UnmanagedType.LPTStr)] string sku, [MarshalAs(UnmanagedType.LPTStr)] string mod, uint autorenew, [MarshalAs(UnmanagedType.LPTStr)] string language, [MarshalAs(UnmanagedType.LPTStr)] string firstname, [MarshalAs(UnmanagedType.LPTStr)] string lastname, [MarshalAs(UnmanagedType.LPTStr)] string accountname, [MarshalAs(UnmanagedType.LPTStr)] string homenumber, [MarshalAs(UnmanagedType.LPTStr)] string businessphone, [MarshalAs(UnmanagedType.LPTStr)] string cellphone, [MarshalAs(UnmanagedType.LPTStr)] string address1, [MarshalAs(UnmanagedType.LPTStr)] string address2, [MarshalAs(UnmanagedType.LPTStr)] string city, [MarshalAs(UnmanagedType.LPTStr)] string state, [MarshalAs(UnmanagedType.LPTStr)] string postal, [MarshalAs(UnmanagedType.LPTStr)] string lob, [MarshalAs(UnmanagedType.LPTStr)] string servicetag, [MarshalAs(UnmanagedType.LPTStr)] string licensekey, [MarshalAs(UnmanagedType.LPTStr)] string referenceID, [MarshalAs(UnmanagedType.LPStr)] StringBuilder memberauth, [MarshalAs(UnmanagedType.LPStr)] StringBuilder machineAuth, ref ulong reasonCode);

        /// <summary>
        /// All three strings are LPStr. The member auth and service tag are sent narrow, and the
        /// new machine auth comes back narrow into the builder, whose capacity sets the buffer size
        /// handed to native code. The wrapper allocates 4096 characters.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern uint CreateMachineAuth(IntPtr socket, [MarshalAs(UnmanagedType.LPStr)] string memberauth, [MarshalAs(UnmanagedType.LPStr)] string serviceTag, [MarshalAs(UnmanagedType.LPStr)] StringBuilder machineauth);

        /// <summary>
        /// Same marshalling as CreateMachineAuth, bound to the Ex export. The managed
        /// CreateMachineAuthEx overload calls it with the same 4096-character buffer.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern uint CreateMachineAuthEx(IntPtr socket, [MarshalAs(UnmanagedType.LPStr)] string memberauth, [MarshalAs(UnmanagedType.LPStr)] string serviceTag, [MarshalAs(UnmanagedType.LPStr)] StringBuilder machineauth);

        /// <summary>
        /// Releases a buffer returned by the listing exports: loadMachines, loadMachinesEx,
        /// loadVolumes, loadFolderByFolderCode, loadVersion, Search, GetMemberStats and
        /// CancellationReasons. Callers first Marshal.Copy the whole buffer into a managed array,
        /// so freeing it leaves the decoded objects intact.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeBuffer(IntPtr inbuf);

        /// <summary>
        /// Fills the builder with the member auth as a narrow string. The wrappers pass 4096
        /// characters of capacity and compare the return with 1u.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern uint GetMemberAuth(IntPtr socket, [MarshalAs(UnmanagedType.LPStr)] StringBuilder memberauth);

        /// <summary>
        /// Reads a parameter name and value into two caller-supplied builders whose sizes are
        /// passed alongside, keyed by a session token, a business unit and a user.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern uint GetParameters(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string sessionAuthToken, [MarshalAs(UnmanagedType.LPTStr)] string businessUnitId, [MarshalAs(UnmanagedType.LPTStr)] string userId, StringBuilder parameter, int sizeParameter, StringBuilder value, int sizeValue);

        /// <summary>
        /// The bool return uses default marshalling, a 4-byte Win32 BOOL, and the call needs no
        /// channel.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool IsBackinUpNow();

        /// <summary>
        /// Same shape as IsBackinUpNow: no arguments, with a BOOL result read as bool.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool IsAnimate();

        /// <summary>
        /// Returns the channel handle that InitializeChannel stores; a zero IntPtr is the failure
        /// value every wrapper tests for. status is passed by reference as a 4-byte integer for the
        /// native side to set. useProxy is the int flag parsed from the OLUseProxy setting.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenChannel([MarshalAs(UnmanagedType.LPTStr)] string serverURL, [MarshalAs(UnmanagedType.LPTStr)] string userLogin, [MarshalAs(UnmanagedType.LPTStr)] string userPassword, [MarshalAs(UnmanagedType.I4)] ref UserStatusEnum status, int useProxy, [MarshalAs(UnmanagedType.LPTStr)] string proxyHost, uint proxyPort, [MarshalAs(UnmanagedType.LPTStr)] string username, [MarshalAs(UnmanagedType.LPTStr)] string password);

        /// <summary>
        /// Opens a channel from a machine auth instead of a login and password. machineAuth is
        /// narrow (LPStr), while the URL and proxy strings are wide.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenChannelEx([MarshalAs(UnmanagedType.LPTStr)] string serverURL, [MarshalAs(UnmanagedType.LPStr)] string machineAuth, [MarshalAs(UnmanagedType.I4)] ref UserStatusEnum status, int useProxy, [MarshalAs(UnmanagedType.LPTStr)] string proxyHost, uint proxyPort, [MarshalAs(UnmanagedType.LPTStr)] string username, [MarshalAs(UnmanagedType.LPTStr)] string password);

        /// <summary>
        /// Opens a channel with no user credentials. InitializeAnonymousChannel and the static
        /// ShowTrialCloudAccountPopup use it.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenChannelNoUser([MarshalAs(UnmanagedType.LPTStr)] string serverURL, int useProxy, [MarshalAs(UnmanagedType.LPTStr)] string proxyHost, uint proxyPort, [MarshalAs(UnmanagedType.LPTStr)] string username, [MarshalAs(UnmanagedType.LPTStr)] string password);

        /// <summary>
        /// The callback goes to native code as a Cdecl function pointer. The marshaller keeps the
        /// delegate alive only for the duration of the call, so if native code calls it afterwards,
        /// the caller must hold its own reference. The managed RestoreFile passes restoreRoot as
        /// the target directory with a trailing backslash.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint RestoreFile(IntPtr socket, ulong machineCode, ulong volumeCode, ulong folderCode, ulong fileCode, ulong archiveCode, [MarshalAs(UnmanagedType.LPTStr)] string filename, ulong filesize, [MarshalAs(UnmanagedType.LPTStr)] string restoreRoot, [MarshalAs(UnmanagedType.FunctionPtr)] GlobalCallBack callBack);

        /// <summary>
        /// Hybrid restore. localstorageroot and localfile are the directory and file name of a
        /// cached .dat file, which RestoreFile splits with Path.GetDirectoryName and
        /// Path.GetFileName. targetfile is the full output path, and the callback follows the same
        /// lifetime rule as in RestoreFile.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint RestoreHybridFile(IntPtr socket, ulong machineCode, ulong volumeCode, ulong folderCode, ulong fileCode, ulong archiveCode, [MarshalAs(UnmanagedType.LPTStr)] string localstorageroot, [MarshalAs(UnmanagedType.LPTStr)] string localfile, [MarshalAs(UnmanagedType.LPTStr)] string targetfile, [MarshalAs(UnmanagedType.FunctionPtr)] GlobalCallBack callBack);

        /// <summary>
        /// Returns a native result buffer for one machine id and sets bufferLenght to its byte
        /// size. The hit count is read from inside the buffer, not from an out argument, and the
        /// buffer goes back through FreeBuffer.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern IntPtr Search(IntPtr socket, ulong machineid, [MarshalAs(UnmanagedType.LPTStr)] string searchstring, ref uint bufferLenght);

        /// <summary>
        /// packetsize is passed by reference, so the callee can both read the caller's value and
        /// overwrite it.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern IntPtr SetGetPacketSize(IntPtr socket, ref uint packetsize);

        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern uint SetParameters(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string sessionAuthToken, [MarshalAs(UnmanagedType.LPTStr)] string businessUnitId, [MarshalAs(UnmanagedType.LPTStr)] string userId, [MarshalAs(UnmanagedType.LPTStr)] string parameter, StringBuilder failedParameter, int sizeFailedParameter);

        /// <summary>
        /// Neither SettingsUpdate nor StopService takes a channel, so both reach the native side
        /// whether or not _SocketClient is open.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint SettingsUpdate();

        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint StopService();

        /// <summary>
        /// Lists one folder of a machine volume; GetChildren passes folderCode 0 for a root folder.
        /// count receives the record count and bufferLenght the byte size. The wrappers decode only
        /// when both are nonzero and the returned pointer is not zero.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr loadFolderByFolderCode(IntPtr socket, ref uint count, ref uint bufferLenght, ulong machineCode, ulong volumeCode, ulong folderCode);

        /// <summary>
        /// Returns the account's machine records. Each record ends with a machine auth, which
        /// GetMachines steps over.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr loadMachines(IntPtr socketHandle, ref uint count, ref uint bufferLenght);

        /// <summary>
        /// Returns the longer machine records that GetMachinesEx decodes. These keep the machine
        /// auth and add archive, license, expiry and bucket size fields after it.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr loadMachinesEx(IntPtr socketHandle, ref uint count, ref uint bufferLenght);

        /// <summary>
        /// Takes the same count and length outputs as loadFolderByFolderCode, for a machine and
        /// volume pair.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr loadRootFolder(IntPtr socket, ref uint count, ref uint bufferLenght, ulong machineCode, ulong volumeCode);

        /// <summary>
        /// Lists the stored versions of one file. The file is addressed by the machine, volume and
        /// folder ids of its parent plus its own id, and GetVersions decodes the resulting 20-byte
        /// records.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr loadVersion(IntPtr socket, ref uint count, ref uint bufferLenght, ulong machineCode, ulong volumeCode, ulong folderCode, ulong fileCode);

        /// <summary>
        /// Takes no machine argument, so GetVolumeByMachine decodes every returned volume and
        /// filters by machine id afterwards.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr loadVolumes(IntPtr SocketHandle, ref uint count, ref uint bufferLenght);

        /// <summary>
        /// No CharSet is given, but LPTStr is explicit on both strings. reason receives the native
        /// code, which UpdateLicenseKey only logs.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint UpdateLicenceKey(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string servicetag, [MarshalAs(UnmanagedType.LPTStr)] string newlicensekey, ref int reason);

        /// <summary>
        /// found and reason come back through ref and the machine auth through the builder. The
        /// wrapper treats found == 1 as a found machine and copies the builder in every case.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint CheckMemberMachineLicense(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string servicetag, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder machineAuth, ref int found, ref int reason);

        /// <summary>
        /// Returns a native buffer of cancellation reasons for a language. GetCancellationReasons
        /// always passes flags 0 and logs reason when no buffer comes back.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CancellationReasons(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string language, int flags, ref uint count, ref uint bufferLenght, ref int reason);

        /// <summary>
        /// The managed CancelAccount passes the Reserved1 value of the chosen OLCancelationItem as
        /// reason, not its Myid. confirmcode is only logged.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int CancelAccount(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string servicetag, int reason, ref int confirmcode);

        /// <summary>
        /// CancelAccount calls this only after the cancel call returned 1, and only when
        /// doDeleteMember is set.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DeleteMember(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string username);

        /// <summary>
        /// UpdateUsernamePassword passes the caller's own reasonCode variable straight through.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int UpdateUsernamePassword(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string memberauth, [MarshalAs(UnmanagedType.LPTStr)] string username, [MarshalAs(UnmanagedType.LPTStr)] string password, ref int reasonCode);

        /// <summary>
        /// authkey is [Out] only, so the builder's previous text is not sent to native code. The
        /// wrapper supplies 1024 characters of capacity.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int CreateTrialCloudAccount(IntPtr socket, long appid, [MarshalAs(UnmanagedType.LPTStr)] string servicetag, [MarshalAs(UnmanagedType.LPTStr)] string username, [MarshalAs(UnmanagedType.LPTStr)] string password, [MarshalAs(UnmanagedType.LPTStr)] string email, [MarshalAs(UnmanagedType.LPTStr)] string language, [MarshalAs(UnmanagedType.LPTStr)] string country, uint size, uint duration, uint flags, [Out] StringBuilder authkey, ref int reasonCode);

        /// <summary>
        /// Needs only an app id and a service tag. The reason code returned here decides, together
        /// with the return value, whether the wrapper reports true.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int ShowTrialCloudAccountPopup(IntPtr socket, long appid, [MarshalAs(UnmanagedType.LPTStr)] string servicetag, ref int reasonCode);

        /// <summary>
        /// authkey has no accompanying size argument; GetMachineLicense allocates 1024 characters
        /// for it.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int GetMachineLicense(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string servicetag, [MarshalAs(UnmanagedType.LPTStr)] string key1, [MarshalAs(UnmanagedType.LPTStr)] string email, StringBuilder authkey, ref int reason);

        /// <summary>
        /// cloudaccountfound and reason are outputs separate from the return value, and the wrapper
        /// reports them independently.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int MachineHasAlreadyACloudAccount(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string servicetag, ref int cloudaccountfound, ref int reason);

        /// <summary>
        /// Deletes one archived file version identified by five ids. reasoncode is written back to
        /// the caller's variable.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int DeleteServerFileEx(IntPtr socket, ulong machineid, ulong volumeid, ulong foldercode, ulong filecode, ulong archivecode, ref int reasoncode);

        /// <summary>
        /// Folder counterpart of DeleteServerFileEx, addressed by three ids.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int DeleteServerFolderEx(IntPtr socket, ulong machineid, ulong volumeid, ulong foldercode, ref int reasoncode);

        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern uint GenerateCipher();

        /// <summary>
        /// machineAuth is a plain string under CharSet.Unicode, so it goes across wide here, while
        /// OpenChannelEx and CreateMachineAuth send machine auths narrow. size gives the capacity
        /// of dateTimeToStr only. PucharseId and SubcriptionId get no size argument; both refresh
        /// methods allocate 1024 characters for each.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern uint GetMachineBucketDetails(IntPtr socket, string machineAuth, ref ulong quota, ref ulong used, ref ulong expirygmt, ref int autorenew, ref int posapos, ref int suspendbackup, ref int suspendmember, ref int suspendaccount, StringBuilder dateTimeToStr, int size, StringBuilder PucharseId, StringBuilder SubcriptionId, ref int isMigrated);

        /// <summary>
        /// MachineCode is signed 64-bit, so UpdateMachineList casts the machine's ulong id. The
        /// machine auth comes back narrow.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetMachineInformation(IntPtr socket, long MachineCode, [MarshalAs(UnmanagedType.LPStr)] StringBuilder MachineAuth);

        /// <summary>
        /// recordCount only gates decoding. GetMemberStats reads the number of history records from
        /// inside the buffer.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern IntPtr GetMemberStats(IntPtr socket, ref uint count, ref uint bufferLenght);

        /// <summary>
        /// Takes no channel argument, so the status does not depend on _SocketClient. Both refresh
        /// methods compare its return with 1.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int GetUserStatus([MarshalAs(UnmanagedType.I4)] ref UserStatusEnum status);

        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int LastRestoreInfo(IntPtr socket, ref long restoredate, ref long filecount, ref long filesize, ref int reason);

        /// <summary>
        /// Four wide strings, with an int result that MigrateLicense compares with 1.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int MigrateLicense(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string servicetag, [MarshalAs(UnmanagedType.LPTStr)] string machineauth, [MarshalAs(UnmanagedType.LPTStr)] string oldmachineauth, [MarshalAs(UnmanagedType.LPTStr)] string newLicence);

        /// <summary>
        /// price is a signed 64-bit value, and reasoncode is filled through ref; PurchaseStorage
        /// passes a local for it.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Purchase(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string servicetag, [MarshalAs(UnmanagedType.LPTStr)] string productcode, [MarshalAs(UnmanagedType.LPTStr)] string sku, [MarshalAs(UnmanagedType.LPTStr)] string country, [MarshalAs(UnmanagedType.LPTStr)] string state, [MarshalAs(UnmanagedType.LPTStr)] string cardnumber, [MarshalAs(UnmanagedType.LPTStr)] string expiry, [MarshalAs(UnmanagedType.LPTStr)] string crc, long price, ref int reasoncode);

        /// <summary>
        /// The public SetActiveMachine(string) overload wraps this and compares the return with 1.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetActiveMachine(IntPtr SocketHandle, [MarshalAs(UnmanagedType.LPTStr)] string MachineAuth);

        /// <summary>
        /// The two bool parameters and the bool return use default 4-byte BOOL marshalling.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool SetMachinePlanEx(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string servicetag, [MarshalAs(UnmanagedType.LPTStr)] string sku, [MarshalAs(UnmanagedType.LPTStr)] string license, [MarshalAs(UnmanagedType.LPTStr)] string activation, bool upgrade, bool autoextend);

        /// <summary>
        /// Arguments are positional: UpdateAccountInfo maps accountname to name, state to province
        /// and customernumber to phone.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int UpdateAccountInformation(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string name, [MarshalAs(UnmanagedType.LPTStr)] string address1, [MarshalAs(UnmanagedType.LPTStr)] string address2, [MarshalAs(UnmanagedType.LPTStr)] string city, [MarshalAs(UnmanagedType.LPTStr)] string province, [MarshalAs(UnmanagedType.LPTStr)] string postal, [MarshalAs(UnmanagedType.LPTStr)] string country, [MarshalAs(UnmanagedType.LPTStr)] string phone);

        /// <summary>
        /// Eight output builders with no size arguments. GetAccountInfo gives each 1024 characters
        /// and reads them back in the same order that UpdateAccountInformation sends them.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int GetAccountInformation(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder name, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder address1, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder address2, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder city, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder province, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder postal, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder country, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder phone);

        /// <summary>
        /// Sends the member's login, password and contact fields. UpdateUserInfo puts
        /// customernumber in the phone slot.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int UpdateMemberExtendedInfo(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string username, [MarshalAs(UnmanagedType.LPTStr)] string password, [MarshalAs(UnmanagedType.LPTStr)] string email, [MarshalAs(UnmanagedType.LPTStr)] string language, [MarshalAs(UnmanagedType.LPTStr)] string firstname, [MarshalAs(UnmanagedType.LPTStr)] string lastname, [MarshalAs(UnmanagedType.LPTStr)] string phone);

        /// <summary>
        /// Six output builders, followed by two 64-bit times and 0/1 flags. GetUserInfo treats
        /// joindate as Unix epoch seconds.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int GetMemberExtendedInformation(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder username, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder email, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder language, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder firstname, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lastname, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder phone, ref ulong joindate, ref ulong lastlogin, ref uint suspended, ref uint cancelled, ref uint deleted, ref uint activated, ref uint corpAdmin, ref uint billingContract);

        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int UpdateUserInformation(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string username, [MarshalAs(UnmanagedType.LPTStr)] string password, [MarshalAs(UnmanagedType.LPTStr)] string emailaddress, [MarshalAs(UnmanagedType.LPTStr)] string language, [MarshalAs(UnmanagedType.LPTStr)] string firstname, [MarshalAs(UnmanagedType.LPTStr)] string lastname, [MarshalAs(UnmanagedType.LPTStr)] string phonenumber, ref int reasoncode);

        /// <summary>
        /// Same argument list as Purchase, bound to the Upgrade export.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Upgrade(IntPtr socket, [MarshalAs(UnmanagedType.LPTStr)] string servicetag, [MarshalAs(UnmanagedType.LPTStr)] string productcode, [MarshalAs(UnmanagedType.LPTStr)] string sku, [MarshalAs(UnmanagedType.LPTStr)] string country, [MarshalAs(UnmanagedType.LPTStr)] string state, [MarshalAs(UnmanagedType.LPTStr)] string cardnumber, [MarshalAs(UnmanagedType.LPTStr)] string expiry, [MarshalAs(UnmanagedType.LPTStr)] string crc, long price, ref int reasoncode);

        /// <summary>
        /// Fills dataserver and maintenance and returns a BOOL. ServerIsReady needs both a true
        /// return and a maintenance value of 0.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool VerifyServer(IntPtr socket, StringBuilder dataserver, ref int maintenance);

        /// <summary>
        /// The wrapper reads IsEnabled only when the return value is 1.
        /// </summary>
        [DllImport("OLCoreWrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int WebPortalIsEnabled(IntPtr socket, ref int IsEnabled);

        /// <summary>
        /// Cdecl signature that native restore code uses to call back into managed code with a
        /// context pointer, a control value, a data pointer and a 64-bit byte count. The int the
        /// callback returns goes back to the native side.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GlobalCallBack(IntPtr context, int control, IntPtr data, long bytes);

        /// <summary>
        /// IntPtr.Zero means no channel. Only the Initialize methods store a native handle here,
        /// and only CloseChannel resets it. Every public instance method that calls a channel
        /// export checks it first.
        /// </summary>
        private IntPtr _SocketClient;

        /// <summary>
        /// One OLBackup built by the constructor. GetChildren and GetChildrenForVersion assign this
        /// same reference to every server OLFileVersion they create, so a change to it is seen by
        /// all of those versions.
        /// </summary>
        private readonly OLBackup MainBackup;

        /// <summary>
        /// Starts with no channel, so every wrapper logs "No open channel" until an Initialize
        /// method succeeds. The backup gets fixed identity values, including Type 1 and Id 0.
        /// </summary>
        public OLCoreMapper()
        {
            this._SocketClient = IntPtr.Zero;
            this.MainBackup = new OLBackup()
            {
                ArchiveName = "ONLINE",
                BackupDateTime = DateTime.MinValue,
                Description = "Online CDP",
                GUID = string.Empty,
                Id = 0L,
                Type = 1
            };

            // The target volume is attached after the object initializer, with a null Machine and
            // a null RootFolder, so code reaching through MainBackup.TargetVolume.Machine gets
            // null.
            this.MainBackup.TargetVolume = new OLVolume()
            {
                Fixed = false,
                Id = 0L,
                Machine = null,
                MountPoint = string.Empty,
                RootFolder = null,
                VolumeID = string.Empty,
                VolumeSN = string.Empty
            };
        }

        /// <summary>
        /// Makes no native call: it only logs and returns true in every case.
        /// </summary>
        public static bool CreateEFSSystem()
        {
            WorkContext.Instance.LogMgr.WriteLog("EFS System this method is disable ", LogLevel.INFORM);
            return true;
        }

        /// <summary>
        /// Reports only whether a handle is held and does not contact the server. A handle whose
        /// connection has gone down still counts as open.
        /// </summary>
        public bool ChannelIsOk()
        {
            return this._SocketClient != IntPtr.Zero;
        }

        /// <summary>
        /// If the native close throws, the assignment that resets the handle is skipped. The old
        /// value stays, so ChannelIsOk still returns true. The exception is logged as a warning,
        /// not rethrown.
        /// </summary>
        public void CloseChannel()
        {
            try
            {
                if (this._SocketClient != IntPtr.Zero)
                {
                    // The handle is reset to zero after closing, so ChannelIsOk turns false and a
                    // second call closes nothing.
                    CloseChannel(this._SocketClient);
                    this._SocketClient = IntPtr.Zero;
                }
            }
            catch (AccessViolationException accessViolationException)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error closing channel:" + accessViolationException.Message, LogLevel.WARNING);
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error closing channel:" + exception.Message, LogLevel.WARNING);
            }
        }

        /// <summary>
        /// Returns true only when the native return value and the reason code are both 1. For
        /// example, ret 1 with reason 2 gives false and logs both numbers. There is no try/catch,
        /// so a failure to load or bind the export reaches the caller.
        /// </summary>
        public bool CheckUsername(string username, out uint reasoncode)
        {
            reasoncode = 0;
            bool result = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error Check Username: No open channel", LogLevel.WARNING);
                // 3 is set locally for the no-channel case, without any native call.
                reasoncode = 3;
                return false;
            }

            // The native side can overwrite reasoncode through the ref argument, replacing the 0
            // set above.
            uint ret = CheckUsername(this._SocketClient, username, ref reasoncode);
            WorkContext.Instance.LogMgr.WriteLog("Check User Name : " + username, LogLevel.DEBUG);

            result = (ret == 1 && reasoncode == 1);

            if (ret == 1 && reasoncode == 1)
            {
                WorkContext.Instance.LogMgr.WriteLog("Check User Name  is available  ! ", LogLevel.DEBUG);
            }
            else
            {
                WorkContext.Instance.LogMgr.WriteLog("Check User Name has failed  ! ", LogLevel.WARNING);
                WorkContext.Instance.LogMgr.WriteLog("      Ret Val      : " + ret.ToString(System.Globalization.CultureInfo.InvariantCulture), LogLevel.WARNING);
                WorkContext.Instance.LogMgr.WriteLog("      Reason Code  : " + reasoncode.ToString(System.Globalization.CultureInfo.InvariantCulture), LogLevel.WARNING);
            }
            return result;
        }

        /// <summary>
        /// Opens a separate anonymous channel from the proxy and server settings instead of using
        /// an instance handle, then asks the native side about the trial popup. Returns true only
        /// when both the return value and the native reason are 1. A zero handle, from a failed
        /// open or an exception, gives false.
        /// </summary>
        public static bool ShowTrialCloudAccountPopup(long appid, string servicetag, out int reason)
        {
            reason = 0;
            bool result = false;
            IntPtr socketHandle = IntPtr.Zero;
            try
            {
                int UP = 0;
                string sup;
                WorkContext.Instance.ContextSettings.TryGetValue("OLUseProxy", out sup);
                // int.TryParse leaves 0 for a null or non-numeric OLUseProxy value, so an absent
                // setting means no proxy. The port is parsed the same way and falls back to 0.
                int.TryParse(sup, out UP);

                uint PP = 0;
                string spp;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPort", out spp);
                uint.TryParse(spp, out PP);
                string PA;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyAddress", out PA);

                string PU;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyLogin", out PU);

                string PW;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPwd", out PW);

                // OLServerURL is read with the indexer rather than TryGetValue. A failure of that
                // lookup or of the native open is caught below and leaves the handle at zero.
                socketHandle = OpenChannelNoUser(WorkContext.Instance.ContextSettings["OLServerURL"], UP, PA, PP, PU, PW);
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error opening channel:" + exception.Message, LogLevel.WARNING);
            }

            if (socketHandle == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error creating machine auth: No open channel", LogLevel.WARNING);
            }
            else
            {
                int tempreason = 0;
                int ret = ShowTrialCloudAccountPopup(socketHandle, appid, servicetag, ref tempreason);

                result = (ret == 1 && tempreason == 1);
                if (!result)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Don't Show Trial Cloud Popup ! reason code " + tempreason.ToString(CultureInfo.InvariantCulture), LogLevel.INFORM);
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog("Show Trial Cloud Popup !  ", LogLevel.DEBUG);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the trial account over the instance channel. result needs a return value of 1
        /// and a non-empty auth key. Once the call is made, the native reason is copied to reason
        /// in every case. On failure every request field except the password is logged.
        /// </summary>
        public bool CreateTrialCloudAccount(long appid, string servicetag, string username, string password, string email, string language, string country, uint size, uint duration, uint flags, StringBuilder machineAuth, out int reason)
        {
            reason = 0;
            bool result = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error creating machine auth: No open channel", LogLevel.WARNING);
            }
            else
            {
                int tempreason = 0;
                // 1024 characters of capacity; the marshaller hands native code a buffer of that
                // size for the [Out] auth key.
                StringBuilder temp = new StringBuilder(1024);
                int ret = CreateTrialCloudAccount(this._SocketClient, appid, servicetag, username, password, email, language, country, size, duration, flags, temp, ref tempreason);
                reason = tempreason;
                // A return of 1 with an empty key still counts as failure: ret 1 with temp.Length
                // 0 gives false.
                result = (ret == 1 && temp.Length > 0);
                if (!result)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Creation Trial Cloud Account has failed ! reason code " + tempreason.ToString(CultureInfo.InvariantCulture), LogLevel.WARNING);
                    WorkContext.Instance.LogMgr.WriteLog("Machine Information : ", LogLevel.WARNING);
                    WorkContext.Instance.LogMgr.WriteLog("      appid      : " + appid.ToString(CultureInfo.InvariantCulture), LogLevel.WARNING);
                    WorkContext.Instance.LogMgr.WriteLog("      servicetag : " + servicetag, LogLevel.WARNING);
                    WorkContext.Instance.LogMgr.WriteLog("      username   : " + username, LogLevel.WARNING);
                    WorkContext.Instance.LogMgr.WriteLog("      email      : " + email, LogLevel.WARNING);
                    WorkContext.Instance.LogMgr.WriteLog("      language   : " + language, LogLevel.WARNING);
                    WorkContext.Instance.LogMgr.WriteLog("      country    : " + country, LogLevel.WARNING);
                    WorkContext.Instance.LogMgr.WriteLog("      size       : " + size.ToString(CultureInfo.InvariantCulture), LogLevel.WARNING);
                    WorkContext.Instance.LogMgr.WriteLog("      duration   : " + duration.ToString(CultureInfo.InvariantCulture), LogLevel.WARNING);
                    WorkContext.Instance.LogMgr.WriteLog("      flags      : " + flags.ToString(CultureInfo.InvariantCulture), LogLevel.WARNING);
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog("Creation Trial Cloud Account Succeed !", LogLevel.DEBUG);
                }
                // The key is appended rather than assigned, so the caller's builder keeps any text
                // it already held. It is appended on failure too, carrying whatever the native
                // call left in temp.
                machineAuth.Append(temp);
                WorkContext.Instance.LogMgr.WriteLog("New Machine Auth length : " + machineAuth.Length.ToString(CultureInfo.InvariantCulture), LogLevel.DEBUG);
            }

            return result;
        }

        /// <summary>
        /// Returns true and replaces MachineAuth only when the native return is 1. On any other
        /// return, or on an exception, the caller's string is left as it was.
        /// </summary>
        public bool CreateMachineAuth(string MemberAuth, string serviceTag, ref string MachineAuth)
        {
            bool result = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error creating machine auth: No open channel", LogLevel.WARNING);
            }
            else
            {
                try
                {
                    // 4096 characters of capacity bound the narrow machine auth that the export
                    // can write into the builder.
                    StringBuilder temp = new StringBuilder(4096);
                    uint ret = CreateMachineAuth(this._SocketClient, MemberAuth, serviceTag, temp);
                    if (ret == 1)
                    {
                        MachineAuth = temp.ToString();
                        result = true;
                    }
                }
                catch (Exception exception)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Error creating machine auth:" + exception.Message, LogLevel.WARNING);
                }
            }
            return result;
        }

        /// <summary>
        /// Clears both outputs first, so after a no-channel call machineAuthKey is empty and
        /// reasonCode is 0. Whenever the call runs, the native reason is copied; the key is taken
        /// only on a return of 1.
        /// </summary>
        public bool GetMachineLicense(string serviceTag, string key1, string email, ref string machineAuthKey, ref int reasonCode)
        {
            bool result = false;
            reasonCode = 0;
            machineAuthKey = string.Empty;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error creating machine auth: No open channel", LogLevel.WARNING);
            }
            else
            {
                try
                {
                    StringBuilder temp = new StringBuilder(1024);
                    int tempreason = 0;
                    int ret = GetMachineLicense(this._SocketClient, serviceTag, key1, email, temp,  ref  tempreason);
                    reasonCode = tempreason;
                    if (ret == 1)
                    {
                        machineAuthKey = temp.ToString();
                        result = true;
                    }
                }
                catch (Exception exception)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Error Get Machine License:" + exception.Message, LogLevel.WARNING);
                }
            }
            return result;
        }

        /// <summary>
        /// result says only whether the native query returned 1. cloudAccountFound is set from
        /// found == 1 separately, even when result is false, so callers need both values. For
        /// example, ret 1 with found 0 gives true and false.
        /// </summary>
        public bool MachineHaveAlreadyACloudAccount(string serviceTag, out bool cloudAccountFound, out int reasonCode)
        {
            bool result = false;
            reasonCode = 0;
            cloudAccountFound = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error creating machine auth: No open channel", LogLevel.WARNING);
            }
            else
            {
                try
                {
                    int tempreason = 0;
                    int found = 0;
                    int ret = MachineHasAlreadyACloudAccount(this._SocketClient, serviceTag, ref found, ref tempreason );
                    reasonCode = tempreason;
                    result = (ret == 1);
                    cloudAccountFound = (found==1);
                    if (!result)
                    {
                        WorkContext.Instance.LogMgr.WriteLog("Error To get Machine Cloud Account information has failed ! ", LogLevel.INFORM);
                    }
                }
                catch (Exception exception)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Error To get Machine Cloud Account information has failed ! " + exception.Message, LogLevel.WARNING);
                }
            }
            return result;
        }        
        
        /// <summary>
        /// reasonCode is cleared first and then handed by ref straight to the native call, so any
        /// code it writes reaches the caller. The result is true only on a native return of 1.
        /// </summary>
        public bool UpdateUsernamePassword(string memberauth, string newUsername, string newPassword, ref int reasonCode)
        {
            bool result = false;
            reasonCode = 0;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error creating machine auth: No open channel", LogLevel.WARNING);
            }
            else
            {
                try
                {
                    int ret = UpdateUsernamePassword(this._SocketClient, memberauth, newUsername, newPassword, ref reasonCode);
                    result = (ret == 1);

                }
                catch (Exception exception)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Error Get Machine License:" + exception.Message, LogLevel.WARNING);
                }
            }
            return result;
        }


        /// <summary>
        /// Mirror of CreateMachineAuth, bound to the Ex export; machineAuth changes only on a
        /// native return of 1.
        /// </summary>
        public bool CreateMachineAuthEx(string memberAuth, string serviceTag, ref string machineAuth)
        {
            bool result = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error creating machine auth: No open channel", LogLevel.WARNING);
            }
            else
            {
                try
                {
                    StringBuilder temp = new StringBuilder(4096);
                    uint ret = CreateMachineAuthEx(this._SocketClient, memberAuth, serviceTag, temp);
                    if (ret == 1)
                    {
                        machineAuth = temp.ToString();
                        result = true;
                    }
                }
                catch (Exception exception)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Error creating machine auth:" + exception.Message, LogLevel.WARNING);
                }
            }
            return result;
        }
        /// <summary>
        /// Unlike most wrappers here, there is no try/catch, so exceptions from the native call
        /// reach the caller. reasoncode is untouched on the no-channel path and otherwise receives
        /// the native code, which is logged on failure.
        /// </summary>
        public bool DeleteServerFileWrapper(UInt64 machineid, UInt64 volumeid, UInt64 folderId, ulong fileId, ulong archiveId, ref int reasoncode)
        {
            bool result = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error delete server file: No open channel", LogLevel.WARNING);
                return result;
            }

            int ret = DeleteServerFileEx(this._SocketClient, machineid, volumeid, folderId, fileId, archiveId, ref reasoncode);
            result = (ret == 1);

            if (!result)
            {
                WorkContext.Instance.LogMgr.WriteLog("Unable to delete file: reasoncode " + reasoncode.ToString(System.Globalization.CultureInfo.InvariantCulture), LogLevel.WARNING);
            }


            return result;
        }

        /// <summary>
        /// Folder version of DeleteServerFileWrapper, with the same no-channel and exception
        /// behaviour.
        /// </summary>
        public bool DeleteServerFolderWrapper(UInt64 machineid, UInt64 volumeid, UInt64 folderId, ref int reasoncode)
        {
            bool result = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error delete server file: No open channel", LogLevel.WARNING);
                return result;
            }

            int ret = DeleteServerFolderEx(this._SocketClient, machineid, volumeid, folderId, ref reasoncode);
            result = (ret == 1);

            if (!result)
            {
                WorkContext.Instance.LogMgr.WriteLog("Unable to delete folder: reasoncode " + reasoncode.ToString(System.Globalization.CultureInfo.InvariantCulture), LogLevel.WARNING);
            }


            return result;
        }

        /// <summary>
        /// Lists the direct children of a folder from one native call. Root folders are requested
        /// with folder code 0, other folders with their own id. Content type 1 becomes an OLFile
        /// with a server OLFileVersion, replaced by a newer local hybrid version when one exists;
        /// every other type becomes an OLFolder. A null folder gives an empty list, and any
        /// decoding or lookup exception empties the whole result.
        /// </summary>
        public IEnumerable<ISavedItem> GetChildren(OLFolder Folder)
        {
            List<ISavedItem> result = new List<ISavedItem>();
            if (Folder == null)
            {
                return result;
            }
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting children: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                IntPtr folderContent;
                uint count = 0;
                uint bufferLength = 0;

                string PathCache;
                // A missing OLLocalCachePath leaves PathCache null, which GetLastHybridFileVersion
                // treats as no local cache.
                WorkContext.Instance.ContextSettings.TryGetValue("OLLocalCachePath", out PathCache);
                if (!Folder.IsRoot)
                {
                    folderContent = loadFolderByFolderCode(this._SocketClient, ref count, ref bufferLength, Folder.Machine.Id, Folder.Volume.Id, Folder.Id);
                }
                else
                {
                    folderContent = loadFolderByFolderCode(this._SocketClient, ref count, ref bufferLength, Folder.Machine.Id, Folder.Volume.Id, 0L);
                }
                // Decoding happens only when the count, the pointer and the byte length are all
                // nonzero. Otherwise the method falls through to the final return with an empty
                // list.
                if (count > 0 && folderContent != IntPtr.Zero && bufferLength > 0u)
                {
                    UTF8Encoding utf8Encoding = new UTF8Encoding();
                    // Decoding starts at byte 4; the first four bytes of the buffer are not read.
                    int offset = 4;
                    byte[] buffer = new byte[bufferLength];
                    // The whole buffer is copied into managed memory first, so every later read is
                    // bounds-checked. A length field pointing past bufferLength makes Array.Copy
                    // or BitConverter throw, and the catch turns that into an empty list.
                    Marshal.Copy(folderContent, buffer, 0, (int)bufferLength);
                    string name = string.Empty;
                    int len = 0;
                    uint time = 0u;
                    ulong size = 0L;
                    uint contentType = 0u;
                    ulong folderId = 0L;
                    ulong fileId = 0L;
                    ulong versionId = 0L;
                    // Each record holds, in order: an int32 name length and UTF-8 name, a uint32
                    // time, an int64 size, an int32 content type, an int64 folder id and an int64
                    // file id. Then come a skipped int32, an int64 version id, another skipped
                    // int32 and a final 4-byte field. The fixed part is 4+4+8+4+8+8+4+8+4+4 = 56
                    // bytes, so the 5-byte name a.txt gives a 61-byte record.
                    for (int i = 0; i < count; i++)
                    {
                        len = BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        byte[] nameBytes = new byte[len];
                        Array.Copy(buffer, offset, nameBytes, 0, len);
                        name = utf8Encoding.GetString(nameBytes);
                        offset += len;
                        time = (uint)BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        size = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        contentType = (uint)BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        folderId = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        fileId = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        // Read and discarded; only the 4-byte step matters, since it keeps the
                        // version id that follows aligned.
                        BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        versionId = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        if (contentType != 2u)
                        {
                            if (contentType == 1u)
                            {
                                BitConverter.ToInt32(buffer, offset);
                            }
                        }
                        // The last 4-byte field is stepped over for every content type, so all
                        // records share the same 56-byte fixed part.
                        offset += 4;
                        // Content type 1 is a file; every other value, including 2, is built as a
                        // folder below.
                        if (contentType == 1u)
                        {
                            OLFile oLFile = new OLFile();
                            oLFile.Id = fileId;
                            oLFile.Name = name;
                            oLFile.Extension = Path.GetExtension(name);
                            oLFile.Machine = Folder.Machine;
                            oLFile.Volume = Folder.Volume;
                            oLFile.ParentFolder = Folder;
                            // archiveCode and the version Id both take the same version id from
                            // the record.
                            oLFile.archiveCode = versionId;
                            OLFileVersion oLFileVersion = new OLFileVersion();
                            oLFileVersion.Id = versionId;
                            oLFileVersion.Backup = this.MainBackup;
                            oLFileVersion.File = oLFile;
                            oLFileVersion.Size = size;
                            // The epoch has Kind Unspecified, which ToLocalTime treats as UTC, so
                            // the offset marks the Unix epoch instant. Adding the record's seconds
                            // and reading LocalDateTime gives local wall-clock time. For example,
                            // time 3600 is one hour after the Unix epoch, shown in local time.
                            DateTimeOffset dateTimeOffset = new DateTimeOffset(new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime());
                            dateTimeOffset = dateTimeOffset.AddSeconds(time);
                            oLFileVersion.ModificationDateTime = dateTimeOffset.LocalDateTime;
                            oLFile.LastBackupedVersion = oLFileVersion;

                            //Hybrid
                            OLHybridFileVersion latestLocalVersion = GetLastHybridFileVersion(oLFile, PathCache);
                            // The local hybrid version replaces the server one only when it is
                            // strictly newer; equal times keep the server version. A null result
                            // leaves the server version in place: no cache path, no matching .dat
                            // file, or an error.
                            if (latestLocalVersion != null && latestLocalVersion.ModificationDateTime > oLFile.LastBackupedVersion.ModificationDateTime)
                            {
                                oLFile.LastBackupedVersion = latestLocalVersion;
                            }
                            result.Add(oLFile);
                        }
                        else
                        {
                            OLFolder oLFolder = new OLFolder();
                            oLFolder.Id = folderId;
                            oLFolder.Name = name;
                            oLFolder.ParentFolder = Folder;
                            oLFolder.Machine = Folder.Machine;
                            oLFolder.Volume = Folder.Volume;
                            // FullPath comes from the parent's FullPath, which GetRootFolder sets
                            // for a root folder; a parent C:\ and the name Docs give C:\Docs.
                            // Path.Combine throws on a null parent FullPath, and the catch then
                            // empties the listing.
                            oLFolder.FullPath = (oLFolder.ParentFolder != null ? Path.Combine(oLFolder.ParentFolder.FullPath, name) : oLFolder.Name);
                            result.Add(oLFolder);
                        }
                    }
                    // The native buffer is released only after all records are decoded, since the
                    // objects are built from the managed copy.
                    FreeBuffer(folderContent);
                    return result;
                }
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting children:" + exception.Message, LogLevel.WARNING);
                result = new List<ISavedItem>();
                return result;
            }
            return result;
        }

        /// <summary>
        /// Walks the folder and all its subfolders through ExploreFolder, one GetChildren call per
        /// folder, collecting the latest version of each file whose extension passes the filter.
        /// All versions gather in one list passed down the recursion, so an exception in the walk
        /// returns an empty list. A folder whose listing fails contributes nothing, because
        /// GetChildren catches its own errors.
        /// </summary>
        public IEnumerable<IFileVersion> GetFolderContentLastVersions(OLFolder folder, List<string> extensionsFilter)
        {
            List<IFileVersion> result = new List<IFileVersion>();
            if (folder == null)
            {
                return result;
            }
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting last versions of folder content : No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                this.ExploreFolder(folder, extensionsFilter, result);
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting last versions of folder content:" + exception.Message, LogLevel.WARNING);
                result = new List<IFileVersion>();
                return result;
            }
            return result;
        }

        /// <summary>
        /// Finds the newest cached local file for the file's current server version. Cache names
        /// are matched case-insensitively against the prefix parentFolderId_fileId_versionId_ with
        /// a .dat ending. The fourth underscore-separated part is read as Unix epoch seconds. An
        /// absent root, or an exception such as a null ParentFolder or LastBackupedVersion, yields
        /// null; a name with fewer than four parts throws the same way.
        /// </summary>
        public OLHybridFileVersion GetLastHybridFileVersion(OLFile File, string LocalStorageRoot)
        {
            OLHybridFileVersion oLHybridFileVersion = null;
            try
            {
                if (!string.IsNullOrEmpty(LocalStorageRoot) && Directory.Exists(LocalStorageRoot))
                {
                    // The trailing underscore keeps versions apart. For parent 12, file 345 and
                    // version 678 the prefix is root\12_345_678_, which does not match a name
                    // starting 12_345_6789_.
                    string SearchString = string.Format(Path.Combine(LocalStorageRoot, "{0}_{1}_{2}_"), File.ParentFolder.Id.ToString(), File.Id.ToString(), File.LastBackupedVersion.Id.ToString());
                    // The root is enumerated as it is, so that paths come back in the same
                    // form as SearchString builds with Path.Combine. The descending
                    // string sort means timestamps only order correctly when they have the same
                    // number of digits; for example "999" sorts above "1000".
                    var filename = Directory.EnumerateFiles(LocalStorageRoot).Where(file => file.ToLower().StartsWith(SearchString.ToLower()) && file.ToLower().EndsWith(".dat")).OrderByDescending(file => file).FirstOrDefault();

                    if (!string.IsNullOrEmpty(filename))
                    {
                        // For 12_345_678_1000.dat the parts are 12, 345, 678 and 1000, so the
                        // timestamp is 1000 seconds after the Unix epoch. A fourth part that is
                        // not a number leaves 0.
                        string[] comp = Path.GetFileNameWithoutExtension(filename).Split(new[] { '_' });
                        ulong Timestamp = 0;
                        ulong.TryParse(comp[3], out Timestamp);
                        oLHybridFileVersion = new OLHybridFileVersion();
                        oLHybridFileVersion.File = File;
                        oLHybridFileVersion.Backup = File.LastBackupedVersion.Backup;

                        DateTime LocalTime = new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime();
                        oLHybridFileVersion.ModificationDateTime = LocalTime.AddSeconds(Timestamp);

                        oLHybridFileVersion.TimeStamp = Timestamp;
                        // Id repeats the server version id, so a restore of this object still
                        // addresses that version, while LocalDeltaFileName points at the cached
                        // file.
                        oLHybridFileVersion.Id = File.LastBackupedVersion.Id;
                        oLHybridFileVersion.LocalDeltaFileName = filename;

                    }
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting last local version:" + ex.Message, LogLevel.WARNING);
            }

            return oLHybridFileVersion;
        }

        /// <summary>
        /// Returns every cached .dat file for the file's current server version, in the same
        /// descending name order as GetLastHybridFileVersion, each as its own OLHybridFileVersion.
        /// Items are added one at a time, so an exception part-way, such as a malformed name, still
        /// returns those already built.
        /// </summary>
        public List<OLHybridFileVersion> GetLastHybridFileVersions(OLFile File, string LocalStorageRoot)
        {
            List<OLHybridFileVersion> LocalFiles = new List<OLHybridFileVersion>();
            try
            {
                if (!string.IsNullOrEmpty(LocalStorageRoot) && Directory.Exists(LocalStorageRoot))
                {
                    string SearchString = string.Format(Path.Combine(LocalStorageRoot, "{0}_{1}_{2}_"), File.ParentFolder.Id.ToString(), File.Id.ToString(), File.LastBackupedVersion.Id.ToString());
                    var filenames = Directory.EnumerateFiles(LocalStorageRoot).Where(file => file.ToLower().StartsWith(SearchString.ToLower()) && file.ToLower().EndsWith(".dat")).OrderByDescending(file => file);
                    OLHybridFileVersion LocalFile;
                    foreach (string filename in filenames)
                    {
                        if (!string.IsNullOrEmpty(filename))
                        {
                            string[] comp = Path.GetFileNameWithoutExtension(filename).Split(new[] { '_' });
                            ulong Timestamp = 0;
                            ulong.TryParse(comp[3], out Timestamp);
                            LocalFile = new OLHybridFileVersion();
                            LocalFile.File = File;
                            LocalFile.Backup = File.LastBackupedVersion.Backup;

                            DateTime LocalTime = new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime();
                            LocalFile.ModificationDateTime = LocalTime.AddSeconds(Timestamp);

                            LocalFile.TimeStamp = Timestamp;
                            LocalFile.Id = File.LastBackupedVersion.Id;
                            LocalFile.LocalDeltaFileName = filename;

                            LocalFiles.Add(LocalFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting list of local versions:" + ex.Message, LogLevel.WARNING);
            }
            return LocalFiles;
        }

        /// <summary>
        /// Decodes the account's machine list from one native buffer, starting at byte 4. A machine
        /// whose name equals the ServiceTag setting, ignoring case, is shown under the local
        /// computer name in upper case; all others keep the server name. Errors during decoding
        /// give an empty list.
        /// </summary>
        public List<OLMachine> GetMachines()
        {
            List<OLMachine> result = new List<OLMachine>();
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting machines: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                IntPtr machines = IntPtr.Zero;
                uint count = 0u;
                uint bufferLength = 0u;
                machines = loadMachines(this._SocketClient, ref count, ref bufferLength);
                if (count > 0u && machines != IntPtr.Zero && bufferLength > 0u)
                {
                    bool hasServiceTag = false;
                    string serviceTag = string.Empty;
                    // hasServiceTag is false when the setting is absent, which turns the rename
                    // below off.
                    hasServiceTag = WorkContext.Instance.ContextSettings.TryGetValue("ServiceTag", out serviceTag);
                    UTF8Encoding utf8Encoding = new UTF8Encoding();
                    int offset = 4;
                    byte[] buffer = new byte[bufferLength];
                    Marshal.Copy(machines, buffer, 0, (int)bufferLength);
                    int len = 0;
                    int sid_len = 0;
                    int machineAuthLen = 0;
                    string name;
                    ulong id = 0L;
                    uint created = 0u;
                    string sysID;
                    ulong files = 0L;
                    ulong bytes = 0L;
                    for (int i = 0; i < count; i++)
                    {
                        // Each machine record: int32 name length and name, int64 id, uint32
                        // creation seconds, int32 sysID length and sysID, int64 file count, int64
                        // byte count, then an int32-length machine auth that is skipped here. With
                        // a 5-byte name, a 3-byte sysID and a 2-byte machine auth, the record is
                        // 4+5+8+4+4+3+8+8+4+2 = 50 bytes.
                        len = BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        byte[] nameBytes = new byte[len];
                        Array.Copy(buffer, offset, nameBytes, 0, len);
                        name = utf8Encoding.GetString(nameBytes);
                        offset += len;
                        id = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        created = (uint)BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        sid_len = BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        byte[] sysIdBytes = new byte[sid_len];
                        Array.Copy(buffer, offset, sysIdBytes, 0, sid_len);
                        sysID = utf8Encoding.GetString(sysIdBytes);
                        offset += sid_len;
                        files = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        bytes = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        machineAuthLen = BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        offset += machineAuthLen;
                        OLMachine oLMachine = new OLMachine();
                        oLMachine.Id = id;
                        // For example, with ServiceTag abc123, a machine named ABC123 is renamed
                        // to Environment.MachineName in upper case, while ABC1234 keeps its name.
                        if (hasServiceTag)
                        {
                            if (string.Compare(name, serviceTag, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                name = Environment.MachineName.ToUpper();
                            }
                        }
                        oLMachine.Name = name;
                        oLMachine.FileCount = files;
                        oLMachine.BytesCount = bytes;
                        oLMachine.SysID = sysID;
                        // Creation time is Unix epoch seconds, converted to local time the same
                        // way as the file times in GetChildren.
                        DateTimeOffset dateTimeOffset = new DateTimeOffset(new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime());
                        dateTimeOffset = dateTimeOffset.AddSeconds(created);
                        oLMachine.CreationDateTime = dateTimeOffset.LocalDateTime;
                        result.Add(oLMachine);
                    }
                }
                FreeBuffer(machines);
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting machines:" + exception.Message, LogLevel.WARNING);
                result = new List<OLMachine>();
            }
            return result;
        }


        /// <summary>
        /// Cancels the account for the service tag, sending the item's Reserved1 as the native
        /// reason, then optionally deletes the member. The result reflects the last native call
        /// made. With doDeleteMember false, it is the cancel result. With it true and the cancel
        /// succeeding, it is the delete result. An exception is logged and gives false.
        /// </summary>
        public bool CancelAccount(string username, string serviceTag, OLCancelationItem cancelationItem, bool doDeleteMember = false)
        {
            bool result = false;

            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error Cancel Account: No open channel", LogLevel.WARNING);
                return false;
            }            
            try
            {
     
                int confirmCode = 0;
                WorkContext.Instance.LogMgr.WriteLog(String.Format(CultureInfo.InvariantCulture, "cancel request Machine : {0} reason : {1} ",serviceTag,cancelationItem.Myid),LogLevel.DEBUG);
    
                int ret = CancelAccount(this._SocketClient, serviceTag, cancelationItem.Reserved1, ref confirmCode);
                
                WorkContext.Instance.LogMgr.WriteLog("cancel confirm code " + confirmCode.ToString(CultureInfo.InvariantCulture), LogLevel.DEBUG);
                
                result = (ret == 1);
                if (result)
                {
                    if (doDeleteMember)
                    {
                        WorkContext.Instance.LogMgr.WriteLog("delete member request ", LogLevel.DEBUG);
                        ret = DeleteMember(this._SocketClient, username); 
                    }               
                }
                // ret holds the cancel result or, after a successful cancel with doDeleteMember
                // set, the delete result. For example, cancel 1 followed by delete 0 gives false.
                result = (ret == 1);
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error cancel account:" + exception.Message, LogLevel.WARNING);
            }
            return result;
        }
        /// <summary>
        /// Fetches the cancellation reasons for a language into a new list, created before the
        /// channel check, so callers always get a non-null list. result becomes true whenever no
        /// exception occurs, even when no buffer comes back; in that case the list stays empty and
        /// the native code is logged.
        /// </summary>
        public bool GetCancellationReasons(string language ,out List<OLCancelationItem> listCancelationItem)
        {
            bool result = false;
            listCancelationItem = new List<OLCancelationItem>();
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error Get Cancellation Reasons: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                IntPtr cancellationReasons = IntPtr.Zero;
                const int flags = 0;
                uint count = 0u;
                uint bufferLength = 0u;
                
                int temp=0;

                cancellationReasons = CancellationReasons(this._SocketClient, language, flags, ref count, ref bufferLength, ref temp);
                
                if (count > 0u && cancellationReasons != IntPtr.Zero && bufferLength > 0u)
                {
                    
                    UTF8Encoding utf8Encoding = new UTF8Encoding();
                    // Decoding starts at byte 12; the first twelve bytes are not read.
                    int offset = 12;
                    byte[] buffer = new byte[bufferLength];
                    Marshal.Copy(cancellationReasons, buffer, 0, (int)bufferLength);

                    for (int i = 0; i < count; i++)
                    {
                        string title = string.Empty;
                        OLCancelationItem oLCancelationItem = new OLCancelationItem();

                        // title length
                        int len = BitConverter.ToInt32(buffer, offset);

                        offset += 4;
                        // title
                        byte[] titleBytes = new byte[len];
                        Array.Copy(buffer, offset, titleBytes, 0, len);
                        title = utf8Encoding.GetString(titleBytes);
                        offset += len;

                        oLCancelationItem.Title = title;

                        // Myid
                        oLCancelationItem.Myid = BitConverter.ToInt32(buffer, offset);
                        // Myid takes the first four bytes of an 8-byte slot, and the offset moves
                        // by the full 8.
                        offset += 8;

                        // Reserved
                        oLCancelationItem.Reserved1 = BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        
                        // ReservedStr
                        len = BitConverter.ToInt32(buffer, offset);
                        title = string.Empty;
                        titleBytes = new byte[len];
                        Array.Copy(buffer, offset, titleBytes, 0, len);
                        title = utf8Encoding.GetString(titleBytes);
                        
                        offset += len;                   

                        oLCancelationItem.ReservedStr1 = title;

                        // Reserved2 to Reserved5 likewise each read four bytes from an 8-byte
                        // slot.
                        oLCancelationItem.Reserved2 = BitConverter.ToInt32(buffer, offset);
                        offset += 8;

                        oLCancelationItem.Reserved3 = BitConverter.ToInt32(buffer, offset);
                        offset += 8;

                        oLCancelationItem.Reserved4 = BitConverter.ToInt32(buffer, offset);
                        offset += 8;

                        oLCancelationItem.Reserved5 = BitConverter.ToInt32(buffer, offset);
                        offset += 8;

                        // last reserved
                        offset += 4;

                        // ReservedStr
                        len = BitConverter.ToInt32(buffer, offset);
                        title = string.Empty;
                        titleBytes = new byte[len];
                        Array.Copy(buffer, offset, titleBytes, 0, len);
                        title = utf8Encoding.GetString(titleBytes);

                        offset += len;    

                        oLCancelationItem.ReservedStr2 =title;

                        // last reserved
                        offset += 4;

                        listCancelationItem.Add(oLCancelationItem);
                    }
                }
                else
                {
                    // The native code from the last ref argument is only logged; it does not
                    // change result.
                    WorkContext.Instance.LogMgr.WriteLog("Error to get cancellation reason code hres : " + temp.ToString(CultureInfo.InvariantCulture), LogLevel.INFORM);
                }
                FreeBuffer(cancellationReasons);
                result = true;
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error to get cancellation reason :" + exception.Message, LogLevel.WARNING);
            }
            return result;
        }
        /// <summary>
        /// Decodes the longer machine records, which keep the machine auth and add archive, license
        /// code, expiry and bucket size. Unlike GetMachines, it does not rename the machine that
        /// matches the ServiceTag setting. Errors during decoding give an empty list.
        /// </summary>
        public List<OLMachine> GetMachinesEx()
        {
            List<OLMachine> result = new List<OLMachine>();
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting machines: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                uint count = 0u;
                uint bufferLength = 0u;
                IntPtr machines = loadMachinesEx(this._SocketClient, ref count, ref bufferLength);
                if (count > 0u && machines != IntPtr.Zero && bufferLength > 0u)
                {
                    UTF8Encoding utf8Encoding = new UTF8Encoding();
                    int offset = 4;
                    byte[] buffer = new byte[bufferLength];
                    Marshal.Copy(machines, buffer, 0, (int)bufferLength);
                    for (int i = 0; i < count; i++)
                    {
                        // The Ex record extends the GetMachines layout: the machine auth is kept
                        // here, then come int32 archive, an int32-length license code,
                        // int64 expiry seconds and int64 bucket size.
                        int len = BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        string name;
                        byte[] nameBytes = new byte[len];
                        Array.Copy(buffer, offset, nameBytes, 0, len);
                        name = utf8Encoding.GetString(nameBytes);
                        offset += len;
                        ulong id = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        uint created = (uint)BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        int sid_len = BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        string sysID;
                        byte[] sysIdBytes = new byte[sid_len];
                        Array.Copy(buffer, offset, sysIdBytes, 0, sid_len);
                        sysID = utf8Encoding.GetString(sysIdBytes);
                        offset += sid_len;
                        ulong files = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        ulong bytes = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        int machineAuthLen = BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        string machineAuth;
                        byte[] machineAuthBytes = new byte[machineAuthLen];
                        Array.Copy(buffer, offset, machineAuthBytes, 0, machineAuthLen);
                        machineAuth = utf8Encoding.GetString(machineAuthBytes);
                        offset += machineAuthLen;
                        // With a 5-byte name, a 3-byte sysID, a 2-byte auth and a 4-byte license
                        // code, a record takes 50 + 4 + 4 + 4 + 8 + 8 = 78 bytes.
                        int archive = BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        int licenseCodeLen = BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        string licensecode;
                        byte[] licenseCodeBytes = new byte[licenseCodeLen];
                        Array.Copy(buffer, offset, licenseCodeBytes, 0, licenseCodeLen);
                        licensecode = utf8Encoding.GetString(licenseCodeBytes);
                        offset += licenseCodeLen;
                        // Expiry is read as signed and reinterpreted as unsigned, so a stored -1
                        // becomes 18446744073709551615. That value fails the test below and leaves
                        // ExpiryDateTime unset.
                        ulong expiry_unsigned = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        ulong size = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        OLMachine oLMachine = new OLMachine();
                        oLMachine.Id = id;
                        oLMachine.Name = name;
                        oLMachine.FileCount = files;
                        oLMachine.BytesCount = bytes;
                        oLMachine.SysID = sysID;
                        oLMachine.Archive = archive;
                        oLMachine.LicenseCode = licensecode;
                        oLMachine.MachineAuth = machineAuth;
                        DateTimeOffset dateTimeOffset = new DateTimeOffset(new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime());
                        dateTimeOffset = dateTimeOffset.AddSeconds(created);
                        oLMachine.CreationDateTime = dateTimeOffset.LocalDateTime;
                        // Only values below long.MaxValue are converted. A value past the DateTime
                        // range, above roughly 2.5e11 seconds, still makes AddSeconds throw, and
                        // the catch then empties the whole list.
                        if (expiry_unsigned < long.MaxValue)
                        {
                            dateTimeOffset = new DateTimeOffset(new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime());
                            dateTimeOffset = dateTimeOffset.AddSeconds(expiry_unsigned);
                            oLMachine.ExpiryDateTime = dateTimeOffset.LocalDateTime;
                        }

                        oLMachine.BucketSize = size;

                        result.Add(oLMachine);
                    }
                }
                FreeBuffer(machines);
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting machines:" + exception.Message, LogLevel.WARNING);
                result = new List<OLMachine>();
            }
            return result;
        }

        /// <summary>
        /// Returns the member auth as text, or an empty string when there is no channel or the
        /// native return is not 1. There is no try/catch, so exceptions from the export reach the
        /// caller.
        /// </summary>
        public string GetMemberAuth()
        {
            string MemberAuth = string.Empty;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error refreshing member info: No open channel", LogLevel.WARNING);
                return MemberAuth;
            }
            StringBuilder temp = new StringBuilder(4096);
            if (GetMemberAuth(this._SocketClient, temp) == 1u)
            {
                MemberAuth = temp.ToString();
            }
            return MemberAuth;
        }

        /// <summary>
        /// After 4 unread bytes, the buffer holds a uint64 last login and a uint64 last backup in
        /// seconds, then a uint32 record count. That many 24-byte records follow: uint64 time, file
        /// count and total size. Two records need 4+8+8+4+2*24 = 72 bytes. The ref dates are
        /// written only for values other than ulong.MaxValue; otherwise the caller's values stay.
        /// </summary>
        public IEnumerable<OLMemberStatsRecord> GetMemberStats(ref DateTime lastLoginDateTime, ref DateTime lastBackupDateTime)
        {
            List<OLMemberStatsRecord> result = new List<OLMemberStatsRecord>();
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting member stats: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                IntPtr memberStats = IntPtr.Zero;
                uint recordCount = 0u;
                uint bufferLength = 0u;
                memberStats = GetMemberStats(this._SocketClient, ref recordCount, ref bufferLength);
                if (recordCount > 0u && memberStats != IntPtr.Zero && bufferLength > 0u)
                {
                    DateTimeOffset dateTimeOffset = new DateTimeOffset(new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime());
                  
                    int offset = 4;
                    byte[] buffer = new byte[bufferLength];
                    Marshal.Copy(memberStats, buffer, 0, (int)bufferLength);
                    ulong time = BitConverter.ToUInt64(buffer, offset);
                    offset += 8;
                    // ulong.MaxValue marks an absent time, and any smaller value is converted. A
                    // value beyond the DateTime range makes AddSeconds throw into the catch, which
                    // empties the history while any date already written through ref stays set.
                    if (time < ulong.MaxValue)
                    {
                        lastLoginDateTime = dateTimeOffset.AddSeconds(time).LocalDateTime;
                    }
                    time = BitConverter.ToUInt64(buffer, offset);
                    offset += 8;
                    if (time < ulong.MaxValue)
                    {
                       lastBackupDateTime = dateTimeOffset.AddSeconds(time).LocalDateTime;
                    }
                    // The loop runs on this count from inside the buffer; recordCount from the
                    // native call only decided whether to decode.
                    uint count = BitConverter.ToUInt32(buffer, offset);
                    offset += 4;
                    for (int i = 0; i < count; i++)
                    {
                        OLMemberStatsRecord oLMemberStatsRecord = new OLMemberStatsRecord();
                        time = BitConverter.ToUInt64(buffer, offset);
                        offset += 8;
                        if (time < ulong.MaxValue)
                        {
                            oLMemberStatsRecord.ReferenceDateTime = dateTimeOffset.AddSeconds(time).LocalDateTime;
                        }
                        
                        oLMemberStatsRecord.FileCount = BitConverter.ToUInt64(buffer, offset);
                        offset += 8;
                        
                        oLMemberStatsRecord.FileSize = BitConverter.ToUInt64(buffer, offset);
                        offset += 8;
                        
                        result.Add(oLMemberStatsRecord);
                    }
                }
                FreeBuffer(memberStats);
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting member stats:" + exception.Message, LogLevel.WARNING);
                result = new List<OLMemberStatsRecord>();
            }
            return result;
        }

        /// <summary>
        /// Builds the root OLFolder for a volume locally, without a native call. Its Id is 0, which
        /// GetChildren turns into folder code 0. A null MountPoint is replaced by ? on the volume
        /// itself, so the caller's object changes. A null volume is logged and gives null.
        /// </summary>
        public OLFolder GetRootFolder(OLVolume volume)
        {

            WorkContext.Instance.LogMgr.WriteLog("starting GetRootFolder", LogLevel.DEBUG);
            OLFolder oLFolder = null;
            if (volume != null)
            {
                if (volume.MountPoint == null)
                {
                    WorkContext.Instance.LogMgr.WriteLog("GetRootFolder Mount Point is null", LogLevel.WARNING);
                    volume.MountPoint = "?";
                }
                oLFolder = new OLFolder()
                {
                    Id = 0L,
                    IsRoot = true,
                    Machine = volume.Machine,
                    Name = volume.MountPoint.ToUpper(),
                    Volume = volume
                };
                // A mount point ending in :\, such as C:\, is kept as it is. Three or more
                // characters without that ending become the last character plus :\, so VOLD gives
                // D:\. A shorter value such as D: or ? is kept. An empty mount point leaves
                // FullPath unset.
                if (!string.IsNullOrEmpty(volume.MountPoint))
                {
                    if (!volume.MountPoint.EndsWith(":\\"))
                    {
                        if (volume.MountPoint.Length>=3)
                        {
                            oLFolder.FullPath = volume.MountPoint.Substring(volume.MountPoint.Length - 1) + ":\\";
                        }
                        else
                        {
                            oLFolder.FullPath = volume.MountPoint;
                        }                       
                    }
                    else
                    {
                        oLFolder.FullPath = volume.MountPoint;
                    }
                }
            }
            else
            {
                WorkContext.Instance.LogMgr.WriteLog("volume information is null", LogLevel.SKIP);  
            }
         
            return oLFolder;
        }

        /// <summary>
        /// Lists a file's server versions, then appends its cached hybrid versions; fileRoot's
        /// exact runtime type name picks two cases. For an OLFile, records whose archive id equals
        /// fileRoot's last version file id are skipped. For any other type, when the server returns
        /// no records, a single version copied from file.LastBackupedVersion comes back, unless
        /// file.Id equals that id. A null fileRoot or ParentFolder throws into the catch and gives
        /// an empty list.
        /// </summary>
        public IEnumerable<IFileVersion> GetVersions(OLFile file, IFile fileRoot)
        {
            List<IFileVersion> result = new List<IFileVersion>();
            if (file == null)
            {
                return result;
            }
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting versions: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                // The string comparison matches the exact type name, so a subclass of OLFile
                // counts as not coming from an online search.
                bool Isfromonlinesearch = fileRoot.GetType().ToString() == "ZaldeNix.OLFile";
                IntPtr fileVersions = IntPtr.Zero;
                uint count = 0u;
                uint bufferLength = 0u;
                string PathCache;
                WorkContext.Instance.ContextSettings.TryGetValue("OLLocalCachePath", out PathCache);
                fileVersions = loadVersion(this._SocketClient, ref count, ref bufferLength, file.ParentFolder.Machine.Id, file.ParentFolder.Volume.Id, file.ParentFolder.Id, file.Id);
                if (count > 0u && fileVersions != IntPtr.Zero && bufferLength > 0u)
                {
                    int offset = 0;
                    byte[] buffer = new byte[bufferLength];
                    Marshal.Copy(fileVersions, buffer, 0, (int)bufferLength);
                    uint time = 0u;
                    // Records start at byte 4 and are 20 bytes each: a uint64 archive id, a uint32
                    // time and an int64 size.
                    offset += 4;
                    uint versionId = 1u;
                    // versionId numbers only the kept records, 1, 2, 3 in server order. For
                    // archive ids 5, 0 and 7, the results are 5 as number 1 and 7 as number 2.
                    for (int i = 0; i < count; i++)
                    {
                        ulong archiveid = BitConverter.ToUInt64(buffer, offset);
                        if(Isfromonlinesearch && archiveid == fileRoot.LastBackupedVersion.File.Id)
                        {
                            archiveid = 0;
                        }
                        // An archive id of 0, whether read from the record or set just above,
                        // means the record is skipped.
                        if (archiveid > 0)
                        {
                            OLFileVersion oLFileVersion = new OLFileVersion();
                            oLFileVersion.Id = archiveid;
                            offset += 8;
                            time = (uint)BitConverter.ToInt32(buffer, offset);
                            DateTimeOffset dateTimeOffset = new DateTimeOffset(new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime());
                            oLFileVersion.ModificationDateTime = dateTimeOffset.AddSeconds(time).LocalDateTime;
                            offset += 4;
                            oLFileVersion.Size = (ulong)BitConverter.ToInt64(buffer, offset);
                            offset += 8;
                            oLFileVersion.File = file;
                            oLFileVersion.Backup = file.LastBackupedVersion.Backup;
                            oLFileVersion.NumVersionID = versionId;
                            versionId += 1;
                            result.Add(oLFileVersion);
                        }
                        else
                        {
                            // 8 + 4 + 8 matches the three reads of the other branch, so later
                            // records stay aligned.
                            offset += 8 + 4 + 8;
                        }
                    }

                    //Hybrid
                    result.AddRange(GetLastHybridFileVersions(file, PathCache));

                    // Freed after both the server records and the versions from
                    // GetLastHybridFileVersions have been added. Hybrid versions are added only
                    // when the server returned records.
                    FreeBuffer(fileVersions);
                    return result;
                }
                else
                {
                    if (fileRoot.GetType().ToString() != "ZaldeNix.OLFile")
                    {
                        if (file.Id != fileRoot.LastBackupedVersion.File.Id)
                        {
                            OLFileVersion oLFileVersion = new OLFileVersion();
                            oLFileVersion.Id = file.Id;
                            oLFileVersion.ModificationDateTime = file.LastBackupedVersion.ModificationDateTime;
                            oLFileVersion.Size = file.LastBackupedVersion.Size;
                            oLFileVersion.File = file;
                            oLFileVersion.Backup = file.LastBackupedVersion.Backup;
                            // The copied version is numbered one above the last version's
                            // NumVersionID.
                            oLFileVersion.NumVersionID = file.LastBackupedVersion.NumVersionID + 1;
                            result.Add(oLFileVersion);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting versions:" + exception.Message, LogLevel.WARNING);
                result = new List<IFileVersion>();
                return result;
            }
            return result;
        }

        /// <summary>
        /// Decodes every volume of the account and keeps those whose machine id equals machine.Id,
        /// making the machine their owner. Kept volumes are also appended to machine.Volumes, which
        /// is not cleared first, so each call adds them again. Mount points are upper-cased, and an
        /// empty one becomes ?.
        /// </summary>
        public List<OLVolume> GetVolumeByMachine(OLMachine machine)
        {
            List<OLVolume> result = new List<OLVolume>();
            if (machine == null)
            {
                return result;
            }
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting volumes: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                IntPtr volumes = IntPtr.Zero;
                uint count = 0u;
                uint bufferLength = 0u;
                volumes = loadVolumes(this._SocketClient, ref count, ref bufferLength);
                if (count > 0u && volumes != IntPtr.Zero && bufferLength > 0u)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Getting volumes: " + count.ToString(CultureInfo.InvariantCulture), LogLevel.DEBUG);
                    UTF8Encoding utf8Encoding = new UTF8Encoding();
                    int offset = 4;
                    byte[] buffer = new byte[bufferLength];
                    Marshal.Copy(volumes, buffer, 0, (int)bufferLength);
                    
                    for (uint index = 0u; index < count; index += 1u)
                    {
                        OLVolume vol = new OLVolume();
                        
                        int len = BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        byte[] mountPointBytes = new byte[len];
                        Array.Copy(buffer, offset, mountPointBytes, 0, len);
                        vol.MountPoint = utf8Encoding.GetString(mountPointBytes);
                        vol.MountPoint = vol.MountPoint.ToUpper();
                       
                        offset += len;
                        ulong machineId = (ulong)BitConverter.ToInt32(buffer, offset);
                        offset += 8;
                        vol.Id = (ulong)BitConverter.ToInt32(buffer, offset);
                        offset += 8;
                        if (string.IsNullOrEmpty(vol.MountPoint))
                        {
                            WorkContext.Instance.LogMgr.WriteLog("Volume Mount Point is null or empty id: " + vol.Id.ToString(CultureInfo.InvariantCulture), LogLevel.INFORM);
                            vol.MountPoint = "?";
                        }

                        if (machineId == machine.Id)
                        {
                            WorkContext.Instance.LogMgr.WriteLog("Same machine ID found .", LogLevel.DEBUG);
                            vol.Machine = machine;                            
                            machine.Volumes.Add(vol);
                            result.Add(vol);
                        }
                    }
                }
                FreeBuffer(volumes);
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting volumes:" + exception.Message, LogLevel.WARNING);
                result = new List<OLVolume>();
            }
            return result;
        }

        /// <summary>
        /// Opens a channel with the account's server URL, login and password plus the proxy
        /// settings, and stores the handle in _SocketClient. A zero handle means the open failed,
        /// and userStatus is passed by reference for the native side to set. The previous handle is
        /// replaced without a CloseChannel call. An exception is logged and leaves _SocketClient
        /// unchanged.
        /// </summary>
        public void InitializeChannel(OLAccount userAccount, ref UserStatusEnum userStatus)
        {
            try
            {

                int useProxy = 0;
                string useProxyText;
                WorkContext.Instance.ContextSettings.TryGetValue("OLUseProxy", out useProxyText);
                // A missing or non-numeric OLUseProxy gives 0, and a missing or invalid
                // OLProxyPort gives port 0. A missing address, login or password stays null.
                int.TryParse(useProxyText, out useProxy);

                uint proxyPort = 0;
                string proxyPortText;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPort", out proxyPortText);
                uint.TryParse(proxyPortText, out proxyPort);
                string proxyAddress;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyAddress", out proxyAddress);
                
                string proxyLogin ;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyLogin", out proxyLogin);

                string proxyPwd;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPwd", out proxyPwd);

                this._SocketClient = OpenChannel(userAccount.ServerURL, userAccount.Login, userAccount.PassWord, ref userStatus, useProxy, proxyAddress, proxyPort, proxyLogin, proxyPwd);
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error opening channel:" + exception.Message, LogLevel.WARNING);
            }
        }

        /// <summary>
        /// Same as InitializeChannel but with no user; the server URL comes from the OLServerURL
        /// setting through the indexer. A failure of that lookup is caught like any other and
        /// leaves _SocketClient unchanged.
        /// </summary>
        public void InitializeAnonymousChannel()
        {
            try
            {

                int useProxy = 0;
                string useProxyText;
                WorkContext.Instance.ContextSettings.TryGetValue("OLUseProxy", out useProxyText);
                int.TryParse(useProxyText, out useProxy);

                uint proxyPort = 0;
                string proxyPortText;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPort", out proxyPortText);
                uint.TryParse(proxyPortText, out proxyPort);
                string proxyAddress;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyAddress", out proxyAddress);

                string proxyLogin;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyLogin", out proxyLogin);

                string proxyPwd;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPwd", out proxyPwd);

                this._SocketClient = OpenChannelNoUser(WorkContext.Instance.ContextSettings["OLServerURL"], useProxy, proxyAddress, proxyPort, proxyLogin, proxyPwd);
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error opening channel:" + exception.Message, LogLevel.WARNING);
            }
        }

        /// <summary>
        /// Authenticates with the account's CurrentMachineAuth, sent narrow, instead of the login
        /// and password. The proxy handling and handle replacement are the same as in
        /// InitializeChannel.
        /// </summary>
        public void InitializeChannelEx(OLAccount userAccount, ref UserStatusEnum userStatus)
        {
            try
            {

                int useProxy = 0;
                string useProxyText;
                WorkContext.Instance.ContextSettings.TryGetValue("OLUseProxy", out useProxyText);
                int.TryParse(useProxyText, out useProxy);

                uint proxyPort = 0;
                string proxyPortText;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPort", out proxyPortText);
                uint.TryParse(proxyPortText, out proxyPort);
                string proxyAddress;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyAddress", out proxyAddress);

                string proxyLogin;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyLogin", out proxyLogin);

                string proxyPwd;
                WorkContext.Instance.ContextSettings.TryGetValue("OLProxyPwd", out proxyPwd);

                this._SocketClient = OpenChannelEx(userAccount.ServerURL, userAccount.CurrentMachineAuth, ref userStatus, useProxy, proxyAddress, proxyPort, proxyLogin, proxyPwd);
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error opening channel:" + exception.Message, LogLevel.WARNING);
            }
        }

        /// <summary>
        /// No try/catch, so exceptions from the export reach the caller; the result is true only on
        /// a native return of 1.
        /// </summary>
        public bool MigrateLicense(string newServiceTag, string newMachineAuth, string oldMachineAuth, string newLicenceKey)
        {
            bool result = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error Migrate License: No open channel", LogLevel.WARNING);
                return result;
            }
            
            int ret = MigrateLicense(this._SocketClient, newServiceTag, newMachineAuth, oldMachineAuth, newLicenceKey);
            result = (ret == 1);
            
            if (!result)
            {
                WorkContext.Instance.LogMgr.WriteLog("Unable to migrate license", LogLevel.WARNING);
            }

            return result;
        }
        
        /// <summary>
        /// Sends the purchase details and returns true only on a native return of 1. The empty
        /// catch returns false without logging.
        /// </summary>
        public bool PurchaseStorage(string servicetag, string productcode, string sku, string country, string state, string cardnumber, string expiry, string crc, long price, ref int reasoncode)
        {

            bool result = false;
            try
            {
                if (this._SocketClient == IntPtr.Zero)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Error Purchase Storage: No open channel", LogLevel.WARNING);
                    return result;
                }

                int temp = 0;
                int ret = Purchase(this._SocketClient, servicetag, productcode, sku, country, state, cardnumber, expiry, crc, price, ref temp);
                result = (ret == 1);
                if (!result)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Unable to Purchase storage", LogLevel.WARNING);
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Refreshes an account in a fixed order: select the current machine, refresh the member
        /// auth, read bucket details, read statistics, then read the user status. A failed machine
        /// selection is only logged, and a failed auth read keeps the old MemberAuth. Bucket
        /// details are required: without them the method returns false and later fields stay
        /// untouched. After them the result is true; a failed status read only skips
        /// LastUpdateInformation and the offline save.
        /// </summary>
        public bool RefreshMemberInfo(OLAccount memberAccount)
        {
            bool result = false;
            bool success = true;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error refreshing member info: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                StringBuilder tempMemberAuth = new StringBuilder(4096);
                UInt64 memberQuotaBytes = 0;
                UInt64 memberUsedBytes = 0;
                UInt64 memberexpireTimeGmt = 0;
                int memberisAutoRenew = 0;
                int posapos = 0;
                int memberSuspended = 0;
                int memberCanceled = 0;
                int memberDeleted = 0;
                StringBuilder memberexpireTime = new StringBuilder(1024);
                StringBuilder pucharseid = new StringBuilder(1024);
                StringBuilder subscriptionid = new StringBuilder(1024);
                int isMigrated = 0;
                DateTime LastLogin = DateTime.MinValue;
                DateTime LastBackup = DateTime.MinValue;
                
                // Calls the instance SetActiveMachine(string) overload, which returns bool, not
                // the extern of the same name.
                if (!SetActiveMachine(memberAccount.CurrentMachineAuth))
                {
                    WorkContext.Instance.LogMgr.WriteLog("Error refreshing member info: impossible to set active machine", LogLevel.WARNING);
                }

                if (GetMemberAuth(this._SocketClient, tempMemberAuth) == 1u)
                {
                    memberAccount.MemberAuth = tempMemberAuth.ToString();
                }
                // An empty CurrentMachineAuth skips the native call through short-circuit
                // evaluation and takes the failure branch.
                if (!string.IsNullOrEmpty(memberAccount.CurrentMachineAuth) && GetMachineBucketDetails(this._SocketClient, memberAccount.CurrentMachineAuth, ref memberQuotaBytes, ref memberUsedBytes, ref memberexpireTimeGmt, ref memberisAutoRenew, ref posapos, ref memberSuspended, ref memberCanceled, ref memberDeleted, memberexpireTime, memberexpireTime.Capacity, pucharseid, subscriptionid, ref isMigrated) == 1u)
                {
                    memberAccount.MemberQuotaBytes = memberQuotaBytes;
                    memberAccount.MemberUsedBytes = memberUsedBytes;
                    memberAccount.expireTimeGmt = memberexpireTimeGmt;
                    DateTime expiryDatetime = DateTime.MinValue;

                    // Parsed with DateTime.TryParse under the current culture; text that does not
                    // parse leaves expireTime as it was.
                    if ( memberexpireTime.Length > 0 && DateTime.TryParse(memberexpireTime.ToString(), out expiryDatetime))
                    {
                        memberAccount.expireTime = expiryDatetime;
                    }

                    memberAccount.isAutoRenew = (memberisAutoRenew == 1);
                    memberAccount.IsSuspended = (memberSuspended == 1);
                    // The canceled and deleted flags both set IsCanceled; for example, canceled 0
                    // with deleted 1 gives true.
                    memberAccount.IsCanceled = (memberCanceled == 1 || memberDeleted == 1);
                    memberAccount.PurchaseId = pucharseid.ToString();
                    memberAccount.SubscriptionId = subscriptionid.ToString();
                    memberAccount.AccountIsMigrated = (isMigrated == 1);
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog("Error refreshing member info: impossible Bucket Details", LogLevel.WARNING);
                    return result;
                }
                // When no statistics buffer comes back, LastLogin and LastBackup stay
                // DateTime.MinValue and are stored as such.
                memberAccount.History = this.GetMemberStats(ref LastLogin, ref LastBackup);
                memberAccount.LastLogin = LastLogin;
                memberAccount.LastBackup = LastBackup;
                UserStatusEnum temp = UserStatusEnum.USER_UNKNOWN_STATUS;
                memberAccount.StatusFlags = UserStatusEnum.USER_UNKNOWN_STATUS;

                // A return other than 1 leaves StatusFlags at USER_UNKNOWN_STATUS. The method
                // still returns true but skips the offline save.
                if (GetUserStatus(ref temp) == 1)
                {
                    memberAccount.StatusFlags = temp;
                   
                }
                else
                {
                    success = false;
                    WorkContext.Instance.LogMgr.WriteLog("Error refreshing member info: impossible to get user status, verify service state (must be running)!", LogLevel.WARNING);
                }

                result = true;

                if (success)
                {
                    memberAccount.LastUpdateInformation = DateTime.Now;
                    memberAccount.SaveOffLineMemberBucketInformation();
                }
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error refreshing member info: " + exception.Message, LogLevel.WARNING);
            }
            return result;
        }

        /// <summary>
        /// Follows RefreshMemberInfo up to the statistics, then derives StatusFlags from the
        /// extended member information. The flags are checked in a fixed priority: deleted,
        /// canceled, suspended, not activated, and only then the native user status. A failed
        /// extended read or status read leaves StatusFlags unknown. The method still returns true
        /// but skips the save.
        /// </summary>
        public bool RefreshMemberInfoEx(OLAccount memberAccount)
        {
            bool result = false;
            bool success = true;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error refreshing member info: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                StringBuilder tempMemberAuth = new StringBuilder(4096);
                UInt64 memberQuotaBytes = 0;
                UInt64 memberUsedBytes = 0;
                UInt64 memberexpireTimeGmt = 0;
                int memberisAutoRenew = 0;
                int posapos = 0;
                int memberSuspended = 0;
                int memberCanceled = 0;
                int memberDeleted = 0;
                StringBuilder memberexpireTime = new StringBuilder(1024);
                StringBuilder pucharseid = new StringBuilder(1024);
                StringBuilder subscriptionid = new StringBuilder(1024);
                int isMigrated = 0;
                DateTime LastLogin = DateTime.MinValue;
                DateTime LastBackup = DateTime.MinValue;

  
                if (!SetActiveMachine(memberAccount.CurrentMachineAuth))
                {
                    WorkContext.Instance.LogMgr.WriteLog("Error refreshing member info: impossible to set active machine", LogLevel.WARNING);
                }

                if (GetMemberAuth(this._SocketClient, tempMemberAuth) == 1u)
                {
                    memberAccount.MemberAuth = tempMemberAuth.ToString();
                }
                if (!string.IsNullOrEmpty(memberAccount.CurrentMachineAuth) && GetMachineBucketDetails(this._SocketClient, memberAccount.CurrentMachineAuth, ref memberQuotaBytes, ref memberUsedBytes, ref memberexpireTimeGmt, ref memberisAutoRenew, ref posapos, ref memberSuspended, ref memberCanceled, ref memberDeleted, memberexpireTime, memberexpireTime.Capacity, pucharseid, subscriptionid, ref isMigrated) == 1u)
                {
                    memberAccount.MemberQuotaBytes = memberQuotaBytes;
                    memberAccount.MemberUsedBytes = memberUsedBytes;
                    memberAccount.expireTimeGmt = memberexpireTimeGmt;
                    DateTime expiryDatetime = DateTime.MinValue;

                    if ( memberexpireTime.Length > 0 && DateTime.TryParse(memberexpireTime.ToString(), out expiryDatetime))
                    {
                        memberAccount.expireTime = expiryDatetime;
                    }

                    memberAccount.isAutoRenew = (memberisAutoRenew == 1);
                    memberAccount.IsSuspended = (memberSuspended == 1);
                    memberAccount.IsCanceled = (memberCanceled == 1 || memberDeleted == 1);
                    memberAccount.PurchaseId = pucharseid.ToString();
                    memberAccount.SubscriptionId = subscriptionid.ToString();
                    memberAccount.AccountIsMigrated = (isMigrated == 1);
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog("Error refreshing member info: impossible Bucket Details", LogLevel.WARNING);
                    return result;
                }
                memberAccount.History = this.GetMemberStats(ref LastLogin, ref LastBackup);
                memberAccount.LastLogin = LastLogin;
                memberAccount.LastBackup = LastBackup;
                UserStatusEnum statusMemberEx = UserStatusEnum.USER_UNKNOWN_STATUS;
                memberAccount.StatusFlags = UserStatusEnum.USER_UNKNOWN_STATUS;

                OLAccountSettings accountSettings = new OLAccountSettings();
                // GetUserInfo overwrites IsCanceled and IsSuspended from the extended information,
                // which is why the bucket flags are combined back in below.
                if (!this.GetUserInfo(ref memberAccount, ref  accountSettings))
                {
                    success = false;
                    WorkContext.Instance.LogMgr.WriteLog("Error refreshing member info: unable to get extended information", LogLevel.WARNING);
                }
                else
                {
                    // For example, bucket suspended 1 with extended suspended 0 gives IsSuspended
                    // true, so StatusFlags becomes USER_SUSPENDED unless the account is deleted or
                    // canceled.
                    memberAccount.IsSuspended = memberAccount.IsSuspended || memberSuspended == 1;
                    memberAccount.IsCanceled = memberAccount.IsCanceled || (memberCanceled == 1 || memberDeleted == 1);
                    if (memberAccount.IsDeleted)
                    {
                        memberAccount.StatusFlags = UserStatusEnum.USER_DELETED;
                    }
                    else if (memberAccount.IsCanceled)
                    {
                        memberAccount.StatusFlags = UserStatusEnum.USER_CANCELED;
                    }
                    else if (memberAccount.IsSuspended)
                    {
                        memberAccount.StatusFlags = UserStatusEnum.USER_SUSPENDED;
                    }
                    else if (!memberAccount.IsActivated)
                    {
                        memberAccount.StatusFlags = UserStatusEnum.USER_STATUS_NEED_ACTIVATE_ACCOUNT;
                    }
                    else if (GetUserStatus(ref statusMemberEx) == 1)
                    {
                        memberAccount.StatusFlags = statusMemberEx;
                    }
                    else
                    {
                        success = false;
                        WorkContext.Instance.LogMgr.WriteLog("Error refreshing member info: impossible to get user status, verify service state (must be running)!", LogLevel.WARNING);
                    }
                }
                
                result = true;

                if (success)
                {
                    memberAccount.LastUpdateInformation = DateTime.Now;
                    memberAccount.SaveOffLineMemberBucketInformation();
                }               
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error refreshing member info: " + exception.Message, LogLevel.WARNING);
            }
            return result;
        }

        public bool RestoreFile(OLFileVersion versionToRestore, string targetPath, GlobalCallBack callback)
        {
            // Starts as true and becomes false for a null version, no channel, a target without a
            // directory, a missing delta file, a native return code of 0, or an exception.
            bool result = true;
            if (versionToRestore == null)
            {
                return false;
            }
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error restoring file: No open channel", LogLevel.WARNING);
                return false;
            }
            try
            {
                // For C:\r\a.txt the directory is C:\r, created if absent and passed to the
                // non-hybrid export as C:\r\. A bare file name gives an empty directory and a root
                // path gives null; both return false without restoring.
                string directoryName = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(directoryName))
                {
                    if (!Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    if (!directoryName.EndsWith("\\"))
                    {
                        directoryName += "\\";
                    }

                    //Hybrid
                    if (versionToRestore is OLHybridFileVersion)
                    {
                        // A hybrid version is rebuilt from its cached .dat file. The file's
                        // directory and name are passed separately, along with the full target
                        // path. Both must exist on disk before the export is called.
                        string LocalStorageRoot = Path.GetDirectoryName((versionToRestore as OLHybridFileVersion).LocalDeltaFileName);
                        string LocalFile = Path.GetFileName((versionToRestore as OLHybridFileVersion).LocalDeltaFileName);
                        if (Directory.Exists(LocalStorageRoot) && File.Exists((versionToRestore as OLHybridFileVersion).LocalDeltaFileName))
                        {
                            uint restoreReturnCode = RestoreHybridFile(this._SocketClient, versionToRestore.File.Machine.Id, versionToRestore.File.Volume.Id, versionToRestore.File.ParentFolder.Id, versionToRestore.File.Id, versionToRestore.Id, LocalStorageRoot, LocalFile, targetPath, callback);
                            if (restoreReturnCode == 0u)
                            {
                                WorkContext.Instance.LogMgr.WriteLog("Unable to find delta Hydrid file, file not restored", LogLevel.WARNING);
                                result = false;
                            }
                        }
                        else
                        {
                            WorkContext.Instance.LogMgr.WriteLog("Unable to find delta file, file not restored", LogLevel.WARNING);
                            result = false;
                        }
                    }
                    else
                    {
                        // Server versions go through the RestoreFile export with the target path,
                        // the version size and the directory with its trailing backslash.
                        uint restoreReturnCode = RestoreFile(this._SocketClient, versionToRestore.File.Machine.Id, versionToRestore.File.Volume.Id, versionToRestore.File.ParentFolder.Id, versionToRestore.File.Id, versionToRestore.Id, targetPath, versionToRestore.Size, directoryName, callback);
                        if (restoreReturnCode == 0u)
                        {
                            WorkContext.Instance.LogMgr.WriteLog("Unable to find delta Hydrid file, file not restored", LogLevel.WARNING);
                            result = false;
                        }
                    }
                }
                else
                {
                    result = false;
                }
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error restoring file:" + exception.Message, LogLevel.WARNING);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Searches every machine in cacheMachines with the query's command text, one native call
        /// each, and decodes the hits. A type 1 hit on a cached volume becomes a folder path for a
        /// second pass through SearchOnFolder, whose files are merged in unless their full path is
        /// already present. Other hits become OLFile objects, filtered by category extensions. A
        /// null query, a blank FileNameConstraint or no channel gives an empty list, and an
        /// exception discards everything.
        /// </summary>
        public IEnumerable<IFile> Search(OLBackupIndexFileSearchQuery query, Dictionary<ulong, IMachine> cacheMachines, Dictionary<ulong, IVolume> cacheVolumes)
        {
            List<IFile> result = new List<IFile>();
            if (query == null || string.IsNullOrWhiteSpace(query.FileNameConstraint) )
            {
                return result;
            }
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error Search: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                IntPtr searchResults = IntPtr.Zero;
                uint bufferLength = 0u;
                UTF8Encoding utf8Encoding = new UTF8Encoding();

                string searchString = query.QueryCommandText;
                

                string PathCache;
                WorkContext.Instance.ContextSettings.TryGetValue("OLLocalCachePath", out PathCache);
                OLBackup TargetOLBackup = new OLBackup()
                {
                    Id = 1,
                    GUID = "aaaaa-aaaaa-aaaaa-aaaaa",
                    Description = "CDP KD Online",
                    ArchiveName = "ONLINE",
                    BackupDateTime = DateTime.MinValue,
                    TargetVolume = new OLVolume()
                    {
                        Id = 0,
                        Fixed = false,
                        VolumeID = string.Empty,
                        VolumeSN = string.Empty
                    }
                };
                // Collects every extension name from every category; an empty list means no
                // extension filtering.
                List<string> ExtensionList = new List<string>();
                if (query.FilterByCategories != null)
                {        
                        foreach(CategoryFBExtension Cat in query.FilterByCategories)
                            foreach (ExtensionFBExtension Ext in Cat.FBExtensions)
                                ExtensionList.Add(Ext.extName);
                }

                List<OLBackupIndexFileSearchQuery> pathSearchQuery = new List<OLBackupIndexFileSearchQuery>();
                string tempPath;

                foreach (KeyValuePair<ulong, IMachine> currentMachine in cacheMachines)
                {
                    // Each machine's buffer starts with 4 unread bytes followed by an int32 hit
                    // count. offset is reset for every machine, while bufferLength is overwritten
                    // by each call.
                    int offset = 4;
                    searchResults = Search(this._SocketClient, currentMachine.Key, searchString, ref bufferLength);
                    if (searchResults != IntPtr.Zero)
                    {   
                        byte[] buffer = new byte[bufferLength];
                        Marshal.Copy(searchResults, buffer, 0, (int)bufferLength);
                        uint resultCount = (uint)BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        // Each hit has a 60-byte fixed part, 8+8+8+4+8+8+4+8+4: machine, volume,
                        // folder, content type, file id, version id, timestamp, size and file map
                        // size. An int32-length path and an int32-length file name follow. A
                        // 3-byte path and a 5-byte name give 60+4+3+4+5 = 76 bytes.
                        for (int i = 0; i < resultCount; i++)
                        {
                            OLFile foundFile = new OLFile();
                            bool doProcess = true;
                            
                            ulong filemachineid = (ulong)BitConverter.ToInt64(buffer, offset);
                            offset += 8;
                            
                            ulong filevolumeid = (ulong)BitConverter.ToInt64(buffer, offset);
                            offset += 8;
                            
                            ulong filefolderid = (ulong)BitConverter.ToInt64(buffer, offset);
                            offset += 8;
                            
                            int contenType = BitConverter.ToInt32(buffer, offset);
                            offset += 4;
                            
                            ulong fileid = (ulong)BitConverter.ToInt64(buffer, offset);
                            
                            offset += 8;
                            
                            ulong fileversionId = (ulong)BitConverter.ToInt64(buffer, offset);
                            offset += 8;
                            
                            uint timestamp = (uint)BitConverter.ToInt32(buffer, offset);
                            offset += 4;
                            
                            ulong versionsize = (ulong)BitConverter.ToInt64(buffer, offset);
                            offset += 8;
                            
                            int filemapsize = BitConverter.ToInt32(buffer, offset);
                            offset += 4;
                            
                            int pathLength = BitConverter.ToInt32(buffer, offset);
                            offset += 4;
                            byte[] pathBytes = new byte[pathLength];
                            Array.Copy(buffer, offset, pathBytes, 0, pathLength);
                            tempPath = utf8Encoding.GetString(pathBytes);
                            offset += pathLength;
                            
                            int filenameLength = BitConverter.ToInt32(buffer, offset);
                            offset += 4;
                            byte[] filenameBytes = new byte[filenameLength];
                            Array.Copy(buffer, offset, filenameBytes, 0, filenameLength);
                            string filename = utf8Encoding.GetString(filenameBytes);
                            offset += filenameLength;
                            // A type 1 hit whose volume is in the cache becomes a folder query and
                            // is skipped with continue. When the volume is not cached, the hit
                            // falls through to the file handling below.
                            if (contenType == 1)
                            {
                                IVolume curentVolume = null;
                                cacheVolumes.TryGetValue(filevolumeid, out curentVolume);
                                if (curentVolume != null)
                                {
                                    // A mount point ending in :\ is joined with the path minus its
                                    // leading backslash, so C:\ and \Docs give C:\Docs. Any other
                                    // mount point contributes only its last character plus :\, so
                                    // VOLD and Docs give D:\Docs.
                                    string fullpath;
                                    //replace volume mount point by the new one and s
                                    if (curentVolume.MountPoint.EndsWith(":\\"))
                                    {
                                        if (tempPath.StartsWith("\\"))
                                        {
                                            fullpath = curentVolume.MountPoint + tempPath.Substring(1);
                                        }
                                        else
                                        {
                                            fullpath = curentVolume.MountPoint + tempPath;
                                        }
                                    }
                                    else
                                    {
                                        string mountletter = curentVolume.MountPoint.Substring(curentVolume.MountPoint.Length - 1);
                                        string temppath2;
                                        if (tempPath.StartsWith("\\"))
                                        {
                                            temppath2 = tempPath.Substring(1);
                                        }
                                        else
                                        {
                                            temppath2 = tempPath;
                                        }

                                        // mountletter is a single character, so it ends in a
                                        // backslash only when the mount point does. In that case
                                        // the path is appended to that backslash alone, without a
                                        // drive letter.
                                        if (mountletter.EndsWith("\\"))
                                        {
                                            fullpath = mountletter + temppath2;
                                        }
                                        else
                                        {
                                            fullpath = mountletter + ":\\" + temppath2;
                                        }
                                    }
                                    // The folder query carries the same category filter, so
                                    // SearchOnFolder applies the same extension rules to the
                                    // folder's files.
                                    pathSearchQuery.Add(new OLBackupIndexFileSearchQuery() { FileNameConstraint = fullpath, FilterByCategories = query.FilterByCategories });
                                    continue;
                                }
                            }
                            // With a filter active, a file name without an extension is excluded.
                            // Otherwise the extension, lower-cased and without its dot, is
                            // compared with each entry lower-cased; for example, Report.PDF gives
                            // pdf, which matches an entry PDF.
                            if (ExtensionList.Count > 0)
                            {
                                string ext = Path.GetExtension(filename);
                                if (ext != null)
                                {
                                    string tempExt = null;
                                    string ExtTest = ext.ToLower();
                                    doProcess = false;
                                    if (!string.IsNullOrEmpty(ExtTest))
                                    {
                                        ExtTest = ExtTest.Remove(0, 1);
                                        tempExt = ExtensionList.FirstOrDefault(x => x.ToLower() == ExtTest);
                                        if (tempExt != null)
                                        {
                                            doProcess = true;
                                        }
                                    }
                                }
                            }

                            if (doProcess)
                            {
                                DateTimeOffset dateTimeOffset = new DateTimeOffset(new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime());
                                dateTimeOffset = dateTimeOffset.AddSeconds(timestamp);

                                foundFile.Id = fileid;
                                foundFile.Name = filename;
                                foundFile.Extension = Path.GetExtension(foundFile.Name);

                                IVolume curentVolume = null;
                                cacheVolumes.TryGetValue(filevolumeid, out curentVolume);
                                // The file is added before its volume is looked up. A hit on an
                                // uncached volume is therefore returned with no Machine, Volume or
                                // ParentFolder, and only a log line marks it.
                                result.Add(foundFile);
                                if (curentVolume == null)
                                {

                                    WorkContext.Instance.LogMgr.WriteLog("unable to find volume #" + filevolumeid.ToString(CultureInfo.InvariantCulture) + " in cache", LogLevel.INFORM);
                                }
                                else
                                {
                                    string fullpath;
                                    //replace volume mount point by the new one and s
                                    if (curentVolume.MountPoint.EndsWith(":\\"))
                                    {
                                        if (tempPath.StartsWith("\\"))
                                        {
                                            fullpath = curentVolume.MountPoint + tempPath.Substring(1);
                                        }
                                        else
                                        {
                                            fullpath = curentVolume.MountPoint + tempPath;
                                        }
                                    }
                                    else
                                    {
                                        string mountletter = curentVolume.MountPoint.Substring(curentVolume.MountPoint.Length - 1);
                                        string temppath2;
                                        if (tempPath.StartsWith("\\"))
                                        {
                                            temppath2 = tempPath.Substring(1);
                                        }
                                        else
                                        {
                                            temppath2 = tempPath;
                                        }

                                        if (mountletter.EndsWith("\\"))
                                        {
                                            fullpath = mountletter + temppath2;
                                        }
                                        else
                                        {
                                            fullpath = mountletter + ":\\" + temppath2;
                                        }
                                    }
                                    foundFile.Machine = curentVolume.Machine;

                                    foundFile.ParentFolder = new OLFolder()
                                    {
                                        FullPath = fullpath,
                                        Id = filefolderid,
                                        Machine = curentVolume.Machine,
                                        Volume = curentVolume
                                    };
                                    foundFile.Volume = curentVolume;
                                }
                                // A version id of 0 leaves LastBackupedVersion unset. Otherwise
                                // the version gets the hit's time, a size of 0 and this call's
                                // TargetOLBackup, and a strictly newer local hybrid version
                                // replaces it.
                                OLFileVersion lastVersion = new OLFileVersion() {Id = fileversionId};
                                if (lastVersion.Id > 0)
                                {
                                    foundFile.LastBackupedVersion = lastVersion;
                                    lastVersion.ModificationDateTime = dateTimeOffset.LocalDateTime;
                                    lastVersion.Size = 0;
                                    lastVersion.File = foundFile;
                                    lastVersion.Backup = TargetOLBackup;

                                    OLHybridFileVersion LocalFile = GetLastHybridFileVersion(foundFile, PathCache);
                                    if (LocalFile != null)
                                    {
                                        if (LocalFile.ModificationDateTime > foundFile.LastBackupedVersion.ModificationDateTime)
                                        {
                                            foundFile.LastBackupedVersion = LocalFile;
                                        }
                                    }
                                }
                            }
                        }
                        // Freed only when the pointer was nonzero, after all hits for this machine
                        // are decoded.
                        FreeBuffer(searchResults);
                    }
                }

                if (pathSearchQuery.Any())
                {
                    List<IFile> filesResult = SearchOnFolder(pathSearchQuery, query, cacheMachines, cacheVolumes);
                    foreach (IFile file in filesResult)
                    {
                        // Each folder result is checked against everything already in result,
                        // including earlier folder results, by FileFullPath ignoring case. Only
                        // the first file per path is kept.
                        if (!result.Any(x => string.Compare(x.FileFullPath, file.FileFullPath, StringComparison.OrdinalIgnoreCase) == 0))
                        {
                            result.Add(file);
                        }
                    }
                }

                // A constraint with :\ after its first character, such as C:\Docs, keeps only
                // files whose FileFullPath starts with it, ignoring case. A constraint like report
                // has no :\ and skips the filter. Either way the result is sorted by FileFullPath.
                int index = query.FileNameConstraint.IndexOf(":\\", StringComparison.OrdinalIgnoreCase);
                if (index > 0)
                {
                    CompareInfo cmpTitle = CultureInfo.CurrentCulture.CompareInfo;
                    IEnumerable<IFile> filteredResult = result.Where(x => x != null && !string.IsNullOrEmpty(x.FileFullPath) && cmpTitle.IsPrefix(x.FileFullPath, query.FileNameConstraint, CompareOptions.OrdinalIgnoreCase));
                    result = filteredResult.OrderBy(x => x.FileFullPath).ToList();
                }
                else
                {
                    result = result.OrderBy(x => x.FileFullPath).ToList();
                }
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error Search:" + exception.Message, LogLevel.WARNING);
                result = new List<IFile>();
                return result;
            }
            return result;
        }

        /// <summary>
        /// Finds the saved subfolder named by query.FileNameConstraint by searching its parent path
        /// and listing the children of each folder hit. The query object is changed in place:
        /// FileNameConstraint is set to the parent path before QueryCommandText is read and is not
        /// restored afterwards. Only child folders whose FullPath equals the original constraint,
        /// ignoring case, are returned, one set per hit.
        /// </summary>
        public IEnumerable<ISavedItem> SearchFromVirtualFolder(OLBackupIndexFileSearchQuery query, Dictionary<ulong, IMachine> cacheMachines, Dictionary<ulong, IVolume> cacheVolumes)
        {
            List<ISavedItem> result = new List<ISavedItem>();
            if (query == null || string.IsNullOrWhiteSpace(query.FileNameConstraint))
            {
                return result;
            }
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error Search: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                var directory = new DirectoryInfo(query.FileNameConstraint);
                var currentFileNameConstraint = query.FileNameConstraint;
                // For C:\Docs\Old the search runs on C:\Docs. A root such as C:\ has no parent and
                // is searched as it is.
                query.FileNameConstraint = directory.Parent != null ? directory.Parent.FullName : directory.FullName;

                IntPtr searchResults = IntPtr.Zero;
                uint bufferLength = 0u;
                UTF8Encoding utf8Encoding = new UTF8Encoding();

                var searchString = query.QueryCommandText;
                string PathCache;
                WorkContext.Instance.ContextSettings.TryGetValue("OLLocalCachePath", out PathCache);
                List<string> ExtensionList = new List<string>();
                if (query.FilterByCategories != null)
                {
                    foreach (CategoryFBExtension Cat in query.FilterByCategories)
                        foreach (ExtensionFBExtension Ext in Cat.FBExtensions)
                            ExtensionList.Add(Ext.extName);
                }

                foreach (KeyValuePair<ulong, IMachine> currentMachine in cacheMachines)
                {
                    int offset = 4;
                    searchResults = Search(this._SocketClient, currentMachine.Key, searchString, ref bufferLength);
                    if (searchResults != IntPtr.Zero)
                    {
                        byte[] buffer = new byte[bufferLength];
                        Marshal.Copy(searchResults, buffer, 0, (int)bufferLength);
                        uint resultCount = (uint)BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        for (int i = 0; i < resultCount; i++)
                        {
                            var filemachineid = (ulong)BitConverter.ToInt64(buffer, offset);
                            offset += 8;

                            var filevolumeid = (ulong)BitConverter.ToInt64(buffer, offset);
                            offset += 8;

                            var filefolderid = (ulong)BitConverter.ToInt64(buffer, offset);
                            offset += 8;

                            int contenType = BitConverter.ToInt32(buffer, offset);
                            offset += 4;

                            var fileid = (ulong)BitConverter.ToInt64(buffer, offset);
                            offset += 8;

                            var fileversionId = (ulong)BitConverter.ToInt64(buffer, offset);
                            offset += 8;

                            var timestamp = (uint)BitConverter.ToInt32(buffer, offset);
                            offset += 4;

                            var versionsize = (ulong)BitConverter.ToInt64(buffer, offset);
                            offset += 8;

                            var filemapsize = BitConverter.ToInt32(buffer, offset);
                            offset += 4;

                            int pathLength = BitConverter.ToInt32(buffer, offset);
                            offset += 4;
                            byte[] pathBytes = new byte[pathLength];
                            Array.Copy(buffer, offset, pathBytes, 0, pathLength);
                            var Path = utf8Encoding.GetString(pathBytes);
                            offset += pathLength;

                            int filenameLength = BitConverter.ToInt32(buffer, offset);
                            offset += 4;
                            byte[] filenameBytes = new byte[filenameLength];
                            Array.Copy(buffer, offset, filenameBytes, 0, filenameLength);
                            string filename = utf8Encoding.GetString(filenameBytes);
                            offset += filenameLength;

                            // Only type 1 hits are used, and each one costs a GetChildren call.
                            // The built folder's FullPath is the parent path, so its children's
                            // FullPath values, such as C:\Docs\Old, can be compared with the
                            // original constraint.
                            if (contenType == 1)
                            {
                                var folder = new OLFolder();
                                folder.Id = filefolderid;
                                folder.Name = Path;
                                folder.ParentFolder = null;

                                IVolume curentVolume;
                                // Volume and machine come from the caches and stay null when
                                // absent. GetChildren then fails on folder.Machine.Id inside its
                                // own catch and returns an empty list for this hit.
                                if (cacheVolumes.TryGetValue(filevolumeid, out curentVolume))
                                {
                                    folder.Volume = curentVolume;
                                }
                                IMachine machine;
                                if (cacheMachines.TryGetValue(filemachineid, out machine))
                                {
                                    folder.Machine = machine;
                                }
                                folder.FullPath = query.FileNameConstraint;

                                IEnumerable<ISavedItem> sons = GetChildren(folder);
                                // The as OLFolder test keeps files among the children out of the
                                // result.
                                var fileList = sons.Where(x => x is OLFolder && string.Compare((x as OLFolder).FullPath, currentFileNameConstraint, StringComparison.InvariantCultureIgnoreCase) == 0);
                                result.AddRange(fileList);

                            }
                        }
                        FreeBuffer(searchResults);
                    }
                }
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error Search from virtual folder :" + exception.Message, LogLevel.WARNING);
                result = new List<ISavedItem>();
                return result;
            }
            return result;
        }

        /// <summary>
        /// Runs one native search for each pair of folder query and cached machine, so three
        /// folders and two machines make six calls. It keeps only hits whose content type is not 1.
        /// Each kept file passes the base query's extension filter and is built as in Search. It
        /// has no channel check of its own and is only called from Search, after that check. An
        /// exception discards every result.
        /// </summary>
        private List<IFile> SearchOnFolder(ICollection<OLBackupIndexFileSearchQuery> listFolderQueries, OLBackupIndexFileSearchQuery baseQuery, IDictionary<ulong, IMachine> cacheMachines, IDictionary<ulong, IVolume> cacheVolumes)
        {
            List<IFile> result = new List<IFile>();
            if (baseQuery == null || listFolderQueries == null || listFolderQueries.Count == 0)
            {
                return result;
            }

            try
            {
                string PathCache;
                WorkContext.Instance.ContextSettings.TryGetValue("OLLocalCachePath", out PathCache);
                OLBackup TargetOLBackup = new OLBackup()
                {
                    Id = 1,
                    GUID = "aaaaa-aaaaa-aaaaa-aaaaa",
                    Description = "CDP KD Online",
                    ArchiveName = "ONLINE",
                    BackupDateTime = DateTime.MinValue,
                    TargetVolume = new OLVolume()
                    {
                        Id = 0,
                        Fixed = false,
                        VolumeID = string.Empty,
                        VolumeSN = string.Empty
                    }
                };
                List<string> ExtensionList = new List<string>();
                if (baseQuery.FilterByCategories != null)
                {
                    foreach (CategoryFBExtension Cat in baseQuery.FilterByCategories)
                        foreach (ExtensionFBExtension Ext in Cat.FBExtensions)
                            ExtensionList.Add(Ext.extName);
                }

                uint nBytesRecvd;
                int pos;
                UTF8Encoding utf8Encoding = new UTF8Encoding();
                foreach (OLBackupIndexFileSearchQuery currentQuery in listFolderQueries)
                {
                    foreach (KeyValuePair<ulong, IMachine> currentMachine in cacheMachines)
                    {
                        nBytesRecvd = 0u;
                        // Each buffer starts with 4 unread bytes and an int32 hit count, with hits
                        // laid out as in Search. pos and nBytesRecvd are reset for every call.
                        pos = 4;
                        IntPtr searchResults = Search(this._SocketClient, currentMachine.Key, currentQuery.QueryCommandText, ref nBytesRecvd);
                        if (searchResults != IntPtr.Zero)
                        {
                            byte[] buffer = new byte[nBytesRecvd];
                            Marshal.Copy(searchResults, buffer, 0, (int)nBytesRecvd);
                            uint resultCount = (uint)BitConverter.ToInt32(buffer, pos);
                            pos += 4;
                            for (int i = 0; i < resultCount; i++)
                            {
                                OLFile foundFile = new OLFile();
                                bool doProcess = true;

                                ulong filemachineid = (ulong)BitConverter.ToInt64(buffer, pos);
                                pos += 8;

                                ulong filevolumeid = (ulong)BitConverter.ToInt64(buffer, pos);
                                pos += 8;
                                
                                ulong filefolderid = (ulong)BitConverter.ToInt64(buffer, pos);
                                pos += 8;
                                
                                int contenType = BitConverter.ToInt32(buffer, pos);
                                pos += 4;
                                
                                ulong fileid = (ulong)BitConverter.ToInt64(buffer, pos);
                                
                                pos += 8;
                                
                                ulong fileversionId = (ulong)BitConverter.ToInt64(buffer, pos);
                                pos += 8;

                                uint timestamp = (uint)BitConverter.ToInt32(buffer, pos);
                                pos += 4;
                                
                                ulong versionsize = (ulong)BitConverter.ToInt64(buffer, pos);
                                pos += 8;
                               
                                int filemapsize = BitConverter.ToInt32(buffer, pos);
                                pos += 4;
                                
                                int pathLength = BitConverter.ToInt32(buffer, pos);
                                pos += 4;
                                byte[] pathBytes = new byte[pathLength];
                                Array.Copy(buffer, pos, pathBytes, 0, pathLength);
                                string path = utf8Encoding.GetString(pathBytes);
                                pos += pathLength;

                                int filenameLength = BitConverter.ToInt32(buffer, pos);
                                pos += 4;
                                byte[] filenameBytes = new byte[filenameLength];
                                Array.Copy(buffer, pos, filenameBytes, 0, filenameLength);
                                string filename = utf8Encoding.GetString(filenameBytes);
                                pos += filenameLength;
                                // Type 1 hits are skipped here, so folders found inside a folder
                                // do not start a further pass.
                                if (contenType != 1)
                                {
                                    if (ExtensionList.Count > 0)
                                    {
                                        string ext = Path.GetExtension(filename);
                                        if (ext != null)
                                        {
                                            string tempExt = null;
                                            string ExtTest = ext.ToLower();
                                            doProcess = false;
                                            if (!string.IsNullOrEmpty(ExtTest))
                                            {
                                                ExtTest = ExtTest.Remove(0, 1);
                                                tempExt = ExtensionList.FirstOrDefault(x => x.ToLower() == ExtTest);
                                                if (tempExt != null)
                                                {
                                                    doProcess = true;
                                                }
                                            }
                                        }
                                    }

                                    if (doProcess)
                                    {

                                        DateTimeOffset dateTimeOffset = new DateTimeOffset(new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime());
                                        dateTimeOffset = dateTimeOffset.AddSeconds(timestamp);

                                        foundFile.Id = fileid;
                                        foundFile.Name = filename;
                                        foundFile.Extension = Path.GetExtension(foundFile.Name);

                                        IVolume curentVolume = null;
                                        cacheVolumes.TryGetValue(filevolumeid, out curentVolume);
                                        result.Add(foundFile);
                                        if (curentVolume == null)
                                        {

                                            WorkContext.Instance.LogMgr.WriteLog("unable to find volume #" + filevolumeid.ToString(CultureInfo.InvariantCulture) + " in cache", LogLevel.INFORM);
                                        }
                                        else
                                        {
                                            string fullpath;
                                            //replace volume mount point by the new one and s
                                            if (curentVolume.MountPoint.EndsWith(":\\"))
                                            {
                                                if (path.StartsWith("\\"))
                                                {
                                                    fullpath = curentVolume.MountPoint + path.Substring(1);
                                                }
                                                else
                                                {
                                                    fullpath = curentVolume.MountPoint + path;
                                                }
                                            }
                                            else
                                            {
                                                string mountletter = curentVolume.MountPoint.Substring(curentVolume.MountPoint.Length - 1);
                                                string temppath2;
                                                if (path.StartsWith("\\"))
                                                {
                                                    temppath2 = path.Substring(1);
                                                }
                                                else
                                                {
                                                    temppath2 = path;
                                                }

                                                if (mountletter.EndsWith("\\"))
                                                {
                                                    fullpath = mountletter + temppath2;
                                                }
                                                else
                                                {
                                                    fullpath = mountletter + ":\\" + temppath2;
                                                }
                                            }

                                            foundFile.Machine = curentVolume.Machine;

                                            foundFile.ParentFolder = new OLFolder()
                                            {
                                                FullPath = fullpath,
                                                Id = filefolderid,
                                                Machine = curentVolume.Machine,
                                                Volume = curentVolume
                                            };
                                            foundFile.Volume = curentVolume;
                                        }

                                        OLFileVersion lastVersion = new OLFileVersion() { Id = fileversionId };
                                        if (lastVersion.Id > 0)
                                        {
                                            foundFile.LastBackupedVersion = lastVersion;
                                            lastVersion.ModificationDateTime = dateTimeOffset.LocalDateTime;
                                            lastVersion.Size = 0;
                                            lastVersion.File = foundFile;
                                            lastVersion.Backup = TargetOLBackup;

                                            OLHybridFileVersion LocalFile = GetLastHybridFileVersion(foundFile, PathCache);
                                            if (LocalFile != null)
                                            {
                                                if (LocalFile.ModificationDateTime > foundFile.LastBackupedVersion.ModificationDateTime)
                                                {
                                                    foundFile.LastBackupedVersion = LocalFile;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            FreeBuffer(searchResults);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error Search:" + exception.Message, LogLevel.WARNING);
                result = new List<IFile>();
                return result;
            }
            return result;
        }


        /// <summary>
        /// True only when VerifyServer returns true and reports a maintenance value of 0. A failed
        /// check, any other maintenance value or an exception gives false.
        /// </summary>
        public bool ServerIsReady()
        {
            bool Ok = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error refreshing member info: No open channel", LogLevel.WARNING);
                return Ok;
            }
            try
            {
                int maintenance=0;
                StringBuilder reason  =new StringBuilder(1024);
                if (VerifyServer(this._SocketClient, reason, ref maintenance))
                {
                    Ok = (maintenance == 0);
                    WorkContext.Instance.LogMgr.WriteLog((maintenance!=0) ? "Server is maintenance mode" : "Server is ready to use", LogLevel.WARNING);
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog("Unable to check server state", LogLevel.WARNING);
                }
               
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Unable to check server state General Exception : " + ex.Message, LogLevel.WARNING);
            }


            return Ok;
        }

        /// <summary>
        /// Wraps the extern overload of the same name. RefreshMemberInfo passes CurrentMachineAuth
        /// as machineID.
        /// </summary>
        public bool SetActiveMachine(string machineID)
        {
            bool result = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error setting active machine: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                result = (SetActiveMachine(this._SocketClient, machineID) == 1);
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error setting active machine: " + exception.Message, LogLevel.WARNING);
            }
            return result;
        }

        /// <summary>
        /// No try/catch, so exceptions from the export reach the caller; the native BOOL is
        /// returned as it is.
        /// </summary>
        [Obsolete("unused method")]
        public bool SetMachinePlanWrapper(string servicetag, string sku, string license, string activation, bool upgrade, bool autoextend)
        {
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error Set Machine Plan: No open channel", LogLevel.WARNING);
                return false;
            }
            bool result = SetMachinePlanEx(this._SocketClient, servicetag, sku, license, activation, upgrade, autoextend);

            if (!result)
            {
                WorkContext.Instance.LogMgr.WriteLog("Unable to Set Machine Plan", LogLevel.WARNING);
            }

            return result;
        }
        
        /// <summary>
        /// Sends the settings fields positionally. The eighth, declared as phone, carries
        /// customernumber, and GetAccountInfo reads that same slot back into customernumber, so the
        /// two stay symmetric.
        /// </summary>
        public bool UpdateAccountInfo(OLAccountSettings memberAccountSettings)
        {
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error Update Account Info: No open channel", LogLevel.WARNING);
                return false;
            }
            bool result = false;
            try
            {
                int ret = UpdateAccountInformation(this._SocketClient, memberAccountSettings.accountname, memberAccountSettings.address1, memberAccountSettings.address2, memberAccountSettings.city, memberAccountSettings.state, memberAccountSettings.postal, memberAccountSettings.country, memberAccountSettings.customernumber);
                result = (ret == 1);
                if (!result)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Unable to update Account Information", LogLevel.WARNING);
                }
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Unable to update Account Information : " + exception.Message, LogLevel.WARNING);
            }
            return result;
        }

        /// <summary>
        /// Sends the settings' service tag and license key. The native reason is only logged and
        /// never returned to the caller.
        /// </summary>
        public bool UpdateLicenseKey(OLAccountSettings memberAccountSettings)
        {
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error to update license info: No open channel", LogLevel.WARNING);
                return false;
            }
            bool result = false;
            try
            {
                int reasoncode = 0;
                uint ret = UpdateLicenceKey(this._SocketClient, memberAccountSettings.servicetag, memberAccountSettings.licensekey, ref reasoncode);
                result = (ret == 1);
                if (!result)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Unable to update license info : " + reasoncode, LogLevel.WARNING);
                }
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Unable to update license info : " + exception.Message, LogLevel.WARNING);
            }
            return result;
        }

        /// <summary>
        /// result reports whether the native check returned 1, and machineFound is set from found
        /// == 1 on its own. machineAuth is copied from the builder even on failure, so it holds
        /// whatever text the call left there.
        /// </summary>
        public bool CheckMemberMachineLicense(string serviceTag, out bool machineFound, out string machineAuth)
        {

            machineAuth = string.Empty;
            machineFound = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error to check migration information: No open channel", LogLevel.WARNING);
                return false;
            }
            bool result = false;
            try
            {
                int Found = 0;
                int reasoncode = 0;
                StringBuilder temp = new StringBuilder(1024);
                uint ret = CheckMemberMachineLicense(this._SocketClient, serviceTag, temp, ref Found, ref reasoncode);
                result = (ret==1);
                machineFound = (Found==1);
                if (!result)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Unable to check migration information : " + reasoncode, LogLevel.WARNING);
                }
                machineAuth = temp.ToString();
                
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Unable to check migration information : " + exception.Message, LogLevel.WARNING);
            }
            return result;
        }

        /// <summary>
        /// Fills the settings object only when the native return is 1; on failure its fields keep
        /// their old values. The ref is never reassigned, so the caller's object is changed in
        /// place. Each builder has 1024 characters, and no size is passed.
        /// </summary>
        public bool GetAccountInfo(ref OLAccountSettings memberAccountSettings)
        {
            bool result = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error Update Account Info: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                StringBuilder accountname = new StringBuilder(1024);
                StringBuilder address1 = new StringBuilder(1024);
                StringBuilder address2 = new StringBuilder(1024);
                StringBuilder city = new StringBuilder(1024);
                StringBuilder state = new StringBuilder(1024);
                StringBuilder postal = new StringBuilder(1024);
                StringBuilder country = new StringBuilder(1024);
                StringBuilder customernumber = new StringBuilder(1024);
                int ret = GetAccountInformation(this._SocketClient, accountname, address1, address2, city, state, postal, country, customernumber);
                result = (ret == 1);
                if (!result)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Unable to update Account Information", LogLevel.WARNING);
                    return result;
                }
                memberAccountSettings.accountname = accountname.ToString();
                memberAccountSettings.address1 = address1.ToString();
                memberAccountSettings.address2 = address2.ToString();
                memberAccountSettings.city = city.ToString();
                memberAccountSettings.state = state.ToString();
                memberAccountSettings.postal = postal.ToString();
                memberAccountSettings.country = country.ToString();
                memberAccountSettings.customernumber = customernumber.ToString();
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Unable Get Account Information exception thrown " + exception.Message, LogLevel.WARNING);
            }
            return result;
        }

        /// <summary>
        /// Sends the account's Login and PassWord with the contact fields from the settings,
        /// putting customernumber in the phone slot. The result is true only on a native return of
        /// 1.
        /// </summary>
        public bool UpdateUserInfo(OLAccount memberAccount, OLAccountSettings memberSettingsAccount)
        {
            bool result = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error Update User Info: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                int ret = UpdateMemberExtendedInfo(this._SocketClient, memberAccount.Login, memberAccount.PassWord, memberSettingsAccount.emailaddress, memberSettingsAccount.language, memberSettingsAccount.firstname, memberSettingsAccount.lastname, memberSettingsAccount.customernumber);
                result = (ret == 1);
                if (!result)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Unable to update member Information reason ", LogLevel.WARNING);
                }
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Unable to update member Information exception thrown " + exception.Message, LogLevel.WARNING);
            }
            return result;
        }

        /// <summary>
        /// On a native return of 1, writes the account's JoinDate and its activated, deleted,
        /// canceled and suspended flags. It also copies username to accountname and phone to
        /// homenumber in the settings. On failure nothing is written. Both ref parameters are only
        /// mutated, never reassigned.
        /// </summary>
        public bool GetUserInfo(ref OLAccount memberAccount, ref OLAccountSettings memberSettingsAccount)
        {
            bool result = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error Get User Info: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                StringBuilder email = new StringBuilder(1024);
                StringBuilder language = new StringBuilder(1024);
                StringBuilder firstname = new StringBuilder(1024);
                StringBuilder lastname = new StringBuilder(1024);
                StringBuilder phone = new StringBuilder(1024);
                StringBuilder username = new StringBuilder(1024);
                UInt64 joindate = 0;
                UInt64 lastlogin = 0;
                uint suspended = 0;
                uint canceled = 0;
                uint deleted = 0;
                uint activated = 0;
                uint corpadmin = 0;
                uint billingcontract = 0;
        
                int ret = GetMemberExtendedInformation(this._SocketClient, username, email, language,  firstname, lastname, phone, ref joindate, ref lastlogin, ref suspended, ref canceled, ref deleted, ref activated, ref corpadmin, ref billingcontract);
                result = (ret == 1);
                if (!result)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Unable to get member Information reason ", LogLevel.WARNING);
                    return result;
                }
                DateTimeOffset dateTimeOffset = new DateTimeOffset(new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime());
                // UInt64.MaxValue marks an absent join date, and any other value is Unix epoch
                // seconds. A value past the DateTime range throws into the catch, which leaves
                // result true with the fields below unset.
                if (joindate < UInt64.MaxValue)
                    memberAccount.JoinDate = dateTimeOffset.AddSeconds(joindate).LocalDateTime;

                memberAccount.IsActivated = (activated == 1);
                memberAccount.IsDeleted = (deleted == 1);
                memberAccount.IsCanceled = (canceled == 1);
                memberAccount.IsSuspended = (suspended == 1);

                memberSettingsAccount.accountname = username.ToString();
                memberSettingsAccount.emailaddress = email.ToString();
                memberSettingsAccount.language = language.ToString();
                memberSettingsAccount.firstname = firstname.ToString();
                memberSettingsAccount.lastname = lastname.ToString();
                memberSettingsAccount.homenumber = phone.ToString();
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Unable to get member Information exception thrown " + exception.Message, LogLevel.WARNING);
            }
            return result;
        }

        /// <summary>
        /// Replaces each machine's MachineAuth with what GetMachineInformation writes for its id,
        /// one native call per machine. The native return value is not checked, so a machine gets
        /// an empty string when nothing is written. result only reports that the loop finished
        /// without an exception.
        /// </summary>
        public bool UpdateMachineList(ref List<OLMachine> currentMachineList)
        {
            bool result = false;
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting machines: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                foreach (OLMachine currentMachine in currentMachineList)
                {
                    StringBuilder tempMachineAuth = new StringBuilder(4096);
                    GetMachineInformation(this._SocketClient, (long)currentMachine.Id, tempMachineAuth);
                    currentMachine.MachineAuth = tempMachineAuth.ToString();
                }
                result = true;
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Unable to update Machine List exception thrown " + exception.Message, LogLevel.WARNING);
            }
            return result;
        }

        /// <summary>
        /// Same flow as PurchaseStorage, bound to the Upgrade export, with the same silent catch.
        /// </summary>
        [Obsolete("Flow has changed all element thu cleverbridge and kinetic")]
        public bool UpgradeStorage(string servicetag, string productcode, string sku, string country, string state, string cardnumber, string expiry, string crc, long price, ref int reasoncode)
        {
            bool result = false;
            try
            {
                if (this._SocketClient == IntPtr.Zero)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Error Upgrade Storage: No open channel", LogLevel.WARNING);
                    return result;
                }

                int temp = 0;
                int ret = Upgrade(this._SocketClient, servicetag, productcode, sku, country, state, cardnumber, expiry, crc, price, ref temp);
                result = (ret == 1);
                if (!result)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Unable to Upgrade storage", LogLevel.WARNING);
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// True only when the native return is 1 and IsEnabled is 1. A return other than 1 is
        /// logged; any exception is swallowed and gives false.
        /// </summary>
        public bool WebPortalIsReady()
        {
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error refreshing member info: No open channel", LogLevel.WARNING);
                return false;
            }
            bool Ok = false;
            try
            {
                int IsEnabled = 0;
                int ret = WebPortalIsEnabled(this._SocketClient, ref IsEnabled);
                if (ret==1)
                {
                    Ok = (IsEnabled == 1);
                    WorkContext.Instance.LogMgr.WriteLog(!Ok  ? "Web Portal is maintenance mode" : "Web Portal is ready to use", LogLevel.DEBUG);
                }
                else
                {
                    
                    WorkContext.Instance.LogMgr.WriteLog("Unable to check Web Portal state", LogLevel.WARNING);
                }
            }
            catch {}
            return Ok;
        }


        /// <summary>
        /// Depth-first walk: each subfolder is explored fully before the next sibling, and
        /// recursion depth equals folder depth. Each file's LastBackupedVersion, which may be a
        /// hybrid version, is added when the filter is empty or matches. A null extensionsFilter
        /// throws on the first file reached.
        /// </summary>
        private void ExploreFolder(OLFolder folder, List<string> extensionsFilter, List<IFileVersion> result)
        {
            IEnumerable<ISavedItem> listSons = this.GetChildren(folder);
            foreach (ISavedItem son in listSons)
            {
                var itemFolder = son as OLFolder;
                var itemFile = son as OLFile;
                if (itemFolder != null)
                {
                    this.ExploreFolder(itemFolder, extensionsFilter,result);
                }
                else if (itemFile != null)
                {
                    // For example, Report.DOC has the extension .DOC, compared as doc, and matches
                    // a filter entry Doc. A file with no extension matches only an empty entry.
                    if (extensionsFilter.Count > 0)
                    {
                        string tempExt = null;
                        // The filter entries have no leading dot, for example "doc", as in
                        // Search, so the dot of Extension is left out of the comparison.
                        tempExt = extensionsFilter.FirstOrDefault(x => x.ToLower() == itemFile.Extension.TrimStart('.').ToLower());
                        if (!string.IsNullOrEmpty(tempExt))
                        {
                            result.Add(itemFile.LastBackupedVersion);
                        }
                    }
                    else
                    {
                        result.Add(itemFile.LastBackupedVersion);
                    }
                }
            }
        }



        /// <summary>
        /// Decodes a folder listing like GetChildren but returns only content type 1 entries, as
        /// OLFile objects; other entries are read past and dropped. Files get MainBackup as their
        /// backup, and a strictly newer local hybrid version replaces the server one.
        /// </summary>
        private IEnumerable<OLFile> GetChildrenForVersion(OLFolder folder)
        {
            List<OLFile> result = new List<OLFile>();
            if (folder == null)
            {
                return result;
            }
            if (this._SocketClient == IntPtr.Zero)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting children: No open channel", LogLevel.WARNING);
                return result;
            }
            try
            {
                IntPtr folderContent;
                uint count = 0;
                uint bufferLength = 0;
                string PathCache;
                WorkContext.Instance.ContextSettings.TryGetValue("OLLocalCachePath", out PathCache);
                if (!folder.IsRoot)
                {
                    folderContent = loadFolderByFolderCode(this._SocketClient, ref count, ref bufferLength, folder.Machine.Id, folder.Volume.Id, folder.Id);
                }
                else
                {
                    folderContent = loadFolderByFolderCode(this._SocketClient, ref count, ref bufferLength, folder.Machine.Id, folder.Volume.Id, 0L);
                }
                if (count > 0 && folderContent != IntPtr.Zero && bufferLength > 0u)
                {
                    UTF8Encoding utf8Encoding = new UTF8Encoding();
                    int offset = 4;
                    byte[] buffer = new byte[bufferLength];
                    Marshal.Copy(folderContent, buffer, 0, (int)bufferLength);
                    string name = string.Empty;
                    int len = 0;
                    uint time = 0u;
                    ulong size = 0L;
                    uint contentType = 0u;
                    ulong fileId = 0L;
                    ulong versionId = 0L;
                    for (int i = 0; i < count; i++)
                    {
                        len = BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        byte[] nameBytes = new byte[len];
                        Array.Copy(buffer, offset, nameBytes, 0, len);
                        name = utf8Encoding.GetString(nameBytes);
                        offset += len;
                        time = (uint)BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        size = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        contentType = (uint)BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        // The folder id slot is read and discarded; the 8-byte step keeps the file
                        // id aligned.
                        BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        fileId = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        versionId = (ulong)BitConverter.ToInt64(buffer, offset);
                        offset += 8;
                        BitConverter.ToInt32(buffer, offset);
                        offset += 4;
                        if (contentType !=2u)
                        {
                            if (contentType==1u)
                            {
                                BitConverter.ToInt32(buffer, offset);
                            }
                        }
                        // Steps over the final 4-byte field for every content type, giving the
                        // same 56-byte fixed part per record as in GetChildren.
                        offset += 4;
                        if (contentType == 1u)
                        {
                            OLFile oLFile = new OLFile();
                            oLFile.Id = fileId;
                            oLFile.Name = name;
                            oLFile.Extension = Path.GetExtension(name);
                            oLFile.Machine = folder.Machine;
                            oLFile.Volume = folder.Volume;
                            oLFile.ParentFolder = folder;
                            oLFile.archiveCode = versionId;
                            OLFileVersion oLFileVersion = new OLFileVersion();
                            oLFileVersion.Id = versionId;
                            oLFileVersion.Backup = this.MainBackup;
                            oLFileVersion.File = oLFile;
                            oLFileVersion.Size = size;
                            DateTimeOffset dateTimeOffset = new DateTimeOffset(new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime());
                            oLFileVersion.ModificationDateTime = dateTimeOffset.AddSeconds(time).LocalDateTime;
                            oLFile.LastBackupedVersion = oLFileVersion;

                            //Hybrid
                            OLHybridFileVersion latestLocalVersion = GetLastHybridFileVersion(oLFile, PathCache);
                            if (latestLocalVersion != null && latestLocalVersion.ModificationDateTime> oLFile.LastBackupedVersion.ModificationDateTime)
                            {
                                oLFile.LastBackupedVersion = latestLocalVersion;
                            }
                            result.Add(oLFile);
                        }
                    }                    
                    // Freed after all records are decoded. An exception before this point goes to
                    // the catch and returns an empty list.
                    FreeBuffer(folderContent);
                    return result;
                }
            }
            catch (Exception exception)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error getting children:" + exception.Message, LogLevel.WARNING);
                result = new List<OLFile>();
                return result;
            }
            return result;
        }
    }
}
