/*
 * Runs the built program under mono and checks how GetTempFilePath names files and how Main uses
 * the pipe. The pipe is a Linux FIFO at a fixed path, and each run preloads a library from
 * stubs/kernel32 through LD_PRELOAD. The first run has no reader on the FIFO and must still exit
 * with 0. In the second run the test reads the FIFO, and the program writes a mail count of zero
 * and reports on standard error that it failed to get the selection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Teldera.OutlookAccessor;
using Xunit;

public class ProgramTests
{
    private const string PIPE_FIFO = "/tmp/TelderaOutlookAccessor";

    [Fact]
    public void GetTempFilePathCleansTruncatesAndSeparatesNames()
    {
        // The test expects every invalid file-name character to be dropped, and a name made only
        // of such characters to become "noname".
        var invalid = new string(Path.GetInvalidFileNameChars());
        Assert.Equal("ab.txt", Path.GetFileName(Program.GetTempFilePath("a" + invalid + "b.txt")));
        Assert.Equal("noname", Path.GetFileName(Program.GetTempFilePath(invalid)));

        // 116 x's plus ".pdf" make 120 characters. The expected name keeps 96 x's and the
        // extension, 100 characters, so the stem is cut and the extension is kept.
        var truncated = Path.GetFileName(Program.GetTempFilePath(new string('x', 116) + ".pdf"));
        Assert.Equal(new string('x', 96) + ".pdf", truncated);

        // Two calls with the same name must give different folders, so two saved files of the same
        // name can't overwrite each other.
        Assert.NotEqual(Path.GetDirectoryName(Program.GetTempFilePath("same.msg")),
                        Path.GetDirectoryName(Program.GetTempFilePath("same.msg")));
    }

    [Fact]
    public async Task MainAnswersTheListenerAndDoesNotWaitForAMissingOne()
    {
        // A FIFO left by an earlier run is removed so mkfifo can create a fresh one.
        File.Delete(PIPE_FIFO);
        Process.Start("mkfifo", PIPE_FIFO).WaitForExit();

        string standardError;
        Assert.Equal(0, RunProgram(out standardError));

        // Opening a FIFO for reading blocks until a writer opens it, so this open runs on another
        // task while the writer below opens the FIFO.
        var opening = Task.Run(() => new FileStream(PIPE_FIFO, FileMode.Open, FileAccess.Read, FileShare.Write));
        // The test's own writer holds the FIFO open until the program has exited, so the read
        // below ends only after all that the program wrote.
        var writer = new FileStream(PIPE_FIFO, FileMode.Open, FileAccess.Write, FileShare.Read);
        using (var reader = await opening)
        {
            Assert.Equal(0, RunProgram(out standardError));
            writer.Dispose();

            var received = new MemoryStream();
            reader.CopyTo(received);
            // GetBytes with an empty list writes only the Int32 count 0, four little-endian bytes.
            Assert.Equal(BitConverter.GetBytes(0), received.ToArray());
        }
        Assert.Contains("failed to get email selection", standardError);
    }

    private static int RunProgram(out string standardError)
    {
        // xunit runs a shadow copy of this assembly; the program and what it loads stay in the
        // build's folder, tests/OutlookAccessor.Tests/bin/Debug/net48.
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        // The only argument is a random .msg path in the temp folder, where no such file has been
        // created.
        var startInfo = new ProcessStartInfo("mono")
        {
            Arguments = "\"" + Path.Combine(folder, "Teldera.OutlookAccessor.exe") + "\" \"" +
                        Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".msg") + "\"",
            UseShellExecute = false,
            RedirectStandardError = true
        };
        // Five ".." steps climb from tests/OutlookAccessor.Tests/bin/Debug/net48 to the folder
        // that holds stubs.
        startInfo.EnvironmentVariables["LD_PRELOAD"] =
            Path.GetFullPath(Path.Combine(folder, "../../../../../stubs/kernel32/libkernel32.so"));

        using (var program = Process.Start(startInfo))
        {
            // If the program blocks on the pipe, the 60-second limit fails the test instead of
            // letting it hang.
            Assert.True(program.WaitForExit(60000));
            standardError = program.StandardError.ReadToEnd();
            return program.ExitCode;
        }
    }
}
