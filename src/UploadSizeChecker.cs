/*
 * Asks the scanning service for its largest accepted upload size while a modal wait window is
 * shown. Check starts a worker thread running Work and then blocks in ShowDialog. Work fetches and
 * parses the reply, stores the byte count in fileSize and posts the close action to the UI
 * dispatcher. Closing the window returns control to Check, which reads the result under the same
 * lock that Work writes it under. A failed lookup is reported in a message box and returned as 0.
 */
using System;
using System.Net;
using System.Threading;
using System.Xml;
using System.Windows;
using System.Windows.Controls;

namespace JottiQ
{
	internal class UploadSizeChecker
	{
		/// <summary>
		/// -1 means unknown or failed; Check turns it into 0 before returning.
		/// </summary>
		private long fileSize;
		private Action callbackComplete;
		private Exception exception;

		public static long Check()
		{
			RequestingDataWindow rdw = new RequestingDataWindow("requesting maximum supported file size.");
			Action close = delegate
			{
				if (rdw != null)
					rdw.Close();
			};

			UploadSizeChecker usc = new UploadSizeChecker(close);

			Thread worker = new Thread(new ThreadStart(usc.Work));
			worker.Start();

			rdw.ShowDialog();

			lock (usc)
			{
				worker.Abort();

				if (usc.fileSize == -1)
				{
					String errMessage = "Unable to ascertain maximum uploading size.\n\n" +
						"As such, scanning functionality will be unavailable.";

					if (usc.exception != null)
					{
						// A 401 reply, which getXmlResponse passes on as the inner exception,
						// appends an explanation that the service may be refusing requests.
						if ((usc.exception.InnerException != null) &&
							(usc.exception.InnerException is System.Net.WebException) &&
							(((System.Net.WebException)usc.exception.InnerException).Response as HttpWebResponse != null) &&
							(((HttpWebResponse)((System.Net.WebException)usc.exception.InnerException).Response).StatusCode == HttpStatusCode.Unauthorized))
						{
							errMessage +=
								"\n\n" +
								"It appears as if Jotti's malware scan has (temporarily?) ceased service to JottiQ. The likely " +
								"reason is that JottiQ is in such high demand and use that it is overwhelming the service. Hopefully " +
								"service will be restored in the nearby future.\n\n" +
								"Alternatively, this version may have been blocked - if the problem persists, please check for an update " +
								"to see if that might solve the issue.\n\n" +
								"You can check for updates in the 'About JottiQ' dialog.";
						}
					}

					MessageBox.Show(errMessage, "Big heap o' failure", MessageBoxButton.OK, MessageBoxImage.Hand);

					usc.fileSize = 0;
				}

				return usc.fileSize;
			}
		}

		private UploadSizeChecker(Action callbackComplete)
		{
			this.callbackComplete = callbackComplete;
			fileSize = -1;
		}

		public void Work()
		{
			String url = XmlHelper.ServiceUrl("uploadsizelimit.php");

			XmlDocument xDoc = null;
			
			try
			{
				xDoc = XmlHelper.getXmlResponse(url, HttpMethod.Get, null);
			}
			catch(Exception ex)
			{
				exception = ex;
				// continue, since null document will trigger error
			}

			if (xDoc != null)
			{
				XmlNode xRoot = xDoc.DocumentElement;
				// Any other root element leaves fileSize at the -1 set by the constructor.
				if (xRoot.Name == "UploadSizeLimit")
				{
					XmlNode xn = xRoot.SelectSingleNode("Bytes[1]");

					try
					{
						lock (this)
						{
							fileSize = Convert.ToInt64(xn.InnerText);
						}
					}
					catch
					{
						lock (this)
						{
							fileSize = -1;
						}
					}
				}
			}
			else
			{
				lock (this)
				{
					fileSize = -1;
				}
			}

			if (callbackComplete != null)
			{
				lock (callbackComplete)
				{
				}
				// The close action is posted to the UI thread because the wait window must be
				// closed from the thread that owns it.
				Application.Current.Dispatcher.BeginInvoke(callbackComplete);
			}
		}
	}
}
