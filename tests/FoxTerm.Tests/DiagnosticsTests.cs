/*
 * Tests the diagnostic log. One test sends records through DiagnosticLog into a rolling store
 * under a fresh temp folder and reads them back from the exported zip bundle. Another swaps in a
 * store whose Append blocks until the test lets it go, to time Flush against records made before
 * and after it. A third checks how exceptions are sorted into short categories.
 */
using System.IO.Packaging;
using System.Text;
using Xunit;

namespace FoxTerm.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void RecordedEventsReachTheStoreAndTheExportedBundle()
    {
        string folder = Path.Combine(Path.GetTempPath(), "foxterm-diag-" + Guid.NewGuid().ToString("N"));
        RollingDiagnosticStore store = new(Path.Combine(folder, "Logs"), RollingDiagnosticStore.DefaultFileBytes, RollingDiagnosticStore.DefaultFileCount);
        using DiagnosticLog log = new(store, DiagnosticLevel.Enabled, 16, () => DateTime.UtcNow);
        SerialPortSettings settings = new() { BaudRate = 19200 };
        log.Record(DiagnosticEvent.SerialOpened, Guid.NewGuid(), 0, 5, settings, null);
        // The address in this message must not reach the log; the assertions below expect only the
        // exception's type name.
        log.Record(DiagnosticEvent.SerialFault, Guid.NewGuid(), 0, 0, null, new IOException("device at 10.1.2.3 gone"));
        string bundle = Path.Combine(folder, "bundle.zip");
        log.Export(bundle);

        using Package zip = Package.Open(bundle, FileMode.Open, FileAccess.Read);
        string Read(string name)
        {
            using StreamReader reader = new(zip.GetPart(new Uri("/" + name, UriKind.Relative)).GetStream(), Encoding.UTF8);
            return reader.ReadToEnd();
        }
        Assert.Contains("FoxTerm diagnostic bundle", Read("summary.txt"));
        // Two events were recorded, so the log must hold exactly two non-empty lines, in the order
        // they were recorded.
        string[] lines = Read("diagnostics.log").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        Assert.Contains("event=SerialOpened", lines[0]);
        Assert.Contains("baud=19200", lines[0]);
        Assert.Contains("error=IOException", lines[1]);
        Assert.DoesNotContain("10.1.2.3", lines[1]);
        Directory.Delete(folder, true);
    }

    /// <summary>A store whose writes wait for the test's word.</summary>
    sealed class HeldStore : IDiagnosticStore
    {
        internal readonly SemaphoreSlim Entered = new(0), Release = new(0);
        public string DirectoryPath => Path.GetTempPath();
        /// <summary>
        /// Append signals Entered as soon as a write arrives and then blocks until the test signals
        /// Release. This tells the test that a write is in progress and lets it decide when the
        /// write ends.
        /// </summary>
        public void Append(byte[] record) { Entered.Release(); Release.Wait(); }
        public IList<KeyValuePair<string, byte[]>> Snapshot() => new List<KeyValuePair<string, byte[]>>();
    }

    [Fact]
    public void FlushWaitsOnlyForEventsRecordedBeforeIt()
    {
        HeldStore store = new();
        using DiagnosticLog log = new(store, DiagnosticLevel.Enabled, 16, () => DateTime.UtcNow);
        log.Record(DiagnosticEvent.SerialOpened, Guid.NewGuid(), 0, 0, null, null);
        Assert.True(store.Entered.Wait(5000));
        Task<bool> flush = Task.Run(() => log.Flush(2000));
        // The pause lets Flush begin waiting before the second Record, so that record counts as
        // made after the flush.
        Thread.Sleep(200);
        // Recorded after Flush began; its write is held until the end.
        log.Record(DiagnosticEvent.SerialClosed, Guid.NewGuid(), 0, 0, null, null);
        store.Release.Release();
        Assert.True(store.Entered.Wait(5000));
        // Flush returns true while the second write is still held, which shows it did not wait for
        // it; a Flush that waited on it would run into its 2000 ms limit instead.
        Assert.True(flush.Result);
        // Releases the held second write so nothing stays blocked after the test.
        store.Release.Release();
    }

    [Fact]
    public void StorageFailuresAreCategorised()
    {
        Assert.Equal("Access denied", DiagnosticEntry.ErrorCategory(new UnauthorizedAccessException()));
        // The HResult, not the message "full", makes this Disk full; the next IOException, which
        // has no such code, gives I/O error.
        Assert.Equal("Disk full", DiagnosticEntry.ErrorCategory(new IOException("full", unchecked((int)0x80070070))));
        Assert.Equal("I/O error", DiagnosticEntry.ErrorCategory(new IOException("broken pipe")));
        Assert.Equal("Failed", DiagnosticEntry.ErrorCategory(new FormatException()));
    }
}
