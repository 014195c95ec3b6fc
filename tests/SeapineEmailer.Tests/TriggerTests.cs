/*
 * Tests the review-request trigger end to end and its command and logging helpers. TriggerTests
 * starts the built program in a child process with the SSCM_* and SMTP settings in its environment
 * and points it at a local netDumbster server, a closed port or the sscm script under stubs. Each
 * test then checks received mail, the saved attachment and the log files in a fresh temp
 * directory. SscmAndLoggerTests calls sscmexe.sscmCMD and Logger.log directly and reads Errors.log
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using netDumbster.smtp;
using SendFileForReview;
using Xunit;

namespace SeapineEmailer.Tests
{
    // Runs the built trigger the way the SCM server does: a new process per event, its variables set.
    public class TriggerTests
    {
        /// <summary>
        /// Climbs five directories above the test output folder to reach the repository root that
        /// holds stubs/sscm.
        /// </summary>
        static readonly String Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty directory
        /// for logs and attachments.
        /// </summary>
        readonly String dir = Directory.CreateTempSubdirectory().FullName;

        void Run(String comment, int port)
        {
            // The attachment folder is created before the run; the program is only pointed at it
            // through ATTACHMENT_DIR.
            Directory.CreateDirectory(Path.Combine(dir, "attach"));
            File.WriteAllText(Path.Combine(dir, "local.cs"), "class Main {}");
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "SeapineEmailer.dll") + "\"");
            info.Environment["SSCM_COMMENT"] = comment;
            info.Environment["SSCM_FILE"] = "Main.cs";
            info.Environment["SSCM_LOCALFILE"] = Path.Combine(dir, "local.cs");
            info.Environment["SSCM_USER"] = "carol";
            info.Environment["SSCM_REPOSITORY"] = "Project/src";
            info.Environment["SSCM_BRANCH"] = "main";
            info.Environment["SMTP_HOST"] = "localhost";
            info.Environment["SMTP_PORT"] = port.ToString();
            info.Environment["SSCM_EXE"] = Path.Combine(Root, "stubs", "sscm");
            info.Environment["LOG_DIR"] = dir;
            info.Environment["ATTACHMENT_DIR"] = Path.Combine(dir, "attach");
            using Process proc = Process.Start(info);
            // Waits up to 60 seconds, so a hung child fails the test rather than blocking it; a
            // nonzero exit also fails, even when mail went out.
            Assert.True(proc.WaitForExit(60000));
            Assert.Equal(0, proc.ExitCode);
        }

        String Log(String name) => File.ReadAllText(Path.Combine(dir, name));

        [Theory]
        [InlineData("please review <e-mail:ann@example.com;bob@example.com>")]
        [InlineData("please review <e-mail:;ann@example.com;;bob@example.com;>")]
        public void ReviewRequestMailsEveryReviewerWithTheFileAttached(String comment)
        {
            using SimpleSmtpServer server = Configuration.Configure().WithRandomPort().Build();
            Run(comment, server.Configuration.Port);

            SmtpMessage mail = Assert.Single(server.ReceivedEmail);
            // Compares as a sequence, so recipient order must match the tag's order.
            Assert.Equal(new[] { "ann@example.com", "bob@example.com" }, mail.ToAddresses.Select(a => a.Address));
            Assert.Equal("carol requests that you review Main.cs(attached)", mail.Subject);
            // The raw message is parsed so the test can read the body and decoded attachment that
            // netDumbster keeps only as MIME text.
            MailMessage parsed = MailMessageMimeParser.ParseMessage(mail.Data);
            Assert.Contains("carol would like for you to review the file Main.cs", parsed.Body);
            Assert.Contains("checked out from main branch and Project/src repository", parsed.Body);
            Attachment attachment = Assert.Single(parsed.Attachments);
            Assert.Equal("Main.cs", attachment.Name);
            Assert.Equal("class Main {}", new StreamReader(attachment.ContentStream).ReadToEnd());
            // Besides mailing the file, the program copies it into ATTACHMENT_DIR under the
            // repository file name.
            Assert.Equal("class Main {}", File.ReadAllText(Path.Combine(dir, "attach", "Main.cs")));
        }

        [Fact]
        public void ReviewRequestRunsBothSscmCommandsAndLogsThem()
        {
            using SimpleSmtpServer server = Configuration.Configure().WithRandomPort().Build();
            Run("please review <e-mail:ann@example.com;bob@example.com>", server.Configuration.Port);

            String echo = Log("echoCommands.log");
            Assert.Contains("ann@example.com;bob@example.com", echo);
            // The credential is expected as "****", and the test does not know the unmasked value.
            Assert.Contains("setcustomfield \"Main.cs\" 1004 unchecked -b\"main\" -p\"Project/src\" -y\"Administrator:****\"", echo);
            // The two spaces after 17 are part of the expected command text, so a change in
            // spacing fails this check.
            Assert.Contains("setstate \"Main.cs\" 17  -b\"main\" -p\"Project/src\" -y\"Administrator:****\"", echo);
            String errors = Log("Errors.log");
            Assert.Contains("Command result was success for command: setcustomfield \"Main.cs\"", errors);
            Assert.Contains("Command result was success for command: setstate \"Main.cs\"", errors);
            Assert.Contains("sscm stand-in: setcustomfield Main.cs", errors);
            Assert.Contains("sscm stand-in: setstate Main.cs", errors);
            // Neither log may contain the literal word "password".
            Assert.DoesNotContain("password", echo + errors);
        }

        [Fact]
        public void CommentWithoutTagDoesNothing()
        {
            using SimpleSmtpServer server = Configuration.Configure().WithRandomPort().Build();
            Run("fixing the build, mail ann@example.com", server.Configuration.Port);

            Assert.Equal(0, server.ReceivedEmailCount);
            // Only the input file may remain, so a comment without the tag must not create
            // Errors.log, echoCommands.log or any other file.
            Assert.Equal(new[] { Path.Combine(dir, "local.cs") }, Directory.GetFiles(dir));
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "attach")));
        }

        [Fact]
        public void FailedSendIsLoggedAndSscmCommandsStillRun()
        {
            // Binding to port 0 takes a free port; stopping the listener leaves nothing there, so
            // the program's send is refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Run("<e-mail:ann@example.com>", port);

            String errors = Log("Errors.log");
            Assert.Contains("Sending e-mail error occurred", errors);
            // The setcustomfield and setstate commands still run after the send fails.
            Assert.Contains("Command result was success for command: setcustomfield", errors);
            Assert.Contains("Command result was success for command: setstate", errors);
        }
    }

    // These set LOG_DIR and SSCM_EXE in the test process itself, so they stay in one class and do not race.
    public class SscmAndLoggerTests
    {
        readonly String dir = Directory.CreateTempSubdirectory().FullName;

        public SscmAndLoggerTests()
        {
            // Runs before each test, so every Errors.log read below comes from that test's own
            // directory.
            Environment.SetEnvironmentVariable("LOG_DIR", dir);
        }

        [Fact]
        public void SscmThatFailsIsLoggedWithItsResponseAndTheMaskedCommand()
        {
            // With sh as the executable, sscmCMD's argument string becomes a shell command; exit 1
            // gives a failed result and echo supplies the response.
            Environment.SetEnvironmentVariable("SSCM_EXE", "sh");
            String output = sscmexe.sscmCMD("-c \"echo access denied; exit 1\" -y\"admin:secret\"");

            // The returned value is the child's standard output, trailing newline included.
            Assert.Equal("access denied\n", output);
            String errors = File.ReadAllText(Path.Combine(dir, "Errors.log"));
            Assert.Contains("Command result was Failed for command: -c \"echo access denied; exit 1\" -y\"admin:****\"", errors);
            Assert.Contains(" := Command response was: access denied", errors);
            Assert.DoesNotContain("secret", errors);
        }

        [Fact]
        public void SscmThatCannotStartIsLoggedAndGivesNull()
        {
            // A path with no file makes starting the process fail, so sscmCMD logs the exception
            // and returns null.
            Environment.SetEnvironmentVariable("SSCM_EXE", Path.Combine(dir, "no-such-sscm"));

            Assert.Null(sscmexe.sscmCMD("setstate \"Main.cs\" 17"));
            Assert.Contains("SSCM Exception: ", File.ReadAllText(Path.Combine(dir, "Errors.log")));
        }

        [Fact]
        public void LogPutsTheTimestampOnEveryLine()
        {
            Logger.log("first\nsecond");

            String[] lines = File.ReadAllLines(Path.Combine(dir, "Errors.log"));
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(" := first", lines[0]);
            // Both lines must carry the same timestamp prefix and differ only in their text.
            Assert.Equal(lines[0].Replace("first", "second"), lines[1]);
        }
    }
}
