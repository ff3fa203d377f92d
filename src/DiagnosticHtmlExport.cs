/*
 * Saves a diagnostic bundle as one readable HTML page, for a player to keep or send by hand: the
 * upload's metadata and then every file of the bundle's zip, each under its name. The player picks
 * the file; the text is the bundle's own, already redacted when the bundle was built.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelreRa
{
    public static class DiagnosticHtmlExport
    {
        /// <summary>
        /// Asks where to save, owned by the given window, and returns the saved path, or null when
        /// the player cancels.
        /// </summary>
        public static async Task<string> SaveAsync(DiagnosticBundle bundle, IWin32Window owner)
        {
            string path;
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = L.T("保存诊断报告");
                dialog.Filter = L.T("网页文件 (*.html)") + "|*.html";
                dialog.FileName = "SelreRa-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".html";
                dialog.DefaultExt = "html";
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
                path = dialog.FileName;
            }
            byte[] bytes = new UTF8Encoding(false).GetBytes(Render(bundle));
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                await stream.WriteAsync(bytes, 0, bytes.Length);
            return path;
        }

        static string Render(DiagnosticBundle bundle)
        {
            var html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>SelreRa diagnostics</title>"
                + "<style>body{font-family:sans-serif;margin:24px}pre{background:#f4f4f4;padding:12px;white-space:pre-wrap;word-break:break-all}</style></head><body>\n"
                + "<h1>SelreRa diagnostics " + WebUtility.HtmlEncode(bundle.Version) + "</h1>\n<h2>meta</h2><pre>" + WebUtility.HtmlEncode(bundle.MetaJson) + "</pre>\n");
            using (var archive = new ZipArchive(new MemoryStream(bundle.Zip), ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in archive.Entries)
                    using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                        html.Append("<h2>" + WebUtility.HtmlEncode(entry.FullName) + "</h2><pre>" + WebUtility.HtmlEncode(reader.ReadToEnd()) + "</pre>\n");
            return html.Append("</body></html>\n").ToString();
        }
    }
}
