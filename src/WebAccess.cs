/*
 * Makes JSON POST calls to a web service, and also converts files and text to and from Base64. The
 * calls expect a set order: Init once with the device and app identity, SetupNewServiceCall per
 * call to clear the shared parameter and result dictionaries and add that identity, AddParam for
 * extra values, awaiting PostData, then GetResultValue. PostData sends the parameters to the base
 * URL joined directly with the service name, unwraps the reply's d member into the results, and
 * shows an alert on the given page when a call fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Xamarin.Forms;

namespace Theatre
{
	public class WebAccess
	{
		private string _appID;
		private string _deviceType;
		private string _appVersion;
		private string _osVersion;
		private string _deviceName;
		private string _appType;
		private string _baseServiceURL;
		private string _serviceName;
		/// <summary>
		/// Kept from Init so that ChangeBaseURL can restore it.
		/// </summary>
		private string _originalBaseServiceURL;

		private Xamarin.Forms.ActivityIndicator _actIndicator;
		private Xamarin.Forms.ContentPage _basePage;

		private Dictionary<string, string> serviceParams;
		private Dictionary<string, object> serviceResults;

		public string CurrentBaseURL()
		{
			return _baseServiceURL;
		}
		/// <summary>
		/// A blank or whitespace-only url restores the URL given to Init.
		/// </summary>
		public void ChangeBaseURL(string url)
		{
			if (url.Trim() == "")
			{
				_baseServiceURL = _originalBaseServiceURL;
			}
			else
			{
				_baseServiceURL = url;
			}
		}


		/// <summary>
		/// Returns the whole file as Base64, or "" when the file does not exist. The length is cast
		/// to int, so the file must fit in one array.
		/// </summary>
		public static string GetFileAsEncodedString(string fileName)
		{
			string encodedData = "";
			if (File.Exists(fileName))
			{
				using (FileStream fileStream = new FileStream(fileName, FileMode.Open))
				{
					byte[] fileBytes = new byte[fileStream.Length];
					fileStream.Read(fileBytes, 0, (int)fileStream.Length);
					encodedData = System.Convert.ToBase64String(fileBytes);
				}
			}
			return encodedData;
		}
		public static string GetTextAsEncodedString(string srcText)
		{
			string encodedData = "";
			if (srcText != "")
			{
				// ASCII encoding turns each non-ASCII character into ?, so "Hi" gives SGk= but
				// accented text does not round-trip.
				byte[] bytes = System.Text.Encoding.ASCII.GetBytes(srcText);
				encodedData = System.Convert.ToBase64String(bytes);
			}
			return encodedData;
		}

		/// <summary>
		/// Creates the parent directory if needed. The Base64 is decoded before File.Create, so
		/// invalid input throws FormatException without touching an existing file, while valid
		/// input overwrites it.
		/// </summary>
		public static void SaveEncodedStringToFile(string encodedData,string fileName)
		{
			string s = Path.GetDirectoryName(fileName);
			if (!Directory.Exists(s))
			{
				Directory.CreateDirectory(s);
			}
			byte[] bytes = Convert.FromBase64String(encodedData);
			using (Stream outputStream = File.Create(fileName))
			{
				outputStream.Write(bytes, 0, bytes.Length);
			}

		}
		public WebAccess()
		{
			serviceParams = new Dictionary<string, string>();
			serviceResults = new Dictionary<string, object>();

		}
		public void Init(string appID, string deviceType, string appVersion,
						 string osVersion, string deviceName, string appType,
						 string baseServiceURL)
		{
			_appID = appID;
			_deviceType = deviceType;
			_appVersion = appVersion;
			_osVersion = osVersion;
			_deviceName = deviceName;
			_appType = appType;
			_baseServiceURL = baseServiceURL;
			_originalBaseServiceURL = _baseServiceURL;

			_actIndicator = null;
			_basePage = null;
		}
		/// <summary>
		/// Both dictionaries are shared by every call on this instance, so a new call must not
		/// start before the previous PostData result has been read.
		/// </summary>
		public void SetupNewServiceCall(string service, ContentPage basePage)
		{
			_serviceName = service;
			_basePage = basePage;

			serviceParams.Clear();
			serviceResults.Clear();

			AddParam("AppID", _appID);
			AddParam("DeviceType", _deviceType);
			AddParam("AppVersion", _appVersion);
			AddParam("OSVersion", _osVersion);
			AddParam("DeviceName", _deviceName);
			AddParam("AppType", _appType);
		}
		/// <summary>
		/// Dictionary.Add throws on a duplicate name, including the six identity names already
		/// added by SetupNewServiceCall.
		/// </summary>
		public void AddParam(string paramName, string paramValue)
		{
			serviceParams.Add(paramName, paramValue);
		}
		public void SetActivityIndicator(ActivityIndicator ai)
		{
			_actIndicator = ai;
		}

		/// <summary>
		/// Missing keys and JSON nulls both give ""; other values come back through ToString.
		/// </summary>
		public string GetResultValue(string key)
		{
			string res = "";
			if (serviceResults.ContainsKey(key))
			{
				if (serviceResults[key] == null)
				{
					res = "";
				}
				else
				{
					res = serviceResults[key].ToString();
				}
			}
			return res;
		}

		/// <summary>
		/// Does nothing when no indicator was set through SetActivityIndicator.
		/// </summary>
		private void ActivateActivityIndicator(bool setOn)
		{
			if (_actIndicator != null)
			{
				_actIndicator.IsEnabled = setOn;
				_actIndicator.IsRunning = setOn;
			}
		}


		/// <summary>
		/// Runs the request on a thread-pool task that resolves to true on success. sMsg and res
		/// are captured by the lambda, so the task's result is whatever the body leaves in res.
		/// </summary>
		public System.Threading.Tasks.Task<bool> PostData()
		{
			string sMsg = "";
			bool res = true;

			return System.Threading.Tasks.Task.Run(() =>
			{
				// Do a simple Newtonsoft.Json serialization of the part params dictionary
				string jsonData = JsonConvert.SerializeObject(serviceParams);
				string responseText = "";

				//build the complete service URL
				string uri = _baseServiceURL + _serviceName;

				//Make the service call
				var request = System.Net.WebRequest.Create(uri);
				request.ContentType = "application/json; charset=utf-8";
				request.Method = "POST";

				var bytes = Encoding.UTF8.GetBytes(jsonData);
				request.ContentLength = bytes.Length;
				try
				{
				//Write out the data
				using (var stream = request.GetRequestStream())
					{
						stream.Write(bytes, 0, bytes.Length);
					}

					//Get the response

					using (var response = request.GetResponse() as HttpWebResponse)
					{
						if (response.StatusCode == HttpStatusCode.OK)
						{
							//Get the response data
							using (var sr = new StreamReader(response.GetResponseStream()))
							{
								responseText = sr.ReadToEnd();
							}
							//Convert the response to a dictionary
							// first deserialize the outer layer - which will have a .d value
							Dictionary<string, object> tempDictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
							// The reply is expected to wrap the real object as a JSON string under
							// d: {"d":"{\"Status\":\"OK\"}"} yields a result Status = OK. Without
							// d, serviceResults stays as SetupNewServiceCall cleared it.
							if (tempDictionary.ContainsKey("d"))
							{
								// The string in the "d" element represents the portion we want for our dictionary
								string innerText = tempDictionary["d"].ToString();
								serviceResults = JsonConvert.DeserializeObject<Dictionary<string, object>>(innerText);
							}
						}
						else
						{
							// GetResponse throws WebException for error statuses, and the catch
							// below handles that, so this branch sees other non-200 replies such
							// as 201 or 204.
							sMsg = string.Format("Error: {0} - {1}", response.StatusCode, response.StatusDescription);
							res = false;
						}
					}

				}
				catch(SystemException ex)
				{
					// WebException and IO errors derive from SystemException and are handled here.
					sMsg = "Exception: " + ex.Message;
					res = false;
				}
				if (sMsg != "")
				{
					// _basePage is set by SetupNewServiceCall; the alert is raised on the main
					// thread.
					Device.BeginInvokeOnMainThread(() => _basePage.DisplayAlert("Error", sMsg, "OK"));
				}
				// The alert is only queued to the main thread, so false is returned without
				// waiting for the user to dismiss it.
				return res;
			});
		}


	}
}
