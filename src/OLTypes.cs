using System;
using System.Runtime.Serialization;

namespace ZaldeNix
{
    /// <summary>
    /// Last status codes reported by the backup engine; 0xFFFF is the default when no other code
    /// applies.
    /// </summary>
    public enum KD_last_status_code
    {
        en_lsc_compute_changes_to_file = 1,
        en_lsc_saving_changed_blocks = 2,
        en_lsc_sending_file = 3,
        en_lsc_storing_encrypted_file = 4,
        en_lsc_marking_files_for_backup = 5,
        en_lsc_backup_cancelled_by_user = 6,
        en_lsc_paused_due_to_user_activity = 7,
        en_lsc_lost_connection_to_server = 8,
        en_lsc_updated_program_file = 9,
        en_lsc_requesting_updates = 10,
        en_lsc_version_check = 11,
        en_lsc_searching_for_changed_files = 12,
        en_lsc_network_is_not_connected = 13,
        en_lsc_server_is_performing_maintenance = 14,
        en_lsc_processing = 15,
        en_lsc_initialize_system = 16,
        en_lsc_backup_logfiles = 17,
        en_lsc_check_remote = 18,
        en_lsc_request_settings = 19,
        en_lsc_no_folders_selected_for_backup = 20,
        en_lsc_backup_is_up_to_date = 21,
        en_lsc_supend_backup_only = 22,
        en_lsc_request_crcs = 23,
        en_lsc_generate_file_signatures = 24,
        en_lsc_encrypt_file = 25,
        en_lsc_verify_file_signatures = 26,
        en_lsc_verify_encryption = 27,
        en_lsc_request_cache_file = 28,
        en_lsc_blocked_out = 29,
        en_lsc_lost_connection_to_proxy_server = 30,
        en_lsc_proxy_authentication_failed = 31,
        en_lsc_default_code = 0xFFFF
    }

    /// <summary>
    /// Serializable statistics record holding a file count, total size and reference time.
    /// </summary>
    [DataContract]
    public class OLMemberStatsRecord
    {
        #region Properties
        [DataMember]
        public ulong FileCount { get; set; }

        [DataMember]
        public ulong FileSize { get; set; }

        [DataMember]
        public DateTime ReferenceDateTime { get; set; }

        #endregion Properties

    }

    /// <summary>
    /// Control codes sent to the engine callback, telling it what kind of report is being made.
    /// </summary>
    public enum CallbackControlCodesEnum
    {
        CONTROL_WRITELOG  = 1,									// Debug information
        CONTROL_SETDATASIZE = 2,								// set the max progress bar counter
        CONTROL_SETFILENAME  = 3,								// tell the callback which filename is being processed
        CONTROL_SUSPENDCHECK = 4,								// is resume file available?
        CONTROL_DATA_TRANSFER = 5,								// pct progress bar
        CONTROL_SAVEREGISTRY = 6,								// records the service states
        CONTROL_STATUS_MESSAGE = 7,
        CONTROL_CONNECTION_FAILED = 8,							// Connection error
        CONTROL_CACHESTATUSTEXT = 9,							// set the current status text for the restore process
        CONTROL_DATA_TRANSFER_SOCKET = 10,						// Socket level data transfer
        CONTROL_STATUS_WAIT = 11,								// System is sleeping or restore / backup pending
        CONTROL_SET_CACHETABLEID  = 12,							// tell the caller which table is is about information on
        CONTROL_WRITELOG_W = 13,								// Debug information (unicode)
        CONTROL_SUSPENDCHECK_NOSLEEP = 14,						// is resume file available?  Do not sleep waiting for resume to exit
        CONTROL_DATA_TRANSFER_ABSOLUTE = 15,					// Absolute (rather than incremental) percent completion
        CONTROL_CONVERT_FILE_TO_BLOCK_DATA = 16					// Convert the file provided to block data in the cache file
    };

    /// <summary>
    /// Engine return codes, spaced in steps of 50 or 100; values from 10000 up are private.
    /// </summary>
    public enum ReturnCodeEnum
    {
        RETURN_SUCCESS                      = 0,		// Commmand Succeed
        RETURN_NOT_RUNNING                  = 100,		// call to status while backup not running
        RETURN_USER_CANCELLED               = 200,      // the operator aborted the backup process
        RETURN_SUSPENDED                    = 300,      // the operator requested a backup only suspend
        RETURN_SUSPEND_BACKUP_ONLY          = 350,      // the operator initiated a restore
        RETURN_TIMEDSUSPEND					= 400,		// called to initiate a timed suspend
		RETURN_BLACKOUTSUSPEND				= 450,		// A black out is set and the service is suspended
        RETURN_PAUSED                       = 500,      // the kernel paused the backup due to user activity
        RETURN_NOT_ACTIVE                   = 600,      // the process is stopped due to usage of the service
        RETURN_INVALID_SOCKET               = 700,      // the socket is an invalid socket
        RETURN_SOCKET_ERROR                 = 800,      // a general socket error occured
        RETURN_CONNECTION_CLOSED            = 900,      // the server connection was shut down
        RETURN_ERROR_VERIFY                 = 1000,     // the system could not verify the correctness of the cache file hash or file list
        RETURN_ERROR_SEND                   = 1100,     // the system could not send the file to the remote server
        RETURN_ERROR_RECV                   = 1200,     // the system could not receive the file from the remote server
        RETURN_ERROR_RC                     = 1300,     // the remote server returned an error
        RETURN_ERROR_FATAL                  = 1400,     // a fatal error occurred - unable to write to registry, bad data in memory, etc.
        RETURN_ERROR_USERBASE               = 10000     // start of user defined codes (private)
    }

    /// <summary>
    /// Reason Code from server for last Failed Account Creation attempt
    /// </summary>
    public enum CreationReasonCodeError
    {
        /// <summary>
        /// generic error
        /// </summary>
        ERROR = 0,
        /// <summary>
        /// bad data sent
        /// </summary>
        REQUEST_BADFORMED = 1,
        /// <summary>
        /// could not find corp code
        /// </summary>
        APPCODE_COULD_NOT_FIND = 2,
        /// <summary>
        /// failed to check username
        /// </summary>
        FAILED_CHECK_USERNAME = 3,
        /// <summary>
        /// username exists enter
        /// </summary>
        USERNAME_NOT_AVAILABLE = 4,
        /// <summary>
        /// bad language id no default was found
        /// </summary>
        FAILED_FIND_LANGUAGE = 5,
        /// <summary>
        /// failed to make acc
        /// </summary>
        FAILED_CREATING_ACCOUNT_SERVERSIDE = 6,
            /// <summary>
        /// fail assigned a corp code
        /// </summary>
        FAILED_ASSIGN_CORPCODE = 7,
            /// <summary>
        /// fialed to find a department
        /// </summary>
        FAILED_FIND_DEPARTMENT = 8,
            /// <summary>
        /// failed to create billing control.
        /// </summary>
        FAILED_CREATE_BILLING_CONTROL_RECORD = 9,
            /// <summary>
        /// failed to create member
        /// </summary>
        FAILED_CREATE_MEMBER = 10,
            /// <summary>
        /// fail to assigned a member code.
        /// </summary>
        FAILED_ASSIGN_MEMBER_CODE = 11,
            /// <summary>
        /// fail to create auth string.
        /// </summary>
        FAILED_CREATE_MEMBER_AUTHENTICATION_STRING = 12
    }

    /// <summary>
    /// Reason Code from server for last Failed Requested Deletion attempt
    /// </summary>
    public enum DeleteReasonCodeError
    {
        /// <summary>
        /// files deleted
        /// </summary>
        Success,
        /// <summary>
        /// No files found to delete!
        /// </summary>
        Error_NoFiles,
        /// <summary>
        /// failed attempt to delete files
        /// </summary>
        Error_DeleteFiles,
        /// <summary>
        /// system error - contact support
        /// </summary>
        Error
    }


    /// <summary>
    /// Enumerator for Client Status.
    /// </summary>
    [Flags]
    public enum UserStatusEnum
    {
        /// <summary>
        /// Flag values that can be combined; USER_UNKNOWN_STATUS is zero and so is never set as a
        /// flag by itself.
        /// </summary>
        USER_OK = 0x01,
        USER_LOCKED_OUT = 0x02,
        USER_DELETED = 0x04,
        USER_SUSPENDED = 0x08,
        USER_RESTRICTED_IP = 0x10,
        USER_AUTHENTICATED = 0x20,
        USER_STRICT_AUTHENTICATED = 0x40,
        USER_AUTHORIZED_BACKUP = 0x80,
        USER_AUTHORIZED_RESTORE = 0x100,
        USER_STATUS_ALREADY_LINKED = 0x200,     // Machine already exist on the server, check with the user before re-linking
        USER_CANCELED = 0x400,                  // Logon attempt cancelled by user
        /// <summary>
        /// 0x800 is skipped, so the flags are not contiguous.
        /// </summary>
        USER_STATUS_NEED_ACTIVATE_ACCOUNT = 0x1000,           // Account not activate by email, please do it
       

        USER_UNKNOWN_STATUS = 0x00
    }

    /// <summary>
    /// Defines the online backup engine service state
    /// </summary>
    public enum enumOnlineBackupServiceState { Stopped = 0, Started = 1, Error = 2 }
}
