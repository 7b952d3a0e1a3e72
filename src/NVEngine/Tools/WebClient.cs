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
}
