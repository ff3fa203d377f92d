/*
 * Checks the error-details window and the two notes parsers. The window must show its error text
 * verbatim and pass all of it to CopyRequested. The Markdown parser and the BBCode-style parser
 * must turn equivalent input into the same sequence of runs, each made of text, style and link.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SelreRa.Tests
{
    public class ChromeTests
    {
        const string Notes = "https://steamcommunity.com/sharedfiles/filedetails/?id=3013669896";

        /// <summary>
        /// Flattens each run to "text|style|url" so a whole sequence compares as one string array;
        /// a run without a link ends in a bare bar.
        /// </summary>
        static string[] Describe(IEnumerable<NoticeRun> runs) { return runs.Select(r => r.Text + "|" + r.Style + "|" + r.Url).ToArray(); }

        [Fact]
        public void ErrorDetailsShowTheErrorAndCopyAllOfIt()
        {
            const string error = "启动失败：找不到 Dota 2\n错误码 STEAM_MISSING";
            using (var form = new ErrorDetailsForm(error))
            {
                string copied = null;
                form.CopyRequested += text => copied = text;
                form.Show();
                // The error text is expected in the single RichTextBox inside the form's single
                // NotesDocument.
                var shown = form.Controls.OfType<NotesDocument>().Single().Controls.OfType<RichTextBox>().Single();
                Assert.Equal(error, shown.Text);
                form.Controls.OfType<ArtButton>().Single(b => b.Text == "复制全文").InvokeAction();
                Assert.Equal(error, copied);
            }
        }

        [Fact]
        public void UpdateNotesMarkdownBecomesStyledRuns()
        {
            // The "\r\n" after the heading comes out as one "\n" run, and the Markdown form ends
            // with a trailing newline run that the BBCode form in the next test does not produce.
            Assert.Equal(new[] { "新版|Bold, Heading|", "\n|Normal|", "粗体|Bold|", " 与 |Normal|", "斜体|Italic|", " |Normal|", "说明|Normal|" + Notes, "\n|Normal|" },
                Describe(UpdateMarkdown.Parse("# 新版\r\n**粗体** 与 *斜体* [说明](" + Notes + ")")));
        }

        [Fact]
        public void WorkshopBbCodeBecomesStyledRuns()
        {
            Assert.Equal(new[] { "新版|Bold, Heading|", "\n|Normal|", "粗体|Bold|", " 与 |Normal|", "斜体|Italic|", " |Normal|", "说明|Normal|" + Notes },
                Describe(NotesMarkup.Parse("[h1]新版[/h1][b]粗体[/b] 与 [i]斜体[/i] [url=" + Notes + "]说明[/url]", true)));
        }
    }
}
