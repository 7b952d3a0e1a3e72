using System;
 

namespace NVEngine.Tools
{
	public struct UploadEventArgs
	{
       public long totalBytes;
        public long bytesSent;
        public double sendProgress;
        public double sendSpeed;
	}
	public struct DownloadEventArgs
	{
		public long totalBytes;
		public long bytesReceived;
		public double ReceiveProgress;
        public Byte[] receivedBuffer;
		public double receiveSpeed;
	}
    /// <summary>
    /// The argument structs are value types. Handlers get copies, so changing fields inside a
    /// handler does not reach the sender.
    /// </summary>
    public delegate void WebClientUploadEvent(Object sender, UploadEventArgs e);
	public delegate void WebClientDownloadEvent(Object sender, DownloadEventArgs e);

    /// <summary>
    /// Reads pages as text and downloads files, over System.Net.WebClient.
    /// </summary>
    public class WebClient
    {
        private System.Text.Encoding _Encoding = System.Text.Encoding.UTF8;
        public System.Text.Encoding Encoding { get { return _Encoding; } set { _Encoding = value; } }

        /// <summary>
        /// The page at url as text, decoded with Encoding.
        /// </summary>
        public string OpenRead(string url)
        {
            using (System.Net.WebClient client = new System.Net.WebClient())
            {
                client.Encoding = Encoding;
                return client.DownloadString(url);
            }
        }

        /// <summary>
        /// Saves the file at url to path.
        /// </summary>
        public void DownloadFile(string url, string path)
        {
            using (System.Net.WebClient client = new System.Net.WebClient())
            {
                client.DownloadFile(url, path);
            }
        }

        /// <summary>
        /// The extension of the address's file with its dot, query left out: "/p/1.20.zip?x=1"
        /// gives ".zip"; no extension gives "".
        /// </summary>
        public static string GetExt(string url)
        {
            int end = url.IndexOfAny(new char[] { '?', '#' });
            if (end > -1)
                url = url.Substring(0, end);
            string file = url.Substring(url.LastIndexOf('/') + 1);
            int dot = file.LastIndexOf('.');
            return dot > -1 ? file.Substring(dot) : string.Empty;
        }
    }
}
