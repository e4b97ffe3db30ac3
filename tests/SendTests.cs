/*
 * Runs the built FeedBack.exe under mono from end to end, then reads the mail it delivered from
 * the "new" folder of the maildir named by FEEDBACK_MAILDIR. RunProgram lays out a data folder and
 * a Log folder under a fresh temp root and passes the data folder with -A. It requires exit code 0
 * before it looks for the mail. The tests check the headers, the body and the base64 Feedback.zip
 * attachment, which they unpack with ZipHelper and compare against the tree that
 * ZipHelperTests.MakeTree builds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FeedBack;
using Xunit;

namespace FeedBack.Tests
{
    // Runs under stubs/services.sh, which starts the stand-ins and sets the program's environment.
    public class SendTests
    {
        /// <summary>
        /// Each test instance gets its own temp root, so the tests do not share folders.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "fb" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Random tag passed as -S; it shows up between # marks in the subject, which is how Mail
        /// finds this test's message in the shared maildir.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N") + "@example.org";

        private string Mail()
        {
            string dir = Path.Combine(Environment.GetEnvironmentVariable("FEEDBACK_MAILDIR"), "new");
            // Single throws unless exactly one mail holds the tag, so each test must cause exactly
            // one message.
            return Directory.GetFiles(dir).Select(File.ReadAllText).Single(m => m.Contains("#" + tag + "#"));
        }

        private string RunProgram(string productId, string folder = "DBCache")
        {
            string dbCache = ZipHelperTests.MakeTree(Path.Combine(root, "App"));
            string affix = Path.Combine(root, "App", folder);
            // MakeTree always makes a folder named DBCache; for another name it is moved, so the
            // program sees a folder that is not called DBCache.
            if (affix != dbCache)
            {
                Directory.Move(dbCache, affix);
            }
            Directory.CreateDirectory(Path.Combine(root, "App", "Log"));
            File.WriteAllText(Path.Combine(root, "App", "Log", "l1.log"), "log one");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FeedBack.exe");
            // -S carries the tag, -C the message text, -E the recipient, -P the product id and -A
            // the folder; the exe path, message and folder are quoted so spaces survive.
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" -S {1} -C \"Hello support\" -E support@example.org -P {2} -A \"{3}\"", exe, tag, productId, affix));
            start.UseShellExecute = false;
            using (Process p = Process.Start(start))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            // The mail is read only after the process exits, so delivery must be complete before
            // the program ends.
            return Mail();
        }

        [Fact]
        public void ProgramMailsFeedbackZip()
        {
            string mail = RunProgram("1283");
            Assert.Contains("\nTo: support@example.org", mail);
            Assert.Contains("\nFrom: " + Environment.GetEnvironmentVariable("SMTP_USER"), mail);
            Assert.Contains("\nSubject: T#" + tag + "#1283#client:contact#Contact from product", mail);
            Assert.Contains("Hello support", mail);
            // Group 1 captures the base64 body of the attachment part; (?:.+\r?\n)* skips the
            // part's other header lines up to the blank line.
            Match zip = Regex.Match(mail, "filename=\"Feedback.zip\"\r?\n(?:.+\r?\n)*\r?\n([A-Za-z0-9+/=\r\n]+)");
            Assert.True(zip.Success);
            string zipFile = Path.Combine(root, "got.zip");
            File.WriteAllBytes(zipFile, Convert.FromBase64String(zip.Groups[1].Value));
            Assert.True(ZipHelper.UnZipFile(zipFile, Path.Combine(root, "got"), null));
            ZipHelperTests.AssertTree(Path.Combine(root, "got"));
            // The Log folder's l1.log is expected inside DBCache/log.zip in the attachment, read
            // straight from that inner archive.
            byte[] log = ZipHelper.UnZipInnerFile(Path.Combine(root, "got", "DBCache", "log.zip"), "l1.log");
            Assert.Equal("log one", System.Text.Encoding.UTF8.GetString(log));
            Assert.False(Directory.Exists(Path.Combine(root, "App", "NewLog")));
        }

        [Fact]
        public void ProductIdThatIsNoNumberSends1283()
        {
            // A -P value that does not parse as a number still yields 1283 in the subject.
            Assert.Contains("#" + tag + "#1283#client:contact#", RunProgram("abc"));
        }

        [Fact]
        public void FolderNotNamedDBCacheIsSentAndKept()
        {
            Assert.Contains("filename=\"Feedback.zip\"", RunProgram("1283", "Data"));
            // For a folder not named DBCache, the source files stay in place and no log.zip is
            // left behind in it.
            Assert.True(File.Exists(Path.Combine(root, "App", "Data", "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(root, "App", "Data", "log.zip")));
        }

        [Theory]
        [InlineData(FeedBackToCBS.FeedbackState.ProductError, "#client:error#Error from product")]
        [InlineData(FeedBackToCBS.FeedbackState.Tips, "# client:tips#Tips from product")]
        public void SendMailToCBSWithoutAttachmentRaisesComplete(FeedBackToCBS.FeedbackState state, string subjectEnd)
        {
            FeedBackToCBS ftc = new FeedBackToCBS();
            bool complete = false;
            ftc.SendEmailComplete += (s, e) => complete = true;
            // SendEmailComplete is checked right after this call returns, so the event must fire
            // before SendMailToCBS returns.
            ftc.SendMailToCBS(tag, "support@example.org", 7, "Library text", state);
            Assert.True(complete);
            string mail = Mail();
            Assert.Contains("\nSubject: T#" + tag + "#7" + subjectEnd, mail);
            Assert.Contains("Library text", mail);
            // Called without a file, the library sends no attachment part.
            Assert.DoesNotContain("filename=", mail);
        }
    }
}
