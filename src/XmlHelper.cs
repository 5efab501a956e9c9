/*
 * Builds authenticated HTTP requests to the scanning service and turns its XML replies into
 * application objects. getXmlResponse sends a request built by CreateJottiRequest. A GET carries
 * its fields as a query string. A POST with fields goes as multipart form data, streaming any
 * FileUploadData in 16 KB blocks, reporting percent done on its item and stopping when its
 * CanContinue check returns false. HandleBasicErrors checks a reply root for a service error
 * message, and LoadResultsFromXML copies a Results reply into a JottiResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Xml;
using System.Windows;
using System.ComponentModel;
using JottiQ.Status;
using System.Reflection;

namespace JottiQ
{
	class XmlHelper
	{
		private static String userAgent = null;

		private static NetworkCredential apiCredentials = new NetworkCredential("API_USER", "API_PASSWORD");

		public static String UserAgent
		{
			get
			{
				if (userAgent == null)
				{
					Assembly assembly = Assembly.GetExecutingAssembly();
					AssemblyName name = assembly.GetName();
					Version version = name.Version;
					userAgent = name.Name + " v" + version.ToString();
				}
				return userAgent;
			}
		}

		/// <summary>
		/// Pairs a stream to upload with the item whose status message is updated and with a cancel
		/// check. Progress runs from 0 to the stream length as the stream position advances, and
		/// Update raises PropertyChanged for Progress so bound views refresh.
		/// </summary>
		public class FileUploadData : INotifyPropertyChanged, IProgressStatusReporter
		{
			public delegate bool CanContinueDelegate();

			public event PropertyChangedEventHandler PropertyChanged;
			
			private String filename;
			private Stream stream;
			private JottiItem ji;
			private CanContinueDelegate canContinue;

			public String FileName { get { return filename; } }
			public Stream Stream { get { return stream; } }
			public JottiItem JI { get { return ji; } }
			public CanContinueDelegate CanContinue { get { return canContinue; } }

			public FileUploadData(String filename, Stream stream, JottiItem ji, CanContinueDelegate canContinue)
			{
				this.filename = filename;
				this.stream = stream;
				this.ji = ji;
				this.canContinue = canContinue;
			}

			protected void OnPropertyChanged(String name)
			{
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs(name));
			}

			public long Min
			{
				get { return 0; }
			}

			public long Max
			{
				get
				{
					if (stream == null)
						return 0;
					return stream.Length;
				}
			}

			public long Progress
			{
				get
				{
					if (stream == null)
						return 0;
					return stream.Position;
				}
			}

			public void Update()
			{
				OnPropertyChanged("Progress");
			}
		}

		/// <summary>
		/// Address of a page of the scanning service, under the base address that the settings hold.
		/// </summary>
		public static string ServiceUrl(string page)
		{
			return Properties.Settings.Default.ServiceUrl + page;
		}

		public static XmlDocument getXmlResponse(string inURL, HttpMethod hm, Dictionary<String, Object> fields)
		{
			HttpWebRequest hwr = null;
			HttpWebResponse response = null;
			XmlTextReader xtr = null;
			XmlDocument xDoc = null;
			try
			{
				// Fields become key=value pairs after '?', each followed by '&', with no URL
				// encoding; e.g. {id: 5} gives url?id=5&.
				if ((hm == HttpMethod.Get) && (fields != null))
				{
					StringBuilder sb = new StringBuilder();
					sb.Append(inURL);
					sb.Append("?");
					foreach (KeyValuePair<String, Object> kvp in fields)
					{
						sb.Append(kvp.Key);
						sb.Append("=");
						sb.Append(kvp.Value);
						sb.Append("&");
					}
					inURL = sb.ToString();
				}

				hwr = CreateJottiRequest(inURL);

				if (hm == HttpMethod.Get)
				{
					hwr.Method = "GET";
					hwr.ContentType = "application/x-www-form-urlencoded; encoding='utf-8'";
				}
				else
				{
					if (fields == null)
					{
						hwr.Method = "POST";
					}
					else
					{
						hwr.Method = "POST";
						hwr.KeepAlive = false;
						// 21600000 ms is six hours, so long uploads are not cut off by the default
						// timeout.
						hwr.Timeout = 21600000;
						// The boundary embeds the current tick count in hex, so it changes from
						// request to request.
						String boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
						hwr.ContentType = "multipart/form-data; boundary=" + boundary;

						byte[] boundarybytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

						// ContentLength has to be set before the request stream is opened, so this
						// first pass sizes the body from the same headers the second loop writes;
						// the two loops must produce exactly the same byte count, or the write
						// fails.
						Int64 total = 0;

						const String fileFormat = "Content-Disposition: form-data; name=\"{0}\";filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";
						const String dataFormat = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n";

						foreach (KeyValuePair<String, Object> kvp in fields)
						{
							if (kvp.Value is FileUploadData)
							{
								FileUploadData fud = (FileUploadData)kvp.Value;
								String tmp = String.Format(fileFormat, kvp.Key, fud.FileName);
								byte[] tmpAsBytes = Encoding.UTF8.GetBytes(tmp);

								total += boundarybytes.Length + tmpAsBytes.Length + fud.Stream.Length;
							}
							else
							{
								String tmp = String.Format(dataFormat, kvp.Key);
								byte[] tmpAsBytes = Encoding.UTF8.GetBytes(tmp);
								total += boundarybytes.Length + tmpAsBytes.Length + Encoding.UTF8.GetBytes(kvp.Value.ToString()).Length;
							}
						}

						// ending boundary
						total += boundarybytes.Length + 2;

						// The closing boundary is the part boundary plus two extra '-' characters,
						// hence the + 2.
						hwr.ContentLength = total;

						Stream rs = hwr.GetRequestStream();

						foreach (KeyValuePair<String, Object> kvp in fields)
						{
							rs.Write(boundarybytes, 0, boundarybytes.Length);

							if (kvp.Value is FileUploadData)
							{
								FileUploadData fud = (FileUploadData)kvp.Value;

								String tmp = String.Format(fileFormat, kvp.Key, fud.FileName);
								byte[] tmpAsBytes = Encoding.UTF8.GetBytes(tmp);

								rs.Write(tmpAsBytes, 0, tmpAsBytes.Length);

								// 16 * 1024 == 16 KB
								byte[] buff = new Byte[16 * 1024];
								int bytesRead = 0;
								long totalBytesRead = 0;
								while ((bytesRead = fud.Stream.Read(buff, 0, buff.Length)) != 0)
								{
									rs.Write(buff, 0, bytesRead);
									rs.Flush();

									totalBytesRead += bytesRead;

									// The multiplication comes before the division, so the whole
									// number stays exact, e.g. 49152 of 100000 bytes gives 49%.
									fud.JI.StatusMessage = "Upload " + ((totalBytesRead * 100) / fud.Stream.Length).ToString() + "% complete.";
									fud.Update();
									// Checked after each block; the thrown cancel is wrapped by
									// the catch below, which aborts the request.
									if (!fud.CanContinue())
										throw new UserCanceledException("Upload has been canceled by user.");
								}

								fud.JI.StatusMessage = "Upload done.";
							}
							else
							{
								String tmp = String.Format(dataFormat, kvp.Key);
								byte[] tmpAsBytes = Encoding.UTF8.GetBytes(tmp);
								rs.Write(tmpAsBytes, 0, tmpAsBytes.Length);

								tmpAsBytes = Encoding.UTF8.GetBytes(kvp.Value.ToString());
								rs.Write(tmpAsBytes, 0, tmpAsBytes.Length);
							}
						}
						
						// end the end
						boundarybytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
						rs.Write(boundarybytes, 0, boundarybytes.Length);

						rs.Close();
					}
				}

				// Reached for every method, so a POST without fields goes out with an empty body.
				response = (HttpWebResponse)hwr.GetResponse();

				xDoc = new XmlDocument();
				xtr = new XmlTextReader(response.GetResponseStream());
				xDoc.Load(xtr);
			}
			catch (Exception ex)
			{
				// Aborting releases the request stream and its connection that a cancel or a
				// failed write leaves open.
				if (hwr != null)
					hwr.Abort();
				// Every failure, user cancel included, reaches callers as this wrapper with the
				// cause as InnerException, which UploadSizeChecker inspects for a 401.
				throw new Exception("Error Occurred in getXMLResponse()", ex);
			}
			finally
			{
				hwr = null;
				// Closing the response gives its connection back; requests beyond the connection
				// limit wait for one otherwise.
				if (response != null)
					response.Close();
				response = null;
				xtr = null;
			}

			return xDoc;
		}

		public static HttpWebRequest CreateJottiRequest(string url)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Credentials = apiCredentials;
			// PreAuthenticate lets later requests to the same address send the credentials without
			// first waiting for a 401 challenge.
			request.PreAuthenticate = true;
			request.UserAgent = UserAgent;
			return request;
		}

		/// <summary>
		/// Returns false and sets the item to Error when the reply root is missing, when it is a
		/// Message without Type or Code, or when it is a Message whose Type is error. Any other
		/// root, including a Message of another type, passes.
		/// </summary>
		public static bool HandleBasicErrors(JottiItem ji, XmlNode root)
		{
			if (root == null)
			{
				ji.StatusMessage = "Root element is unavailable.";
				ji.State = ItemState.Error;
				return false;
			}

			if (root.Name == "Message")
			{
				XmlNode type = root.SelectSingleNode("Type");
				XmlNode code = root.SelectSingleNode("Code");

				if ((type == null) || (code == null))
				{
					ji.StatusMessage = "API failure; Message without Type/Code.";
					ji.State = ItemState.Error;
					return false;
				}

				if (type.InnerText == "error")
				{
					String newMessage = null;

					XmlNode text = root.SelectSingleNode("Text");
					if (text == null)
					{
						newMessage = "API error: no description available.";
					}
					else
					{
						newMessage = "API error: " + text.InnerText;
					}

					if (code != null)
						newMessage += " (" + ji.State.ToString() + "/" + code.InnerText + ")";
					else
						newMessage += " (" + ji.State.ToString() + ")";

					ji.StatusMessage = newMessage;
					ji.State = ItemState.Error;
					return false;
				}
				return true;
			}
			return true;
		}

		/// <summary>
		/// Returns false for a root other than Results or for a Detections value that is not a
		/// number; missing child nodes or attributes throw instead. Times with no offset are
		/// treated as UTC and converted to local time, and the scanner list is rebuilt and then
		/// sorted.
		/// </summary>
		public static bool LoadResultsFromXML(XmlNode root, JottiResult jr)
		{
			if (root.Name != "Results")
				return false;

			jr.Finished = root.Attributes["Finished"].Value == "True";
			jr.URL = root.Attributes["Url"].Value;
			jr.ScanID = root.SelectSingleNode("ScanID").InnerText;
			jr.FileName = root.SelectSingleNode("FileName").InnerText;
			XmlNode detection = root.SelectSingleNode("Detection");
			if (detection.Attributes["Detections"] != null)
			{
				try
				{
					jr.Detections = int.Parse(detection.Attributes["Detections"].Value);
				}
				catch (FormatException)
				{
					// A failed parse leaves the fields already set above in jr.
					return false;
				}
			}

			string timeUploaded = root.SelectSingleNode("TimeUploaded").InnerText;
			if (!String.IsNullOrEmpty(timeUploaded))
			{
				DateTime utcUploaded = DateTime.Parse(timeUploaded);
				jr.TimeUploaded = utcUploaded.ToLocalTime();
			}

			string timeFinished = root.SelectSingleNode("TimeFinished").InnerText;
			if (!String.IsNullOrEmpty(timeFinished))
			{
				DateTime utcFinished = DateTime.Parse(timeFinished);
				jr.TimeFinished = utcFinished.ToLocalTime();
			}

			// Cleared first so that reloading the same result does not duplicate scanners.
			jr.ClearScanners();
			XmlNodeList xnl = root.SelectNodes("Detection/Scanner");
			foreach (XmlNode xn in xnl)
			{
				JottiScanner js = new JottiScanner(xn.Attributes["Name"].Value,
					xn.Attributes["ImageUrl"].Value,
					ParseScannerStatus(xn.Attributes["Status"].Value),
					xn.InnerText); // Scanner value

				jr.AddScanner(js);
			}

			jr.SortScanners();
			return true;
		}

		public static ScannerStatus ParseScannerStatus(String statusName)
		{
			// IsDefined is case-sensitive, so only exact member names get parsed, and the
			// ignoreCase flag of Parse never changes the outcome; unknown names map to BadValue.
			if (Enum.IsDefined(typeof(ScannerStatus), statusName))
				return (ScannerStatus)Enum.Parse(typeof(ScannerStatus), statusName, true);

			return ScannerStatus.BadValue;
		}
	}
}
