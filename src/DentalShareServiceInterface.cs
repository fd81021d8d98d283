/*
 * Declares a WCF service contract for queued file uploads, user lookup, login, dongle selection
 * and signup, together with the data contracts and typed faults that travel over it. JobInfo
 * describes one upload job and raises PropertyChanged when its mutable state changes; its Progress
 * holds an UploadProgress from the Events namespace. UploadProgress is filled in two stages:
 * UpdateCompress sets compression progress, and UpdateUpload scales upload progress by that value,
 * so compression figures should be updated first. The Events classes are serializable messages
 * describing service status, upload errors and queue changes; several of them strip a prefix up to
 * the first underscore from status or error codes.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace DentalShareServiceInterface
{
    /// <summary>
    /// Signup payload. The group, description, login, password, name and dongle are required. The
    /// URL, image URL and email are stored as given and may be null.
    /// </summary>
    [DataContract]
    public class SignupInformation
    {
        [DataMember]
        public string Group;

        [DataMember]
        public string Login;

        [DataMember]
        public string Password;

        [DataMember]
        public string Name;

        [DataMember]
        public string DongleID;

        [DataMember]
        public string URL;

        [DataMember]
        public string ImageURL;

        [DataMember]
        public string Email;

        [DataMember]
        public string Description;

        public SignupInformation(string group, string login, string password, string name, string dongle, string url, string imageUrl, string email, string description)
        {
            // An empty string is rejected just like null, and both raise ArgumentNullException
            // naming the parameter. The checks run before any field is assigned, so a failed call
            // leaves nothing half set.
            if (String.IsNullOrEmpty(group))
            {
                throw new ArgumentNullException("group");
            }
            if (String.IsNullOrEmpty(description))
            {
                throw new ArgumentNullException("description");
            }
            if (String.IsNullOrEmpty(login))
            {
                throw new ArgumentNullException("login");
            }
            if (String.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException("password");
            }
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            if (String.IsNullOrEmpty(dongle))
            {
                throw new ArgumentNullException("dongle");
            }
            Group = group;
            Login = login;
            Password = password;
            Name = name;
            DongleID = dongle;
            URL = url;
            ImageURL = imageUrl;
            Email = email;
            Description = description;
        }
    }

    /// <summary>
    /// Operations that take login, domain and passwd authenticate per call. The variants ending in
    /// an underscore take only the file id and do not declare WrongUserFault, while their
    /// credentialed counterparts do.
    /// </summary>
    [ServiceContract(Namespace = "http://svc.dentalshare.welnodor.com/")]
    public interface IFileTransfer
    {
        #region Upload

        /// <summary>
        /// Returns the JobInfo describing the queued upload. Failures come back as
        /// DentalShareFault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DentalShareFault))]
        JobInfo UploadFile(
            string login,
            string domain,
            string passwd,
            string recipient,
            string filename,
            string project
        );

        [OperationContract]
        [FaultContract(typeof(UnknownJobFault))]
        [FaultContract(typeof(DentalShareFault))]
        JobInfo ResumeUpload_(
            string fileid
        );

        /// <summary>
        /// Declares WrongUserFault in addition to UnknownJobFault, so the caller's credentials are
        /// checked against the job as well as the id.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(UnknownJobFault))]
        [FaultContract(typeof(WrongUserFault))]
        [FaultContract(typeof(DentalShareFault))]
        JobInfo ResumeUpload(
            string login,
            string domain,
            string passwd,
            string fileid
        );

        [OperationContract]
        [FaultContract(typeof(UnknownJobFault))]
        [FaultContract(typeof(DentalShareFault))]
        JobInfo CancelUpload_(
            string fileid
        );

        [OperationContract]
        [FaultContract(typeof(UnknownJobFault))]
        [FaultContract(typeof(WrongUserFault))]
        [FaultContract(typeof(DentalShareFault))]
        JobInfo CancelUpload(
            string login,
            string domain,
            string passwd,
            string fileid
        );

        [OperationContract]
        [FaultContract(typeof(UnknownJobFault))]
        [FaultContract(typeof(DentalShareFault))]
        JobInfo GetStatus(
            string fileid
        );

        /// <summary>
        /// Takes no arguments and returns an array of JobInfo, each carrying its status, retry
        /// level, queue position and progress.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DentalShareFault))]
        JobInfo[] ListUploadJobs();

        #endregion

        #region Users

        [OperationContract]
        [FaultContract(typeof(AuthenticationFault))]
        [FaultContract(typeof(ServerUnreachableFault))]
        [FaultContract(typeof(DentalShareFault))]
        TargetUser[] ListTargetUsers(
            string login,
            string domain,
            string passwd
        );

        /// <summary>
        /// Fetches a single named property of another user, including its byte content. Other users
        /// are identified by userName, and the caller is authenticated by the my* arguments. A name
        /// that is not found maps to UnknownPropertyFault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(AuthenticationFault))]
        [FaultContract(typeof(UnknownPropertyFault))]
        [FaultContract(typeof(ServerUnreachableFault))]
        [FaultContract(typeof(DentalShareFault))]
        Property GetUserProperty(
            string myLogin,
            string myDomain,
            string myPasswd,
            string userName,
            string propertyName
        );

        #endregion

        #region Housekeeping

        /// <summary>
        /// Returns a bool rather than throwing AuthenticationFault. Only an unreachable server or a
        /// general failure is reported as a fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ServerUnreachableFault))]
        [FaultContract(typeof(DentalShareFault))]
        bool Login(
            string login,
            string domain,
            string passwd
        );

        [OperationContract]
        [FaultContract(typeof(DentalShareFault))]
        void SelectDongle(string dongleId);

        #endregion

        #region Signup

        /// <summary>
        /// Declares no fault contract, so any server-side exception reaches the client as an
        /// undeclared fault. SignupInformation's constructor already refuses missing required
        /// fields on the client side.
        /// </summary>
        [OperationContract]
        int SignupNewUser(SignupInformation info);

        #endregion

        [OperationContract]
        bool IsAlive();
    }

    /// <summary>
    /// Each derived fault passes a fixed message to DentalShareFault. The MESSAGE constants let
    /// callers compare the text without building a fault.
    /// </summary>
    [DataContract]
    public class AuthenticationFault : DentalShareFault
    {
        public const string MESSAGE = "Authentication failed";

        public AuthenticationFault()
            : base(MESSAGE)
        {
        }
    }

    [DataContract]
    public class ServerUnreachableFault : DentalShareFault
    {
        public const string MESSAGE = "Dentalshare server is unreachable";

        /// <summary>
        /// The {0} placeholder receives the server address passed to the second constructor.
        /// </summary>
        public const string MESSAGE_FMT = "Dentalshare server at {0} is unreachable";

        public ServerUnreachableFault()
            : base(MESSAGE)
        {
        }

        /// <summary>
        /// Formats the address into MESSAGE_FMT. A null address produces an empty gap in the text
        /// rather than an error.
        /// </summary>
        public ServerUnreachableFault(string address)
            : base(String.Format(MESSAGE_FMT, address))
        {
        }

    }

    [DataContract]
    public class UnknownJobFault : DentalShareFault
    {
        public const string MESSAGE = "DentalShare job is unknown";

        public const string MESSAGE_FMT = "DentalShare job {0} is unknown";

        public UnknownJobFault()
            : base(MESSAGE)
        {
        }

        /// <summary>
        /// Places the job id into MESSAGE_FMT, so the message names the job that was not found.
        /// </summary>
        public UnknownJobFault(string jobid)
            : base(String.Format(MESSAGE_FMT, jobid))
        {
        }
    }

    [DataContract]
    public class UnknownPropertyFault : DentalShareFault
    {
        public const string MESSAGE = "Unknown property";

        public UnknownPropertyFault()
            : base(MESSAGE)
        {
        }

        /// <summary>
        /// Unlike the other faults, this one accepts free text, so callers can name the missing
        /// property themselves.
        /// </summary>
        public UnknownPropertyFault(string message)
            : base(message)
        {
        }
    }

    [DataContract]
    public class WrongUserFault : DentalShareFault
    {
        public const string MESSAGE = "Wrong user for this DentalShare job";

        public WrongUserFault()
            : base(MESSAGE)
        {
        }
    }

    /// <summary>
    /// Base of all service faults, carrying a short Message and an optional Details text. Every
    /// constructor guarantees that Message is not null.
    /// </summary>
    [DataContract]
    public class DentalShareFault
    {
        [DataMember]
        public readonly string Message;

        [DataMember]
        public readonly string Details;

        /// <summary>
        /// A null message becomes "(no message)". Details stays null because there is no exception
        /// to describe.
        /// </summary>
        public DentalShareFault(string message)
        {
            if (message != null)
            {
                this.Message = message;
            }
            else
            {
                this.Message = "(no message)";
            }
        }

        /// <summary>
        /// Uses the exception's message, falling back to the exception type's full name, and stores
        /// the whole exception text in Details. A null exception gives "(no message)" and null
        /// Details.
        /// </summary>
        public DentalShareFault(Exception innerException)
        {
            if (innerException != null)
            {
                if (innerException.Message != null)
                {
                    this.Message = innerException.Message;
                }
                else
                {
                    this.Message = innerException.GetType().FullName;
                }
                this.Details = innerException.ToString();
            }
            else
            {
                this.Message = "(no message)";
            }
        }

        /// <summary>
        /// The explicit message takes precedence over the exception's message. The exception
        /// contributes only Details.
        /// </summary>
        public DentalShareFault(string message, Exception innerException)
        {
            if (message != null)
            {
                this.Message = message;
            }
            else
            {
                this.Message = "(no message)";
            }
            if (innerException != null)
            {
                this.Details = innerException.ToString();
            }
        }

        public override string ToString()
        {
            // Appends ": " and the message to the type name. For example, an AuthenticationFault
            // prints its type name followed by ": Authentication failed".
            return base.ToString() + (String.IsNullOrEmpty(Message) ? "" : ": " + Message);
        }

    }


    /// <summary>
    /// Client-visible state of one upload job. The identity fields are readonly and fixed at
    /// construction. Status, reason, timings, retry level, queue position and progress are mutable
    /// and notify listeners when they change.
    /// </summary>
    [DataContract]
    public class JobInfo : INotifyPropertyChanged
    {
        [DataMember]
        public readonly string JobKey;

        [DataMember]
        public readonly string UploadID;

        [DataMember]
        private readonly string filename;

        [DataMember]
        private readonly string fullpath;

        [DataMember]
        private readonly string project;

        [DataMember]
        private readonly string sender;

        [DataMember]
        private readonly string recipient;

        [DataMember]
        private readonly Int64 filetime;

        [DataMember]
        private readonly Int64 filesize;

        [DataMember]
        private readonly bool modified;

        [DataMember]
        private string status;

        [DataMember]
        private string reason;

        [DataMember]
        private DateTime? startedAt;

        [DataMember]
        private DateTime? finishedAt;

        [DataMember]
        private int retryLevel;

        [DataMember]
        private Events.UploadProgress progress;

        /// <summary>
        /// Starts at -1 for jobs built in code, until QueuePosition is assigned.
        /// </summary>
        [DataMember]
        private int queuePosition = -1;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Parameterless constructor with no validation, available only inside the class.
        /// </summary>
        private JobInfo()
        {
        }

        public JobInfo(
            string jobKey,
            string uploadID,
            string filename,
            string fullpath,
            string project,
            string sender,
            string recipient,
            Int64 filetime,
            Int64 filesize,
            bool modified)
        {
            // JobKey, filename, fullpath, sender and recipient must be non-empty. uploadID and
            // project are not checked and may be null.
            if (string.IsNullOrEmpty(jobKey))
            {
                throw new ArgumentNullException("jobKey");
            }
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException("filename");
            }
            if (string.IsNullOrEmpty(fullpath))
            {
                throw new ArgumentNullException("fullpath");
            }
            if (string.IsNullOrEmpty(sender))
            {
                throw new ArgumentNullException("sender");
            }
            if (string.IsNullOrEmpty(recipient))
            {
                throw new ArgumentNullException("recipient");
            }

            this.JobKey = jobKey;
            this.UploadID = uploadID;
            this.filename = filename;
            this.fullpath = fullpath;
            this.project = project;
            this.sender = sender;
            this.recipient = recipient;
            this.filetime = filetime;
            this.filesize = filesize;
            this.modified = modified;
        }

        public string Summary
        {
            // Adds a retry suffix only once RetryLevel is above zero, e.g. status "uploading" with
            // retry 2 gives the filename, "(uploading)" and ", retry #2".
            get
            {
                return RetryLevel > 0 ?
                    String.Format("{0:32}  ({1}), retry #{2}", Filename, Status, RetryLevel) :
                    String.Format("{0:32}  ({1})", Filename, Status);
            }
        }

        public string Filename
        {
            get
            {
                return filename;
            }
        }

        public string FullPath
        {
            get
            {
                return fullpath;
            }
        }

        public string Project
        {
            get
            {
                return project;
            }
        }

        public string Sender
        {
            get
            {
                return sender;
            }
        }

        public string Recipient
        {
            get
            {
                return recipient;
            }
        }

        public DateTime FileDateTime
        {
            // DateTime.FromFileTime reads filetime as a Windows file time and converts it to local
            // time.
            get { return DateTime.FromFileTime(filetime); }
        }

        public Int64 FileTime
        {
            get { return filetime; }
        }

        public Int64 FileSize
        {
            get { return filesize; }
        }

        public bool Modified
        {
            get { return modified; }
        }

        public string Status
        {
            get
            {
                return status;
            }
            // Raises notifications only on a real change. Summary is also announced because it is
            // built from Status.
            set
            {
                if (status != value)
                {
                    status = value;
                    OnPropertyChanged("Status");
                    OnPropertyChanged("Summary");
                }
            }
        }

        public string Reason
        {
            get
            {
                return reason;
            }
            set
            {
                if (reason != value)
                {
                    reason = value;
                    OnPropertyChanged("Reason");
                }
            }
        }

        public DateTime? StartedAt
        {
            get
            {
                return startedAt;
            }
            set
            {
                if (startedAt != value)
                {
                    startedAt = value;
                    OnPropertyChanged("StartedAt");
                }
            }
        }

        public DateTime? FinishedAt
        {
            get
            {
                return finishedAt;
            }
            set
            {
                if (finishedAt != value)
                {
                    finishedAt = value;
                    OnPropertyChanged("FinishedAt");
                }
            }
        }

        public int RetryLevel
        {
            get
            {
                return retryLevel;
            }
            // Also announces Summary, since the retry suffix in Summary depends on this value.
            set
            {
                if (retryLevel != value)
                {
                    retryLevel = value;
                    OnPropertyChanged("RetryLevel");
                    OnPropertyChanged("Summary");
                }
            }
        }

        public int QueuePosition
        {
            get
            {
                return queuePosition;
            }
            set
            {
                if (queuePosition != value)
                {
                    queuePosition = value;
                    OnPropertyChanged("QueuePosition");
                }
            }
        }

        public Events.UploadProgress Progress
        {
            get
            {
                return progress;
            }
            // Unlike the other setters, this one notifies even when the same object is assigned
            // again. Listeners are therefore told whenever progress is set, including when the
            // same instance was updated in place.
            set
            {
                progress = value;
                OnPropertyChanged("Progress");
            }
        }

        protected void OnPropertyChanged(string property)
        {
            // With no subscribers the event is null and nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }

    /// <summary>
    /// Describes a stored property without its content: its name, last change time and hash.
    /// Property adds the bytes.
    /// </summary>
    [DataContract]
    public class PropertyInfo
    {
        [DataMember]
        public string PropertyName { get; set; }

        [DataMember]
        public DateTime LastChanged { get; set; }

        [DataMember]
        public string Hash { get; set; }

        public PropertyInfo(string propertyName, DateTime lastChanged, string hash)
        {
            this.PropertyName = propertyName;
            this.LastChanged = lastChanged;
            this.Hash = hash;
        }
    }

    [DataContract]
    public class Property : PropertyInfo
    {
        /// <summary>
        /// Not set by the constructor, so it stays null until assigned.
        /// </summary>
        [DataMember]
        public byte[] Content { get; set; }

        public Property(string propertyName, DateTime lastChanged, string hash)
            : base(propertyName, lastChanged, hash)
        {
        }
    }

    [DataContract]
    public class Service
    {
        [DataMember]
        public string TechnicalName { get; set; }

        [DataMember]
        public string Description { get; set; }

        public Service(string technicalName, string description)
        {
            this.TechnicalName = technicalName;
            this.Description = description;
        }
    }

    [DataContract]
    public class TargetUser
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string URL { get; set; }

        [DataMember]
        public string ImgURL { get; set; }

        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// IsRequired = false lets a message omit this array, leaving it null after
        /// deserialization. EmitDefaultValue = true writes it even when null.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public Service[] Services { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public PropertyInfo[] PropertyInfo { get; set; }
    }
}

namespace DentalShareServiceInterface.Events
{
    /// <summary>
    /// Has no members, so its type alone is what a receiver can act on.
    /// </summary>
    [Serializable]
    public class KeepAlive : IEventMessage
    {
    }

    [Serializable]
    public class ServiceStatus : IEventMessage
    {
        public readonly string Module;

        public readonly string Message;

        public ServiceStatus(string module, string message)
        {
            this.Module = module;
            this.Message = message;
        }

        /// <summary>
        /// Maps the flag to the fixed texts "Available" or "Not Available!".
        /// </summary>
        public ServiceStatus(string module, bool available)
        {
            this.Module = module;
            if (available)
            {
                this.Message = "Available";
            }
            else
            {
                this.Message = "Not Available!";
            }
        }
    }

    [Serializable]
    public class UploadError : IEventMessage
    {
        public readonly string JobKey;

        public readonly string Filename;

        public readonly string Project;

        public readonly string Status;

        public readonly string Reason;

        public readonly int Retry_n;

        /// <summary>
        /// Keeps only the part of status after its first underscore, e.g. "ERR_TIMEOUT" becomes
        /// "TIMEOUT". A status with no underscore, or with its only underscore at the end such as
        /// "ERR_", is kept whole. status must not be null because IndexOf is called on it.
        /// </summary>
        public UploadError(string jobKey, string filename, string project, string status, string reason, int retry_n)
        {
            this.JobKey = jobKey;
            this.Filename = filename;
            this.Project = project;
            if (status.IndexOf("_") >= 0 && status.IndexOf("_") < status.Length - 1)
            {
                this.Status = status.Substring(status.IndexOf("_") + 1);
            }
            else
            {
                this.Status = status;
            }
            this.Reason = reason;
            this.Retry_n = retry_n;
        }

        /// <summary>
        /// Same as the six-argument constructor with a retry count of zero.
        /// </summary>
        public UploadError(string jobKey, string filename, string project, string status, string reason)
        {
            this.JobKey = jobKey;
            this.Filename = filename;
            this.Project = project;
            if (status.IndexOf("_") >= 0 && status.IndexOf("_") < status.Length - 1)
            {
                this.Status = status.Substring(status.IndexOf("_") + 1);
            }
            else
            {
                this.Status = status;
            }
            this.Reason = reason;
            this.Retry_n = 0;
        }
    }

    /// <summary>
    /// Tracks one file through compression and upload. Updates run under a lock on the instance,
    /// and listeners are notified through OnProgressChanged outside that lock. The event field is
    /// excluded from binary serialization, so subscribers are not carried along with the object.
    /// </summary>
    [Serializable]
    [DataContract]
    public class UploadProgress : IEventMessage
    {
        [DataMember]
        private string jobKey;

        [DataMember]
        private string fileName;

        [DataMember]
        private string fullName;

        [DataMember]
        private long sourceSize;

        [DataMember]
        private long processedSize;

        [DataMember]
        private long compressedSize;

        [DataMember]
        private long encryptedSize;

        [DataMember]
        private long currFileSize;

        [DataMember]
        private long uploadedSize;

        /// <summary>
        /// Fraction of the source read so far, from 0 to 1, set only by UpdateCompress.
        /// </summary>
        [DataMember]
        private double compressProg;

        /// <summary>
        /// Fraction saved by compression. For example, 1000 bytes read that compress to 400 give
        /// 0.6.
        /// </summary>
        [DataMember]
        private double compressRatio;

        [DataMember]
        private double compressRate;

        /// <summary>
        /// Overall fraction from 0 to 1, already scaled by compressProg.
        /// </summary>
        [DataMember]
        private double uploadProg;

        [DataMember]
        private double uploadRate;

        [DataMember]
        private bool uploadFinished;

        [field: NonSerialized]
        public event ProgressChanged OnProgressChanged;

        private UploadProgress()
        {
        }

        public UploadProgress(string jobKey, string fileName, string fullName, Int64 sourceSize)
        {
            this.jobKey = jobKey;
            this.fileName = fileName;
            this.fullName = fullName;
            this.sourceSize = sourceSize;
        }

        public Int64 SourceSize
        {
            get
            {
                return sourceSize;
            }
        }

        public Int64 ProcessedSize
        {
            get
            {
                return processedSize;
            }
            set
            {
                processedSize = value;
            }
        }

        public Int64 CompressedSize
        {
            get
            {
                return compressedSize;
            }
        }

        public Int64 EncryptedSize
        {
            get
            {
                return encryptedSize;
            }
            set
            {
                encryptedSize = value;
            }
        }

        public Int64 UploadedSize
        {
            get
            {
                return uploadedSize;
            }
        }

        public string JobKey
        {
            get
            {
                return jobKey;
            }
        }

        public string FileName
        {
            get
            {
                return fileName;
            }
        }

        public string FullName
        {
            get
            {
                return fullName;
            }
        }

        public double CompressProg
        {
            get
            {
                return compressProg;
            }
        }

        public double CompressRatio
        {
            get
            {
                return compressRatio;
            }
        }

        public double CompressRate
        {
            get
            {
                return compressRate;
            }
        }

        public double UploadProg
        {
            get
            {
                return uploadProg;
            }
        }

        public double UploadRate
        {
            get
            {
                return uploadRate;
            }
        }

        public string ProgressDetails
        {
            get
            {
                // The rate is divided by (1 - CompressRatio), clamped to at least 0.01, and 511 is
                // added before dividing by 1024. For example, UploadRate 102400 with CompressRatio
                // 0.5 gives (511 + 204800) / 1024 ≈ 200.5, printed as 200 with F0.
                return String.Format(
                    "transferred {0:F0}%  rate {1:F0} kB/s",
                    UploadProg * 100,
                    (511 + UploadRate / Math.Max(1 - CompressRatio, 0.01)) / 1024
                );
            }
        }

        public void UpdateCompress(Int64 readLen, Int64 compressedLen)
        {
            // A dataRate of -1 leaves the stored compression rate unchanged.
            UpdateCompress(readLen, compressedLen, -1);
        }

        public void UpdateCompress(Int64 readLen, Int64 compressedLen, double dataRate)
        {
            lock (this)
            {
                // For example, readLen 250 of sourceSize 1000 gives 0.25. A zero sourceSize, or
                // readLen beyond sourceSize, yields 0 rather than a division by zero or a value
                // above 1.
                compressProg = (sourceSize == 0 || sourceSize < readLen) ? 0 : Convert.ToDouble(readLen) / Convert.ToDouble(sourceSize);
                // When nothing has been read yet, the previous ratio is kept instead of dividing
                // by zero.
                if (readLen != 0)
                {
                    compressRatio = 1 - (Convert.ToDouble(compressedLen) / Convert.ToDouble(readLen));
                }
                if (dataRate >= 0)
                {
                    this.compressRate = dataRate;
                }
                // Does not raise OnProgressChanged. Listeners see compression changes at the next
                // UpdateUpload or Stalled call.
                this.processedSize = readLen;
                this.compressedSize = compressedLen;
            }
        }

        public void UploadFinished(Int64 uploadLen)
        {
            // The flag must be set before UpdateUpload runs so that it reports full progress. The
            // encrypted length passed in is 0, so currFileSize ends up 0.
            this.uploadFinished = true;
            UpdateUpload(0, uploadLen, -1);
        }

        public void UpdateUpload(Int64 encryptedLen, Int64 uploadLen)
        {
            UpdateUpload(encryptedLen, uploadLen, -1);
        }

        public void UpdateUpload(Int64 encryptedLen, Int64 uploadLen, double dataRate)
        {
            lock (this)
            {
                // Once finished, progress stays at 1 regardless of the lengths passed in later.
                if (this.uploadFinished)
                {
                    uploadProg = 1;
                }
                else
                {
                    // Multiplies the uploaded share of the encrypted data by compressProg. For
                    // example, 300 of 600 bytes sent at compressProg 0.5 gives 0.25. If either
                    // length is zero or negative, progress is 0.
                    uploadProg = (encryptedLen > 0 && uploadLen > 0) ? Convert.ToDouble(uploadLen) / Convert.ToDouble(encryptedLen) * compressProg : 0;
                }
                if (dataRate >= 0)
                {
                    this.uploadRate = dataRate;
                }
                this.currFileSize = encryptedLen;
                this.uploadedSize = uploadLen;
            }
            // Raised after the lock is released, so a handler that calls back into this object
            // does not run inside the update.
            if (OnProgressChanged != null)
            {
                OnProgressChanged(this);
            }
        }

        /// <summary>
        /// Zeroes the rate of each stage that has not reached 1, so displays stop showing a stale
        /// speed. It notifies only if a rate actually changed, which avoids repeat events while the
        /// transfer stays stalled.
        /// </summary>
        public void Stalled()
        {
            bool changed = false;

            lock (this)
            {
                if (compressProg < 1 && compressRate != 0)
                {
                    compressRate = 0;
                    changed = true;
                }
                if (uploadProg < 1 && uploadRate != 0)
                {
                    uploadRate = 0;
                    changed = true;
                }
            }

            if (changed && OnProgressChanged != null)
            {
                OnProgressChanged(this);
            }
        }
    }

    public delegate void ProgressChanged(UploadProgress the);

    /// <summary>
    /// Reports a job entering, moving in or leaving the queue, with the number of jobs left in
    /// InQueue. Error is set only by the constructors that take error or reason text.
    /// </summary>
    [Serializable]
    public class UploadQueueChange : IEventMessage
    {
        public readonly string JobKey;

        public readonly string Filename;

        public readonly string Project;

        public readonly bool Finished;

        public readonly string Error;

        public readonly int InQueue;

        public UploadQueueChange(string jobKey, string filename, string project, bool finished, int inQueue)
        {
            this.JobKey = jobKey;
            this.Filename = filename;
            this.Project = project;
            this.Finished = finished;
            this.Error = null;
            this.InQueue = inQueue;
        }

        /// <summary>
        /// Always marks the job finished. The error text is required and is shortened to the part
        /// after its first underscore, following the same rule as UploadError.
        /// </summary>
        public UploadQueueChange(string jobKey, string filename, string project, string finishedWithError, int inQueue)
        {
            if (String.IsNullOrEmpty(finishedWithError))
            {
                throw new ArgumentNullException("finishedWithError", "Error is mandatory");
            }
            this.JobKey = jobKey;
            this.Filename = filename;
            this.Project = project;
            this.Finished = true;
            if (finishedWithError.IndexOf("_") >= 0 && finishedWithError.IndexOf("_") < finishedWithError.Length - 1)
            {
                this.Error = finishedWithError.Substring(finishedWithError.IndexOf("_") + 1);
            }
            else
            {
                this.Error = finishedWithError;
            }
            this.InQueue = inQueue;
        }

        /// <summary>
        /// Keeps the caller's finished flag but still trims reason at the first underscore. reason
        /// must not be null because IndexOf is called on it.
        /// </summary>
        public UploadQueueChange(string jobKey, string filename, string project, bool finished, string reason, int inQueue)
        {
            this.JobKey = jobKey;
            this.Filename = filename;
            this.Project = project;
            this.Finished = finished;
            if (reason.IndexOf("_") >= 0 && reason.IndexOf("_") < reason.Length - 1)
            {
                this.Error = reason.Substring(reason.IndexOf("_") + 1);
            }
            else
            {
                this.Error = reason;
            }
            this.InQueue = inQueue;
        }
    }
}
