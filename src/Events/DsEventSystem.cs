/*
 * Event messages about the running service and its uploads: keep-alive, module availability, job
 * property changes, job errors, transfer progress and queue changes. All are marked Serializable
 * and implement IEventMessage, and most hold their values in readonly fields set once in the
 * constructor. UploadProgress differs: it is updated in place as data is compressed and uploaded,
 * guards its numbers with a lock on itself, and raises OnProgressChanged after upload updates and
 * stalls. Several constructors shorten a status or error text to the part after its first
 * underscore before storing it.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;


namespace DentalShareServiceInterface.Events
{
  //-----------------------------------------------------------

  [Serializable]
  public class KeepAlive : IEventMessage
  {
    /// <summary>
    /// Has no fields, so only its type reaches the receiver.
    /// </summary>
    public KeepAlive()
    { }
  }

  //-----------------------------------------------------------
  //-----------------------------------------------------------

  [Serializable]
  public class ServiceStatus : IEventMessage
  {
    public readonly string Module;
    public readonly string Message;


    public ServiceStatus(string module, string message)
    {
      Module = module;
      Message = message;
    }


    /// <summary>
    /// Maps availability to fixed text, true to "Available" and false to "Not Available!", so
    /// receivers read the same Message field as with the free-text constructor.
    /// </summary>
    public ServiceStatus(string module, bool available)
    {
      Module = module;
      if (available) Message = "Available";
      else Message = "Not Available!";
    }
  }

  //-----------------------------------------------------------
  //-----------------------------------------------------------


  /// <summary>
  /// Event message: a property of an upload job changed.
  /// </summary>
  [Serializable]
  public class UploadChange : IEventMessage
  {
    public readonly string JobKey;
    public readonly string Filename;
    public readonly string Project;
    public readonly string Property;
    /// <summary>
    /// Typed as object, so any value can be passed; under binary serialization that value must
    /// itself be serializable.
    /// </summary>
    public readonly object NewValue;
    public readonly string Message;


    public UploadChange(string jobKey, string filename, string project, string property, object newValue, string message)
    { 
      JobKey = jobKey;
      Filename = filename;
      Project = project;
      Property = property;
      NewValue = newValue;
      Message = message;
    }
  }

  //-----------------------------------------------------------
  //-----------------------------------------------------------


  /// <summary>
  /// Event message: an upload job ran into an error.
  /// </summary>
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
    /// status must be non-null, since IndexOf is called on it. Text after the first underscore is
    /// kept when there is any: "E_TIMEOUT" becomes "TIMEOUT" and "A_B_C" becomes "B_C", while
    /// "ERR_" (underscore last) and "TIMEOUT" stay unchanged.
    /// </summary>
    public UploadError(string jobKey, string filename, string project, string status, string reason, int retry_n)
    {
      JobKey = jobKey;
      Filename = filename;
      Project = project;
      if ((status.IndexOf('_') >= 0) && (status.IndexOf('_') < (status.Length - 1))) Status = status.Substring(status.IndexOf('_') + 1);
      else Status = status;
      Reason = reason;
      Retry_n = retry_n;
    }


    /// <summary>
    /// Shortens status the same way and fixes Retry_n at 0.
    /// </summary>
    public UploadError(string jobKey, string filename, string project, string status, string reason)
    {
      JobKey = jobKey;
      Filename = filename;
      Project = project;
      if ((status.IndexOf('_') >= 0) && (status.IndexOf('_') < (status.Length - 1))) Status = status.Substring(status.IndexOf('_') + 1);
      else Status = status;
      Reason = reason;
      Retry_n = 0;
    }

  }


  //-----------------------------------------------------------
  //-----------------------------------------------------------


  public delegate void ProgressChanged(UploadProgress progress);


  [Serializable]
  [DataContract]
  public class UploadProgress : IEventMessage
  {
    /// <summary>
    /// NonSerialized on the backing field keeps subscribers out of binary serialization, and the
    /// event is not a DataMember, so handlers never travel with a message.
    /// </summary>
    [field: NonSerialized] public event ProgressChanged OnProgressChanged;


    /// <summary>
    /// The counters are private and serialized directly; apart from ProcessedSize and EncryptedSize
    /// they change only through the Update methods and Stalled.
    /// </summary>
    [DataMember()]
    private string jobKey;
    [DataMember()]
    private string fileName;
    [DataMember()]
    private string fullName;
    [DataMember()]
    private long sourceSize;
    [DataMember()]
    private long processedSize;
    [DataMember()]
    private long compressedSize;
    [DataMember()]
    private long encryptedSize;
    [DataMember()]
    private long currFileSize;
    [DataMember()]
    private long uploadedSize;
    [DataMember()]
    private double compressProg;
    [DataMember()]
    private double compressRatio;
    [DataMember()]
    private double compressRate;
    [DataMember()]
    private double uploadProg;
    [DataMember()]
    private double uploadRate;
    /// <summary>
    /// Once set by UploadFinished it is never cleared, so every later UpdateUpload reports
    /// UploadProg as 1.0.
    /// </summary>
    [DataMember()]
    private bool uploadFinished;


    private UploadProgress() { }

    /// <summary>
    /// Sets only identity and source size; all counters and rates start at zero.
    /// </summary>
    public UploadProgress(string jobKey, string fileName, string fullName, long sourceSize)
    {
      this.jobKey = jobKey;
      this.fileName = fileName;
      this.fullName = fullName;
      this.sourceSize = sourceSize;
    }

    public long SourceSize { get { return sourceSize; } }
    /// <summary>
    /// The setter writes without taking the lock and raises no event; UpdateCompress also
    /// overwrites this value with readLen.
    /// </summary>
    public long ProcessedSize {
      get { return processedSize; }
      set { processedSize = value; }
    }
    public long CompressedSize { get { return compressedSize; } }
    /// <summary>
    /// Changed only through this setter; UpdateUpload stores its encryptedLen in currFileSize
    /// instead.
    /// </summary>
    public long EncryptedSize
    {
      get { return encryptedSize; }
      set { encryptedSize = value; }
    }
    public long UploadedSize { get { return uploadedSize; } }

    public string JobKey { get { return jobKey; } }
    public string FileName { get { return fileName; } }
    public string FullName { get { return fullName; } }

    public double CompressProg { get { return compressProg; } }
    public double CompressRatio { get { return compressRatio; } }
    public double CompressRate { get { return compressRate; } }
    public double UploadProg { get { return uploadProg; } }
    public double UploadRate { get { return uploadRate; } }

    /// <summary>
    /// UploadRate is divided by 1 - CompressRatio, but by no less than 0.01, then 511 is added and
    /// the sum divided by 1024. Example: UploadProg 0.42, UploadRate 102400 and CompressRatio 0.5
    /// give 204800 + 511 = 205311, / 1024 ≈ 200.499, printed as "transferred 42%  rate 200 kB/s".
    /// </summary>
    public string ProgressDetails
    {
      get { return string.Format("transferred {0:F0}%  rate {1:F0} kB/s", UploadProg * 100, (511.0 + UploadRate / Math.Max(1 - CompressRatio, 0.01)) / 1024.0); }
    }


    public void UpdateCompress(long readLen, long compressedLen)
    {
      // Passes -1.0 so the stored compress rate stays unchanged.
      UpdateCompress(readLen, compressedLen, -1.0);
    }

    /// <summary>
    /// Under the lock, CompressProg is readLen / sourceSize, or 0 when sourceSize is 0 or readLen
    /// exceeds it; CompressRatio is 1 - compressedLen / readLen and keeps its old value when
    /// readLen is 0; a negative dataRate keeps the old CompressRate. Example: sourceSize 2000,
    /// readLen 1000 and compressedLen 250 give CompressProg 0.5 and CompressRatio 0.75. No event is
    /// raised here, so listeners only see these values after the next UpdateUpload or Stalled.
    /// </summary>
    public void UpdateCompress(long readLen, long compressedLen, double dataRate)
    {
      lock (this)
      {
        if ((sourceSize == 0) || (sourceSize < readLen)) compressProg = 0.0;
        else compressProg = Convert.ToDouble(readLen)/Convert.ToDouble(sourceSize);

        if (readLen != 0L) compressRatio = 1.0 - Convert.ToDouble(compressedLen)/Convert.ToDouble(readLen);

        if (dataRate >= 0.0) compressRate = dataRate; 

        processedSize = readLen; compressedSize = compressedLen;
      }
    }


    /// <summary>
    /// The flag is set before the update so UploadProg becomes 1.0; encryptedLen 0 sets
    /// currFileSize to 0, and the upload rate is left unchanged.
    /// </summary>
    public void UploadFinished(long uploadLen)
    {
      uploadFinished = true;
      UpdateUpload(0L, uploadLen, -1.0);
    }


    public void UpdateUpload(long encryptedLen, long uploadLen)
    {
      // Passes -1.0 so the stored upload rate stays unchanged.
      UpdateUpload(encryptedLen, uploadLen, -1.0);
    }

    /// <summary>
    /// Update progress state.
    /// </summary>
    /// <param name="dataRate">Instantaneous observed transfer rate.  -1.0 ... "unknown"</param>
    public void UpdateUpload(long encryptedLen, long uploadLen, double dataRate)
    {
      // UploadProg is the uploaded share of the encrypted data scaled by CompressProg: with
      // CompressProg 0.5, encryptedLen 400 and uploadLen 200 it is 0.25. It is 0 when either
      // length is zero or negative, and 1.0 after UploadFinished.
      lock (this)
      {
        if (uploadFinished) uploadProg = 1.0;
        else if(encryptedLen > 0L && uploadLen > 0L) uploadProg = Convert.ToDouble(uploadLen) / Convert.ToDouble(encryptedLen) * compressProg;
        else uploadProg = 0.0;

        if (dataRate >= 0.0) uploadRate = dataRate;

        currFileSize = encryptedLen; uploadedSize = uploadLen;
      }

      // Raised after the lock is released, so handlers run on the caller's thread without holding
      // it.
      if (OnProgressChanged != null) OnProgressChanged(this);
    }


    /// <summary>
    /// Zeroes the rate of each stage whose progress is below 1.0 and raises OnProgressChanged only
    /// when a rate actually changed, so repeated calls during one stall notify once.
    /// </summary>
    public void Stalled()
    {
      bool changed = false;
      lock (this)
      {
        if ((compressProg < 1.0) && (compressRate != 0.0)) { compressRate = 0.0; changed = true; }
        if ((uploadProg < 1.0) && (uploadRate != 0.0)) { uploadRate = 0.0; changed = true; }
      }

      if (changed && OnProgressChanged != null) OnProgressChanged(this);
    }
  }

  //-----------------------------------------------------------
  //-----------------------------------------------------------

  /// <summary>
  /// Event message: the upload queue changed.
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

    /// <summary>
    /// A queue change with no error text.
    /// </summary>
    public UploadQueueChange(string jobKey, string filename, string project, bool finished, int inQueue)
    {
      JobKey = jobKey;
      Filename = filename;
      Project = project;
      Finished = finished;
      Error = null;
      InQueue = inQueue;
    }


    /// <summary>
    /// A non-empty error is required, and Finished is always true; the error is shortened like
    /// UploadError's status, e.g. "E_DISK" becomes "DISK".
    /// </summary>
    public UploadQueueChange(string jobKey, string filename, string project, string finishedWithError, int inQueue)
    {
      if (string.IsNullOrEmpty(finishedWithError)) throw new ArgumentNullException("finishedWithError", "Error is mandatory");
      JobKey = jobKey;
      Filename = filename;
      Project = project;
      Finished = true;
      if ((finishedWithError.IndexOf('_') >= 0) && (finishedWithError.IndexOf('_') < (finishedWithError.Length -1))) Error = finishedWithError.Substring(finishedWithError.IndexOf('_') + 1);
      else Error = finishedWithError; 
      InQueue = inQueue;
    }


    /// <summary>
    /// Lets Finished and an error text be given separately; reason must be non-null since IndexOf
    /// is called on it, and it is shortened after its first underscore the same way.
    /// </summary>
    public UploadQueueChange(string jobKey, string filename, string project, bool finished, string reason, int inQueue)
    {
      JobKey = jobKey;
      Filename = filename;
      Project = project;
      Finished = finished;
      if ((reason.IndexOf('_') >= 0) && (reason.IndexOf('_') < (reason.Length -1))) Error = reason.Substring(reason.IndexOf('_') + 1);
      else Error = reason;
      InQueue = inQueue;
    }
  }



  //-----------------------------------------------------------
  //-----------------------------------------------------------
}
