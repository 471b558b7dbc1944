/*
 * A fixed dialog without a control box holds only a progress bar. The overriding Show does the
 * whole upload on the calling UI thread. It streams the file in 64 KB pieces and pumps messages
 * after each piece so the bar repaints. The form then closes whether or not the upload succeeded.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace PelnoNor
{
    /// <summary>
    /// Sends the zip to a pre-signed URL with an HTTP PUT while it shows the progress. Show
    /// returns when the upload is done; a failed upload reaches the caller as a WebException.
    /// </summary>
    public class UploadProgressBar : Form
    {
        private readonly string _url;
        private readonly string _zipFilePath;
        private readonly ProgressBar _progressBar = new ProgressBar { Dock = DockStyle.Fill, Maximum = 100 };

        public UploadProgressBar(string url, string zipFilePath)
        {
            _url = url;
            _zipFilePath = zipFilePath;
            Text = "Uploading support data";
            Width = 400;
            Height = 80;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            Controls.Add(_progressBar);
        }

        public new void Show()
        {
            base.Show();
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(_url);
                request.Method = WebRequestMethods.Http.Put;
                using (var zipFile = File.OpenRead(_zipFilePath))
                {
                    // The length is set before the request stream is opened, and the bytes written
                    // must then add up to it.
                    request.ContentLength = zipFile.Length;
                    using (var requestStream = request.GetRequestStream())
                    {
                        var buffer = new byte[64 * 1024];
                        int read;
                        while ((read = zipFile.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            requestStream.Write(buffer, 0, read);
                            // The bar shows the percentage of bytes read. For 3 MB read of 12 MB
                            // it shows 25. Math.Max keeps an empty file from dividing by zero.
                            _progressBar.Value = (int)(zipFile.Position * 100 / Math.Max(1, zipFile.Length));
                            Application.DoEvents();
                        }
                    }
                }
                // The response is awaited so that an error status surfaces here as a WebException.
                // Closing it releases the connection.
                request.GetResponse().Close();
            }
            finally
            {
                Close();
            }
        }
    }
}
