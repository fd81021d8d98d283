/*
 * Tests the arithmetic and notification rules of UploadProgress and the event messages.
 * UploadProgress takes compress figures from UpdateCompress and upload figures from UpdateUpload,
 * and raises OnProgressChanged on upload calls and on stalls. Every event message type is
 * round-tripped through BinaryFormatter, which shows it is serializable. A separate test checks
 * how error texts are cut at the first underscore.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using DentalShareServiceInterface.Events;
using Xunit;


namespace DentalShareServiceInterface.Tests
{
  public class UploadProgressTests
  {
    [Fact]
    public void CompressAndUploadFigures()
    {
      // The source size is 2000, which scales compress progress.
      UploadProgress progress = new UploadProgress("key", "scan.stl", "/tmp/scan.stl", 2000L);
      int raised = 0;
      progress.OnProgressChanged += p => raised++;

      // Progress is 1000/2000 = 0.5 and the ratio is 1 - 250/1000 = 0.75. Compress updates raise
      // no event.
      progress.UpdateCompress(1000L, 250L);
      Assert.Equal(0.5, progress.CompressProg);
      Assert.Equal(0.75, progress.CompressRatio);
      Assert.Equal(0, raised);

      progress.UpdateUpload(400L, 200L);
      Assert.Equal(0.25, progress.UploadProg);
      Assert.Equal(1, raised);

      // Each upload call raises once, even after the upload finished. The later UpdateUpload does
      // not lower the progress below 1.0, which is why the count reaches 3.
      progress.UploadFinished(200L);
      Assert.Equal(1.0, progress.UploadProg);
      progress.UpdateUpload(400L, 10L);
      Assert.Equal(1.0, progress.UploadProg);
      Assert.Equal(3, raised);
    }


    [Fact]
    public void CompressEdgeCasesKeepOldValues()
    {
      UploadProgress progress = new UploadProgress("key", "scan.stl", "/tmp/scan.stl", 100L);
      // The third argument is the rate. The ratio is 1 - 10/50 = 0.8.
      progress.UpdateCompress(50L, 10L, 7.0);
      // Zero sizes leave the ratio untouched, and the two-argument call keeps the old rate.
      // ProcessedSize still takes the 0.
      progress.UpdateCompress(0L, 0L);
      Assert.Equal(0.8, progress.CompressRatio, 10);
      Assert.Equal(7.0, progress.CompressRate);
      Assert.Equal(0L, progress.ProcessedSize);
      // Processed size above the source size gives 0.0 rather than 2.0. A source size of 0 also
      // gives 0.0.
      progress.UpdateCompress(200L, 10L);
      Assert.Equal(0.0, progress.CompressProg);
      Assert.Equal(0.0, new UploadProgress("k", "f", "p", 0L).CompressProg);
    }


    [Fact]
    public void UploadWithoutLengthsIsZero()
    {
      UploadProgress progress = new UploadProgress("key", "scan.stl", "/tmp/scan.stl", 100L);
      progress.UpdateCompress(100L, 50L);
      // With a zero first argument the progress stays 0.0 instead of dividing by zero.
      progress.UpdateUpload(0L, 10L, 5.0);
      Assert.Equal(0.0, progress.UploadProg);
      progress.UpdateUpload(100L, 0L);
      Assert.Equal(0.0, progress.UploadProg);
      // The rate from the three-argument call survives the two-argument one.
      Assert.Equal(5.0, progress.UploadRate);
    }


    [Fact]
    public void ProgressDetailsText()
    {
      UploadProgress progress = new UploadProgress("key", "scan.stl", "/tmp/scan.stl", 100L);
      progress.UpdateCompress(100L, 50L);
      progress.UpdateUpload(100L, 42L, 102400.0);
      Assert.Equal("transferred 42%  rate 200 kB/s", progress.ProgressDetails);
      // Only the compress figures change, yet the shown rate rises from 200 to 10000 kB/s, so it
      // depends on them.
      progress.UpdateCompress(100L, 0L);
      Assert.Equal("transferred 42%  rate 10000 kB/s", progress.ProgressDetails);
    }


    [Fact]
    public void StalledNotifiesOnlyOnChange()
    {
      UploadProgress progress = new UploadProgress("key", "scan.stl", "/tmp/scan.stl", 100L);
      progress.UpdateCompress(50L, 25L, 3.0);
      int raised = 0;
      progress.OnProgressChanged += p => raised++;
      // The first stall zeroes the rate and raises the event. The second stall changes nothing, so
      // it raises nothing.
      progress.Stalled();
      progress.Stalled();
      Assert.Equal(1, raised);
      Assert.Equal(0.0, progress.CompressRate);

      // Compression is complete here at 100 of 100. A stall now neither clears the rate nor raises
      // the event.
      progress.UpdateCompress(100L, 25L, 3.0);
      progress.Stalled();
      Assert.Equal(3.0, progress.CompressRate);
      Assert.Equal(1, raised);
    }
  }

  //-----------------------------------------------------------

  public class EventMessageTests
  {
    /// <summary>
    /// The round-trip must return an equal object of the same type; the cast relies on that.
    /// </summary>
    private static T RoundTrip<T>(T message) where T : IEventMessage
    {
      BinaryFormatter formatter = new BinaryFormatter();
      using (MemoryStream stream = new MemoryStream())
      {
        formatter.Serialize(stream, message);
        stream.Position = 0;
        return (T)formatter.Deserialize(stream);
      }
    }


    [Fact]
    public void MessagesSurviveBinarySerialization()
    {
      // True maps to Available and false to Not Available!. The string constructor keeps its text
      // as given.
      Assert.Equal("Available", RoundTrip(new ServiceStatus("scanner", true)).Message);
      ServiceStatus status = RoundTrip(new ServiceStatus("scanner", false));
      Assert.Equal("scanner", status.Module);
      Assert.Equal("Not Available!", status.Message);
      Assert.Equal("free text", new ServiceStatus("m", "free text").Message);

      UploadChange change = RoundTrip(new UploadChange("k", "f", "p", "Status", 5, "msg"));
      Assert.Equal(new object[] { "k", "f", "p", "Status", 5, "msg" }, new object[] { change.JobKey, change.Filename, change.Project, change.Property, change.NewValue, change.Message });

      UploadError error = RoundTrip(new UploadError("k", "f", "p", "E_TIMEOUT", "slow", 2));
      // The leading E_ is cut, and the retry count survives the round-trip.
      Assert.Equal("TIMEOUT", error.Status);
      Assert.Equal(2, error.Retry_n);
      Assert.Equal("DISK", RoundTrip(new UploadQueueChange("k", "f", "p", "E_DISK", 1)).Error);
      Assert.IsType<KeepAlive>(RoundTrip(new KeepAlive()));

      UploadProgress progress = new UploadProgress("k", "f", "p", 100L);
      progress.UpdateCompress(100L, 50L);
      int raised = 0;
      progress.OnProgressChanged += p => raised++;
      // Handlers are not carried into the copy, so updating the copy leaves the count at 0.
      UploadProgress copy = RoundTrip(progress);
      copy.UpdateUpload(100L, 50L);
      Assert.Equal(0, raised);
      Assert.Equal(0.5, copy.UploadProg);
    }


    [Fact]
    public void TextIsTrimmedAfterFirstUnderscore()
    {
      // Only the text up to and including the first underscore is removed. A trailing underscore
      // with nothing after it keeps the whole text, and text without one is kept.
      Assert.Equal("B_C", new UploadError("k", "f", "p", "A_B_C", "r").Status);
      Assert.Equal("ERR_", new UploadError("k", "f", "p", "ERR_", "r").Status);
      Assert.Equal("TIMEOUT", new UploadError("k", "f", "p", "TIMEOUT", "r", 1).Status);
      Assert.Equal(0, new UploadError("k", "f", "p", "TIMEOUT", "r").Retry_n);
      Assert.Equal("ERR_", new UploadQueueChange("k", "f", "p", "ERR_", 0).Error);
      Assert.Equal("B_C", new UploadQueueChange("k", "f", "p", false, "A_B_C", 0).Error);
      Assert.Equal("DISK", new UploadQueueChange("k", "f", "p", true, "DISK", 0).Error);
    }


    [Fact]
    public void QueueChangeFlags()
    {
      // The constructor that takes only an error string marks the change as Finished.
      UploadQueueChange withError = new UploadQueueChange("k", "f", "p", "E_DISK", 4);
      Assert.True(withError.Finished);
      Assert.Equal(4, withError.InQueue);
      Assert.Null(new UploadQueueChange("k", "f", "p", false, 2).Error);
      Assert.False(new UploadQueueChange("k", "f", "p", false, "x", 2).Finished);
      // An empty or null error is rejected and names the finishedWithError parameter.
      Assert.Equal("finishedWithError", Assert.Throws<ArgumentNullException>(() => new UploadQueueChange("k", "f", "p", "", 0)).ParamName);
      Assert.Throws<ArgumentNullException>(() => new UploadQueueChange("k", "f", "p", null, 0));
    }
  }
}
