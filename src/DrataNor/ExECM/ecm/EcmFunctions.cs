/*
 * Carries out the functions a web page asks for over one WebSocket connection: call dispatches by
 * name to a download, a file picker or an upload. Transfers run on whatever thread calls call,
 * while every dialog is created, updated and closed through form.Invoke on the UI thread. Relative
 * URLs resolve against baseUrl, which setBaseUrl must have set. File names are checked against
 * Main's restricted extensions before any transfer starts. A download is saved in the ExECM folder
 * under My Documents and opened with its associated program unless Main lists the extension as
 * download-only.
 */
using DrataNor.ExECM.ecm.dlg;
using Fleck2.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace DrataNor.ExECM.ecm
{
    /// <summary>
    /// 웹 페이지가 FUNC 로 부르는 ECM 기능 - 연결마다 하나
    /// </summary>
    public class EcmFunctions
    {
        private IWebSocketConnection socket;
        private Form form;
        /// <summary>
        /// Null until setBaseUrl is called; while it is null, resolveUrl rejects every URL that is
        /// not an absolute non-file URI.
        /// </summary>
        private String baseUrl;

        public EcmFunctions(IWebSocketConnection socket, Form form)
        {
            this.socket = socket;
            this.form = form;
        }

        public void setBaseUrl(String baseUrl)
        {
            this.baseUrl = baseUrl;
        }

        /// <summary>
        /// 다운로드 폴더 - 내 문서\ExECM, 없으면 만든다
        /// </summary>
        public String getDocumentRoot()
        {
            String root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ExECM");
            // CreateDirectory does nothing when the folder already exists, so this can run on
            // every call.
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>
        /// selectFiles ignores prms, and no case reads obj; an unknown name throws to the caller.
        /// </summary>
        public Object call(String name, String prms, Dictionary<String, Object> obj)
        {
            switch (name)
            {
                case "download":
                    return download(prms);
                case "selectFiles":
                    return selectFiles();
                case "upload":
                    return upload(prms);
                default:
                    throw new Exception("unknown function: " + name);
            }
        }

        private String download(String url)
        {
            Uri uri = resolveUrl(url);
            String fileName = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
            // Runs before the request and before the file is created, so a restricted name leaves
            // nothing on disk.
            checkRestricted(fileName);
            String path = Path.Combine(getDocumentRoot(), fileName);
            ProgressDlg dlg = showProgress("Download " + fileName);
            try
            {
                using (WebResponse response = WebRequest.Create(uri).GetResponse())
                using (Stream input = response.GetResponseStream())
                {
                    // Opened outside a using so the catch can delete a partial file; the inner
                    // using has already disposed the stream by the time the exception reaches the
                    // catch.
                    Stream output = File.Create(path);
                    try
                    {
                        using (output)
                            copy(input, output, response.ContentLength, dlg);
                    }
                    catch (Exception)
                    {
                        File.Delete(path);
                        throw;
                    }
                }
            }
            finally
            {
                // The dialog belongs to the UI thread, so it is closed through Invoke, on success
                // and failure alike.
                form.Invoke((Action)dlg.Close);
            }

            // 강제 다운로드 확장자가 아니면 연결된 프로그램으로 연다
            if (!Main.IsDownloadExtension(fileName))
            {
                // A failure to open is only logged, so the caller still gets the saved path.
                try
                {
                    Process.Start(path);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "open failed: " + path);
                }
            }
            return path;
        }

        private List<String> selectFiles()
        {
            // The file dialog has to run on the UI thread, so the whole body goes through Invoke
            // and its list comes back as the result; Cancel gives an empty list.
            return (List<String>)form.Invoke((Func<List<String>>)(() =>
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Multiselect = true;
                    return new List<String>(dialog.ShowDialog(form) == DialogResult.OK ? dialog.FileNames : new String[0]);
                }
            }));
        }

        /// <summary>
        /// prms - 첫 줄은 url, 다음 줄부터 파일 경로
        /// </summary>
        private List<String> upload(String prms)
        {
            // CRLF and LF both split, and empty lines are dropped: "u\r\n\r\nf" gives ["u", "f"].
            // When prms has no non-empty line, lines[0] throws.
            String[] lines = prms.Replace("\r", "").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Uri uri = resolveUrl(lines[0]);
            // Every path is checked before the first post, so one restricted file means nothing is
            // uploaded.
            for (int i = 1; i < lines.Length; i++)
                checkRestricted(lines[i]);

            List<String> result = new List<String>();
            ProgressDlg dlg = showProgress("Upload");
            try
            {
                // Files are posted one at a time. A failed post ends the loop, files already
                // posted stay on the server, and no result is returned.
                for (int i = 1; i < lines.Length; i++)
                    result.Add(post(uri, lines[i], dlg));
            }
            finally
            {
                form.Invoke((Action)dlg.Close);
            }
            return result;
        }

        private String post(Uri uri, String path, ProgressDlg dlg)
        {
            // The tick count in hex makes the boundary; a value of 255 would give ----ExECMff.
            String boundary = "----ExECM" + DateTime.Now.Ticks.ToString("x");
            byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\""
                + Path.GetFileName(path) + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            using (Stream input = File.OpenRead(path))
            {
                // HttpWebRequest expects exactly this many bytes: a 6-byte file with a 150-byte
                // head and a 50-byte tail gives 206.
                request.ContentLength = head.Length + input.Length + tail.Length;
                using (Stream output = request.GetRequestStream())
                {
                    output.Write(head, 0, head.Length);
                    copy(input, output, input.Length, dlg);
                    output.Write(tail, 0, tail.Length);
                }
            }
            // The response body comes back as text and becomes this file's entry in upload's
            // result.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// 절대 url 이 아니면 CONNECT 로 받은 baseUrl 기준
        /// </summary>
        private Uri resolveUrl(String url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && !uri.IsFile)
                return uri;
            if (baseUrl == null)
                throw new Exception("no base URL for " + url);
            return new Uri(new Uri(baseUrl), url);
        }

        private static void checkRestricted(String fileName)
        {
            if (Main.IsRestrictedExtension(fileName))
                throw new Exception("restricted extension: " + fileName);
        }

        private ProgressDlg showProgress(String text)
        {
            return (ProgressDlg)form.Invoke((Func<ProgressDlg>)(() =>
            {
                // Created and shown on the UI thread as a modeless dialog, so Invoke returns at
                // once and the transfer runs while it is visible.
                ProgressDlg dlg = new ProgressDlg(form, text);
                dlg.Show();
                return dlg;
            }));
        }

        private void copy(Stream input, Stream output, long length, ProgressDlg dlg)
        {
            byte[] buffer = new byte[65536];
            long done = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
                done += read;
                // A ContentLength of -1 means the length is unknown. In that case the maximum
                // follows done, so after 65536 bytes both are 65536 and the bar reads full.
                long maximum = length < 0 ? done : length;
                // Invoke blocks until the UI thread has applied the update, once per chunk of up
                // to 64 KB.
                form.Invoke((Action)(() => dlg.setProgress((int)maximum, (int)done)));
            }
        }
    }
}
