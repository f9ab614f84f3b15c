/*
 * Runs PSTExtractor over the bundled data/sample.pst, or over a byte-patched copy of it, and
 * checks the folder tree, the .eml and .meta files and the counters it produces. Each test
 * instance creates its own temporary work directory, passes it as both directory arguments and
 * deletes it in Dispose; xUnit builds a new instance for every test, so no test sees another's
 * output. Extract runs one extraction and returns the "Top of Personal Folders" folder under
 * work/<PST file name>. Names lists a folder's files in ordinal order, so assertions can rely on
 * positions. One test calls the program's entry point instead and expects it to stop at the
 * licence check.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using log4net;
using MimeKit;
using Xunit;

namespace PSTExtractor
{
    public class PSTExtractorTests : IDisposable
    {
        /// <summary>
        /// Resolved beside the test assembly, so data/sample.pst must be copied to the build
        /// output.
        /// </summary>
        private static readonly string SamplePst = Path.Combine(AppContext.BaseDirectory, "data", "sample.pst");
        private readonly string work = Directory.CreateTempSubdirectory("pstextractor").FullName;

        public void Dispose() => Directory.Delete(work, true);

        private string Extract(string outputDirPostfix, out long total, out long generated, out long skipped, string pst = null)
        {
            // ExtractItems takes the counters by ref, and C# lets an out parameter be passed by
            // ref only once it is assigned.
            total = generated = skipped = 0;
            new PSTExtractor(pst ?? SamplePst, work, work, outputDirPostfix, LogManager.GetLogger("test"))
                .ExtractItems(ref total, ref generated, ref skipped);
            // The returned path leaves out outputDirPostfix, so it points at the output only when
            // the postfix is null; the "x" case ignores it.
            return Path.Combine(work, Path.GetFileName(pst ?? SamplePst), "Top of Personal Folders");
        }

        /// <summary>
        /// In ordinal order, digits (0x30–0x39) sort before '&lt;' (0x3C) and 'm', so a
        /// number-named file always comes first.
        /// </summary>
        private static string[] Names(string dir) => Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        [Fact]
        public void MainStopsAtTheLicenceCheck()
        {
            string output = Path.Combine(work, "out"), logs = Path.Combine(work, "logs");
            // Main is found by reflection and given key=value arguments; the cast expects it to
            // return an int.
            int code = (int)typeof(Application).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "input=" + SamplePst, "output=" + output, "logpath=" + logs } });

            Assert.Equal(1, code);
            Assert.False(Directory.Exists(output));
            Assert.False(Directory.Exists(logs));
        }

        [Fact]
        public void ExtractsEachMailFolderToEmlFiles()
        {
            string top = Extract(null, out long total, out long generated, out long skipped);

            // The counts the sample is expected to give, compared as one tuple.
            Assert.Equal((5, 5, 2), (total, generated, skipped));
            string inbox = Path.Combine(top, "Inbox");
            string[] names = Names(inbox);
            Assert.Equal(6, names.Length);
            Assert.Equal(new[] { "<q3report@example.com>.eml", "<q3report@example.com>.meta", "m2.lunch@example.com.eml", "m2.lunch@example.com.meta" }, names.Skip(2));
            // The Inbox holds three messages, and the one sorted first is named only by digits,
            // with its .meta right behind it.
            Assert.Matches("^[0-9]+\\.eml$", names[0]);
            Assert.Equal(Path.ChangeExtension(names[0], ".meta"), names[1]);
            Assert.Equal(new[] { "<m4.plan@example.com>.eml", "<m4.plan@example.com>.meta" }, Names(Path.Combine(inbox, "Projects")));
            // Directory.GetFiles throws on a missing folder, so this also proves that Contacts is
            // created even though its only mail sits in Old Mail.
            Assert.Empty(Names(Path.Combine(top, "Contacts")));
            Assert.Equal(new[] { "<m5.old@example.com>.eml", "<m5.old@example.com>.meta" }, Names(Path.Combine(top, "Contacts", "Old Mail")));
            // Deleted Items must exist yet stay empty.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(top, "Deleted Items")));

            MimeMessage report = MimeMessage.Load(Path.Combine(inbox, "<q3report@example.com>.eml"));
            Assert.Equal("Quarterly report", report.Subject);
            // The file name above drops the slash, while MimeKit reports the id without its angle
            // brackets.
            Assert.Equal("q3/report@example.com", report.MessageId);
            Assert.Equal("\"Alice Example\" <alice@example.com>", report.From.ToString());
            Assert.Equal("\"Bob Example\" <bob@example.com>", report.To.ToString());
            Assert.Equal("Carol Example", report.Cc.Mailboxes.Single().Name);
            Assert.Equal(new DateTimeOffset(2026, 3, 2, 9, 15, 0, TimeSpan.Zero), report.Date);
            Assert.StartsWith("Please find the Q3 report attached.", report.TextBody);
            MimePart attachment = report.Attachments.OfType<MimePart>().Single();
            Assert.Equal("report.txt", attachment.FileName);
            var content = new MemoryStream();
            attachment.Content.DecodeTo(content);
            Assert.Equal("Revenue grew 5%.\n", Encoding.UTF8.GetString(content.ToArray()));
            Assert.Contains("<b>plan", MimeMessage.Load(Path.Combine(inbox, "Projects", "<m4.plan@example.com>.eml")).HtmlBody);
        }

        [Fact]
        public void KeepsBothMessagesOfAFolderThatShareAnId()
        {
            // A copy of the sample in which the report's message id reads "Draft without id" once its slashes go,
            // and the draft's subject "Draft without id" stands under the message id's tag.
            byte[] pst = File.ReadAllBytes(SamplePst);
            // Both strings are 23 characters long, so the UTF-16 bytes are swapped in place and no
            // offset in the file moves.
            Patch(pst, Encoding.Unicode.GetBytes("<q3/report@example.com>"), Encoding.Unicode.GetBytes("Draft without id///////"));
            // Overwrites the first two bytes of the match, turning the little-endian id 0x0037
            // into 0x1035, the ids GetString reads for subject and Internet message id.
            Patch(pst, new byte[] { 0x37, 0, 0x1F, 0, 0x40, 0, 0, 0, 0x42 }, new byte[] { 0x35, 0x10 });
            string copies = Path.Combine(Directory.CreateDirectory(Path.Combine(work, "in")).FullName, "copies.pst");
            File.WriteAllBytes(copies, pst);

            string inbox = Path.Combine(Extract(null, out _, out long generated, out _, copies), "Inbox");

            Assert.Equal(5, generated);
            string[] names = Names(inbox);
            // '-' (0x2D) sorts before '.' (0x2E), so the suffixed copy of "Draft without id" comes
            // ahead of the plain one.
            Assert.Matches("^Draft without id-[0-9]+\\.eml$", names[0]);
            Assert.Equal(new[] { Path.ChangeExtension(names[0], ".meta"), "Draft without id.eml", "Draft without id.meta" }, names.Skip(1).Take(3));
            // The plain name goes to the report, and the draft gets the numeric suffix.
            Assert.Equal("Quarterly report", MimeMessage.Load(Path.Combine(inbox, "Draft without id.eml")).Subject);
        }

        /// <summary>
        /// IndexOf gives -1 when the pattern is absent, and CopyTo then throws, so a sample without
        /// the pattern fails the test instead of going unpatched.
        /// </summary>
        private static void Patch(byte[] data, byte[] from, byte[] to) => to.CopyTo(data, data.AsSpan().IndexOf(from));

        [Theory]
        [InlineData("x", "sample.pst-x")]
        [InlineData("", "sample.pst")]
        public void OutputDirPostfixNamesTheOutputFolder(string postfix, string folder)
        {
            Extract(postfix, out _, out _, out _);

            // The work folder must hold this one folder and no other.
            Assert.Equal(new[] { folder }, Directory.GetDirectories(work).Select(Path.GetFileName));
            Assert.Equal(6, Directory.GetFiles(Path.Combine(work, folder, "Top of Personal Folders", "Inbox")).Length);
        }

        [Fact]
        public void WritesAMetaFileBesideEachEml()
        {
            string top = Extract(null, out _, out _, out _);
            string inbox = Path.Combine(top, "Inbox");
            // TrimEnd drops a trailing newline, so the JSON compares exactly.
            string Meta(string path) => File.ReadAllText(path).TrimEnd();

            Assert.Equal("{\"conversationId\":4711,\"attributes\":{\"IsSigned\":\"true\"},\"flags\":\"fra!\",\"size\":2048,\"tagNames\":\"Finance,Q3\"}", Meta(Path.Combine(inbox, "<q3report@example.com>.meta")));
            Assert.Equal("{\"attributes\":{\"IsEncrypted\":\"true\"},\"flags\":\"u?\",\"size\":1024}", Meta(Path.Combine(inbox, "m2.lunch@example.com.meta")));
            // The message named by digits has no metadata to write, so its .meta holds only an
            // empty object.
            Assert.Equal("{}", Meta(Directory.GetFiles(inbox, "*.meta").Single(f => char.IsDigit(Path.GetFileName(f)[0]))));
            Assert.Equal("{\"conversationId\":815,\"flags\":\"wuds+\",\"size\":3000,\"tagNames\":\"Project\"}", Meta(Path.Combine(inbox, "Projects", "<m4.plan@example.com>.meta")));
            Assert.Equal("{\"conversationId\":99,\"attributes\":{\"IsSigned\":\"true\",\"IsEncrypted\":\"true\"},\"flags\":\"r+\",\"size\":512}", Meta(Path.Combine(top, "Contacts", "Old Mail", "<m5.old@example.com>.meta")));
        }
    }
}
