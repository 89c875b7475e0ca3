/*
 * Keeps a per-serial shot counter in sync with a remote HTTP service and stores it locally, and
 * fetches membership data from a remote service through a token-based XML exchange.
 * TotalShotsCounter parses JSON replies from get and add requests. A get result replaces the
 * server record for the serial and triggers a comparison. A reply with no rows instead seeds the
 * client count from the device and queues an add request. TotalShotsService runs one
 * HttpWebRequest at a time and delivers the result or failure from Update, which must be called
 * repeatedly to advance its timeout. MMSController chains start-transaction, get-data and
 * stop-transaction calls, each launched from the previous step's callback, and decodes
 * base64-wrapped XML replies.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DalviRel.Security.JSON;
using DalviRel.Security.Interfaces;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using System.Security.Cryptography;
using System.Net;
using System.IO;

namespace DalviRel.Security.iOS
{
	/// <summary>
	///  Protect membershipd
	/// </summary>
	public partial class SecurityWrapper
	{
		private partial class TotalShotsCounter : IUpdatable
		{
			/// <summary>
			/// Handles the raw body of a get request. The in-progress flag is cleared first so a
			/// new get can be issued even when the body is empty, reports an error or fails to
			/// parse. The expected body has a status field and a data.data object holding COLUMNS
			/// (names) and DATA (rows). Only the first row is read.
			/// </summary>
			private void ServiceGetRequestResultCallback(string data)
			{
				_getRequestInProgress = false;

				// An empty body changes no state beyond the cleared flag.
				if (string.IsNullOrEmpty(data))
					return;

				try
				{
					JSONObject json = new JSONObject(data);

					string status = json.GetField("status").str;

					// An error status is only logged, and the stored server record for the serial
					// stays as it was.
					if (status.Equals("error"))
					{
						float code = json.GetField("code").n;
						string message = json.GetField("message").str;

						SecurityWrapper.Instance.Service.Logger.Log(string.Format("Total Shots Service request error: code={0}, status={1}, message={2}", code, status, message));
						return;
					}

					JSONObject dataJSON = json.GetField("data").GetField("data");

					// Values are looked up by position through their column name, so column order
					// does not matter. If COLUMNS is ["esn","deviceShotCount",...], then
					// deviceShotCount is read from index 1 of the row. A missing name makes
					// IndexOf return -1, the indexer throws, and the catch below logs the
					// response.
					List<string> columnNames = new List<string>();
					foreach (var item in dataJSON.GetField("COLUMNS").list)
					{
						columnNames.Add(item.str);
					}

					List<JSONObject> listDataValues = dataJSON.GetField("DATA").list;

					if (listDataValues.Count > 0)
					{
						List<string> dataValues = new List<string>();
						foreach (var item in listDataValues[0].list)
						{
							dataValues.Add(item.str);
						}

						string esn = dataValues[columnNames.IndexOf("esn")];
						string deviceShotCount = dataValues[columnNames.IndexOf("deviceShotCount")];
						string deviceShotCountDate = dataValues[columnNames.IndexOf("deviceShotCountDate")];
						string clientShotCount = dataValues[columnNames.IndexOf("clientShotCount")];
						// The lookup key is spelled "clientshotCountDate" and must match the
						// server's column name exactly. The emulator's reply uses the same
						// spelling.
						string clientShotCountDate = dataValues[columnNames.IndexOf("clientshotCountDate")];
						string clientDate = dataValues[columnNames.IndexOf("clientDate")];
						string clientUuid = dataValues[columnNames.IndexOf("clientUuid")];

						SecurityWrapper.Instance.Service.Logger.Log(string.Format("Total Shots Counter Get Request Success! Data: esn={0}, deviceShotCount={1}, deviceShotCountDate={2}, clientShotCount={3}, clientshotCountDate={4}, clientDate={5}, clientUuid={6}", esn, deviceShotCount, deviceShotCountDate, clientShotCount, clientShotCountDate, clientDate, clientUuid));
						SecurityWrapper.Instance.Service.Logger.Log(string.Format("TotalShotsCounter local data: esn={0}, deviceShotCount={1}, deviceShotCountDate={2}, clientShotCount={3}, clientshotCountDate={4}, clientUuid={5}", SecurityWrapper.Instance.lastActiveEsn, SecurityWrapper.Instance._device.currentMMSData.TotalShotsTaken, SecurityWrapper.Instance._device.currentMMSData.TotalShotsTakenLastUpdatedDate, Data.ClientShotCount, Data.ClientShotCountDate.ToString("G"), SecurityWrapper.Instance._clientGuid));

						// Int16.Parse throws on non-numeric text or values above 32767.
						// DateTime.Parse reads with the current culture. Either failure ends in
						// the catch block before the server map is touched.
						short _deviceShotCount = Int16.Parse(deviceShotCount);
						DateTime _deviceShotCountDate = DateTime.Parse(deviceShotCountDate);
						short _clientShotCount = Int16.Parse(clientShotCount);
						DateTime _clientShotCountDate = DateTime.Parse(clientShotCountDate);
						DateTime _clientDate = DateTime.Parse(clientDate);

						// Removing before Add keeps exactly one record per serial, because
						// Dictionary.Add throws on a duplicate key.
						if (_totalShotsServer.ContainsKey(esn))
							_totalShotsServer.Remove(esn);

						_totalShotsServer.Add(esn, new TotalShotsData
						{
							DeviceShotCount = _deviceShotCount,
							DeviceShotCountDate = _deviceShotCountDate,
							ClientShotCount = _clientShotCount,
							ClientShotCountDate = _clientShotCountDate
						});

						// Compare immediately after receiving from the server. Necessary for new ESNs without a MMS.
						CompareWithServerData();
					}
					else
					{
						// No row exists for this serial. Offline, nothing more happens. Online,
						// the device's counter and its date become the client values, and an add
						// request is queued so the server gains a record.
						if (SecurityWrapper.Instance.IsConnected == false)
							return;
						else
							SecurityWrapper.Instance.Service.Logger.Log("Total shots for esn " + SecurityWrapper.Instance.lastActiveEsn + " was not found. Used counter from device!");
						{
							Data.ClientShotCount = SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTaken;
							Data.ClientShotCountDate = SecurityWrapper.Instance.CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate;

							// Only enqueues the payload; sending happens when _addRequestsQueue is
							// drained.
							MakeAddRequest();
						}
					}

				}
				catch (Exception ex)
				{
					// Logs any parse failure together with the raw response so a malformed payload
					// can be inspected.
					SecurityWrapper.Instance.Service.Logger.LogError("Exception in TotalShotsCounter during parsing response. Error = " + ex.Message);
					SecurityWrapper.Instance.Service.Logger.LogError("Response: " + data);
				}
				
			}

			/// <summary>
			/// Clears the flag so the next add can go out. The payload that failed is not re-queued
			/// here.
			/// </summary>
			private void ServiceAddRequestFailAction()
			{
				SecurityWrapper.Instance.Service.Logger.Log("Total Shots Counter Add Request Failed!");
				_addRequestInProgress = false;
			}

			/// <summary>
			/// Clears the flag, then only logs. The counter in the success message is the current
			/// local Data.ClientShotCount, not a value read from the reply.
			/// </summary>
			private void ServiceAddRequestResultCallback(string data)
			{
				_addRequestInProgress = false;

				if (string.IsNullOrEmpty(data))
					return;

				try
				{
					JSONObject json = new JSONObject(data);

					string status = json.GetField("status").str;

					if (status.Equals("error"))
					{
						float code = json.GetField("code").n;
						string message = json.GetField("message").str;

						SecurityWrapper.Instance.Service.Logger.Log(string.Format("Total Shots Service request error: code={0}, status={1}, message={2}", code, status, message));
					}
					else
						SecurityWrapper.Instance.Service.Logger.Log("Total Shots Counter Add Request Success! Counter = " + Data.ClientShotCount);
				}
				catch (Exception ex)
				{
					SecurityWrapper.Instance.Service.Logger.LogError("Exception in TotalShotsCounter during parsing response. Error = " + ex.Message);
					SecurityWrapper.Instance.Service.Logger.LogError("Response: " + data);
				}
			}

			/// <summary>
			/// Builds {"data":{...}} from the device's MMS data, the local client counter and the
			/// current time. Every date is formatted with "G", which depends on the current
			/// culture. The JSON text is URL-escaped because CallAdd inserts it directly as a query
			/// parameter.
			/// </summary>
			private void MakeAddRequest()
			{
				JSONObject json = new JSONObject();
				JSONObject jsonData = new JSONObject();

				jsonData.AddField("esn", SecurityWrapper.Instance.lastActiveEsn);
				jsonData.AddField("deviceShotCount", SecurityWrapper.Instance._device.currentMMSData.TotalShotsTaken);
				jsonData.AddField("deviceShotCountDate", SecurityWrapper.Instance._device.currentMMSData.TotalShotsTakenLastUpdatedDate.ToString("G"));
				jsonData.AddField("clientShotCount", Data.ClientShotCount);
				jsonData.AddField("clientShotCountDate", Data.ClientShotCountDate.ToString("G"));
				// DateTime.Now already has local kind, so ToLocalTime returns the same value.
				jsonData.AddField("clientDate", DateTime.Now.ToLocalTime().ToString("G"));
				jsonData.AddField("clientUuid", SecurityWrapper.Instance._clientGuid);

				json.AddField("data", jsonData);

				string encodedData = Uri.EscapeDataString(json.ToString());

				_addRequestsQueue.Enqueue(encodedData);
			}

			/// <summary>
			/// Loads the per-serial counters from saved storage. The stored value is a JSON object
			/// keyed by serial. Each value holds deviceTotalShots, deviceTotalShotsDate,
			/// clientTotalShots and clientTotalShotsDate, which is exactly the shape Serialize
			/// writes, so the two methods must change together.
			/// </summary>
			void Deserialize()
			{
				string deserealized = SecurityWrapper.Instance.Service.Saver.GetString(TotalShotsKey, string.Empty);
				SecurityWrapper.Instance.Service.Logger.Log("TotalShots. Deserialized: " + deserealized);

				if (string.IsNullOrEmpty(deserealized) == false)
				{
					// Replaces any previously loaded map rather than merging into it.
					_totalShotsLocal = new Dictionary<string, TotalShotsData>();

					JSONObject json = new JSONObject(deserealized);
					Dictionary<string, string> dictionary = json.ToDictionary();

					SecurityWrapper.Instance.Service.Logger.Log("TotalShots. Deserialized to dictionary with elements =  " + dictionary.Count);

					foreach (var pair in dictionary)
					{
						JSONObject data = new JSONObject(pair.Value);

						// Numbers are read as float and cast to short. Dates are parsed from the
						// "G" text that Serialize wrote, so they round-trip only under the same
						// culture.
						short deviceShotCount = (short)data["deviceTotalShots"].n;
						DateTime deviceShotCountDate = DateTime.Parse(data["deviceTotalShotsDate"].str);
						short clientShotCount = (short)data["clientTotalShots"].n;
						DateTime clientShotCountDate = DateTime.Parse(data["clientTotalShotsDate"].str);

						_totalShotsLocal.Add(pair.Key, new TotalShotsData
						{
							DeviceShotCount = deviceShotCount,
							DeviceShotCountDate = deviceShotCountDate,
							ClientShotCount = clientShotCount,
							ClientShotCountDate = clientShotCountDate
						});
					}
				}
				else
				{
					// With nothing saved, a single entry is created for the last active serial.
					// Online, device and client counts both start from the wrapper's total shots
					// and save date. Offline, they start from 0 and 1970-01-01, the same values as
					// the TotalShotsData defaults.
					_totalShotsLocal = new Dictionary<string, TotalShotsData>();

					bool isConnected = SecurityWrapper.Instance.IsConnected;
					short totalShotsTaken = isConnected ? SecurityWrapper.Instance.TotalShotsTaken : (short)0;
					DateTime totalShotsLastSaveDate = isConnected ? SecurityWrapper.Instance.TotalShotsLastSaveDate : new DateTime(1970, 1, 1);

						_totalShotsLocal.Add(SecurityWrapper.Instance.lastActiveEsn, new TotalShotsData
						{
							DeviceShotCount = totalShotsTaken,
							DeviceShotCountDate = totalShotsLastSaveDate,
							ClientShotCount = totalShotsTaken,
							ClientShotCountDate = totalShotsLastSaveDate
						});
				}
			}

			/// <summary>
			/// Writes the whole local map as one JSON string under TotalShotsKey, overwriting the
			/// previous save.
			/// </summary>
			void Serialize()
			{
				JSONObject json = new JSONObject();

				foreach (var data in _totalShotsLocal)
				{
					JSONObject jsonData = new JSONObject();
					jsonData.AddField("deviceTotalShots", data.Value.DeviceShotCount);
					jsonData.AddField("deviceTotalShotsDate", data.Value.DeviceShotCountDate.ToString("G"));
					jsonData.AddField("clientTotalShots", data.Value.ClientShotCount);
					jsonData.AddField("clientTotalShotsDate", data.Value.ClientShotCountDate.ToString("G"));

					json.AddField(data.Key, jsonData);
				}

				SecurityWrapper.Instance.Service.Saver.SetString(TotalShotsKey, json.ToString());
			}
		}

		/// <summary>
		/// Holds the counter pair for one serial: the count the device reported and the count the
		/// client kept, each with the date of its last change. The constructor's 0 and 1970-01-01
		/// serve as the values for "never updated".
		/// </summary>
		private class TotalShotsData
		{
			public short DeviceShotCount;
			public DateTime DeviceShotCountDate;
			public short ClientShotCount;
			public DateTime ClientShotCountDate;

			public TotalShotsData()
			{
				DeviceShotCount = 0;
				DeviceShotCountDate = new DateTime(1970, 1, 1);
				ClientShotCount = 0;
				ClientShotCountDate = new DateTime(1970, 1, 1);
			}
		}

		/// <summary>
		/// HTTP client for the shot-count endpoints. ResponseCallback runs on a background thread
		/// and only stores _result or _error and sets _isDone. Update then invokes the callbacks on
		/// the caller's thread, so the callbacks run wherever Update is driven.
		/// </summary>
		private class TotalShotsService : IUpdatable
		{
			/// <summary>
			/// The URLs are rebuilt from options on every access, so a changed option applies to
			/// the next request.
			/// </summary>
			private static string BaseUrl => SecurityWrapper.Instance.Service.Options.ShotsServiceUrl;
			private static string BaseGetUrl => BaseUrl + "get_shot_count.php?";
			private static string BaseAddUrl => BaseUrl + "add_shot_count.php?";

			/// <summary>
			/// Timeout limit, measured in the same units as _deltaTime, which Update accumulates.
			/// </summary>
			private const float waitTime = 10f;

			private bool _started = false;
			private bool _isDone = false;

			private string _result;
			private string _error;

			private Action<string> _callResult;
			private Action _failAction;

			private HttpWebRequest request;
			private float waitingTime;

			public TotalShotsService()
			{
				_started = false;
				waitingTime = 0.0f;
			}

			/// <summary>
			/// Fails immediately when the network is unreachable. Otherwise it stores the callbacks
			/// and starts an asynchronous GET. A WebException raised while creating or starting the
			/// request is recorded in _error.
			/// </summary>
			private void Call(string url, Action<string> resultCallback, Action failAction)
			{
				if (SecurityWrapper.Instance.Service.NetworkState == NetworkState.CAN_NOT_REACH)
				{
					SecurityWrapper.Instance.Service.Logger.Log("TotalShotsService. Internet is not available. Fail request.");

					if (failAction != null)
						failAction();
					return;
				}

				// Only one request is in flight at a time. A second call while busy is dropped,
				// and neither of its callbacks runs.
				if (_started == true)
					return;

				_callResult = resultCallback;
				_failAction = failAction;

				SecurityWrapper.Instance.Service.Logger.Log("TotalShotsService request: " + url);

				try
				{
					// The flags are set before the request starts so Update begins counting the
					// timeout immediately.
					_started = true;
					_isDone = false;

					request = (HttpWebRequest) WebRequest.Create(url);
					// RequestState carries the request object so the callback can tell which
					// request the response belongs to.
					RequestState rs = new RequestState ();
					rs.request = request;
					request.BeginGetResponse(new AsyncCallback(ResponseCallback), rs);
				}
				catch (WebException webExcp)
				{
					_isDone = true;
					_started = false;

					_error = webExcp.Message;
				}
			}

			private void ResponseCallback(IAsyncResult ar)
			{
				try
				{
					SecurityWrapper.Instance.Service.Logger.Log("In TotalShotsService response callback.");
					RequestState rs = (RequestState)ar.AsyncState;
					// A response from a request that Reset has since cleared or replaced is
					// ignored, so a late reply cannot overwrite the current one.
					if (rs.request != request)
						return;

					// EndGetResponse throws for error statuses and aborted requests; the catch
					// turns these into _error.
					HttpWebResponse resp = (HttpWebResponse) rs.request.EndGetResponse(ar);

					Stream stream = resp.GetResponseStream();
					StreamReader reader = new StreamReader(stream);
					_result = reader.ReadToEnd();
					resp.Close();

					_isDone = true;
				}
				catch (Exception e)
				{
					SecurityWrapper.Instance.Service.Logger.LogError(e.Message);
					_error = e.Message;
					_isDone = true;

				}
			}

			/// <summary>
			/// Returns the service to idle. _isDone and _result are left set, and Call resets
			/// _isDone when the next request starts.
			/// </summary>
			private void Reset()
			{
				_started = false;
				_callResult = null;
				_failAction = null;
				_error = null;
				request = null;

				waitingTime = 0.0f;
			}

			/// <summary>
			/// Builds the query as dev=...&amp;esn=... from the values as given, without escaping
			/// them.
			/// </summary>
			public void CallGet(string devKey, string esn, Action<string> resultCallback, Action failAction)
			{
				if (SecurityWrapper.Instance.Service.NetworkState == NetworkState.CAN_NOT_REACH)
				{
					SecurityWrapper.Instance.Service.Logger.Log("TotalShotsService. Internet is not available. Fail request.");

					if (failAction != null)
						failAction();
					return;
				}

				string url = BaseGetUrl + String.Format("dev={0}&esn={1}", devKey, esn);
				Call(url, resultCallback, failAction);
			}

			/// <summary>
			/// Expects data to be URL-escaped already, as MakeAddRequest does.
			/// </summary>
			public void CallAdd(string devKey, string data, Action<string> resultCallback, Action failAction)
			{
				if (SecurityWrapper.Instance.Service.NetworkState == NetworkState.CAN_NOT_REACH)
				{
					if (failAction != null)
						failAction();
					return;
				}

				string url = BaseAddUrl + String.Format("dev={0}&data={1}", devKey, data);
				Call(url, resultCallback, failAction);
			}

			/// <summary>
			/// Adds _deltaTime on each call while a request is active. At 0.02 per call, the 10
			/// limit is reached after 500 calls. The timeout is checked before completion, so a
			/// reply that finishes on the same tick as the timeout is treated as a failure.
			/// </summary>
			public void Update()
			{
				if (_started == false) 
					return;
				
				waitingTime += SecurityWrapper.Instance._deltaTime;
				if (waitingTime >= waitTime)
				{
					SecurityWrapper.Instance.Service.Logger.Log("TotalShotsService. Receiving data from server waiting timeout.");
					request.Abort();
					if (_failAction != null)
						_failAction();
					
					Reset();
				}
				else if (_isDone)
				{
					// An error takes precedence over any result text.
					if (string.IsNullOrEmpty(_error) == false)
					{
						SecurityWrapper.Instance.Service.Logger.Log("TotalShotsService. Shots counter request was fail. Error: " + _error);
						if (_failAction != null)
							_failAction();
					}
					else
					{
						_callResult(_result);
					}
					
					Reset();
				}
			}
		}

		/// <summary>
		/// Answers synchronously with fixed success replies and never calls failAction. The get
		/// reply has an empty DATA list, which ServiceGetRequestResultCallback treats as "not
		/// found" and, when online, answers by queueing an add.
		/// </summary>
		private class TotalShotsServiceEmulator : IUpdatable
		{
			public void CallGet(string devKey, string esn, Action<string> resultCallback, Action failAction)
			{
				resultCallback("{\"code\":\"0\",\"status\":\"success\",\"data\":{\"data\":{\"COLUMNS\":[\"esn\",\"deviceShotCount\",\"deviceShotCountDate\",\"clientShotCount\",\"clientshotCountDate\",\"clientDate\",\"clientUuid\"],\"DATA\":[]}},\"message\":null}");
			}

			public void CallAdd(string devKey, string data, Action<string> resultCallback, Action failAction)
			{
				resultCallback("{\"code\":\"0\",\"status\":\"success\",\"data\":{},\"message\":null}");
			}

			public void Update(){}
		}

		// Interface to support both emulation and MMS procedure
		private interface IWebService : IUpdatable
		{
			/// <summary>
			/// MMSController calls SetParams and assigns BaseUrl before it calls Call.
			/// </summary>
			string BaseUrl{ get; set;}
			bool SetParams (Dictionary<string, string> callParams);
			void Call (Action<string> resultCallback, Action failCallback);
		}

		/// <summary>
		/// On construction it sets the cache path, subscribes to device connection and immediately
		/// starts the server chain. RequestMMSFromServer leads to StartMobileTransaction, then
		/// OnServerTokenReceived, then StartGetServerMMSData, then OnServerMMSDataReceived, which
		/// issues the stop request. Each web service is registered as an updatable while it is
		/// active and removed when its step ends.
		/// </summary>
		private class MMSController : IUpdatable
		{
			/// <summary>
			/// These values are sent as the "request" parameter to pick the server operation.
			/// </summary>
			private const string startcall = "StartMobileTransaction";
			private const string getdatacall = "GetDalviRelData";
			private const string stopcall = "StopMobileTransaction";

			private IWebService _MMSDataStartWebService;
			private IWebService _MMSDataWebService;
			private IWebService _MMSDataEndWebService;

			public MMSController ()
			{
				// WriteToCache overwrites this file with the raw server reply.
				cachePath = Instance.Service.PersistentDataPath + "/MMSDataCache.txt";

				// Shared parameter dictionary, cleared before each request's parameters are built.
				callParams = new Dictionary<string, string> ();
				Instance.addOnDeviceConnectedEventHandler (OnDeviceConnected);

				RequestMMSFromServer ();
			}

			/// <summary>
			/// MMS Data from Server read from XML, decode etc, if no data returned - MMSFromServer = null
			/// </summary>
			string MMSFromServer = null;

			/// <summary>
			/// MMS Data from Device read from XML, decode etc, if no data returned - MMSFromDevice = null
			/// </summary>
			string MMSFromDevice = null;

			/// <summary>
			/// Status of each data source. ProcessMMS proceeds only when neither source is
			/// InProgress.
			/// </summary>
			enum AsyncStatus
			{
				Success,
				Failed,
				InProgress
			}

			/// <summary>
			/// Marks the server side InProgress before branching. Both unreachable network states
			/// go straight to the failure path, which sets Failed.
			/// </summary>
			void RequestMMSFromServer ()
			{ 
				_mmsFromServerStatus = AsyncStatus.InProgress;
				if ((Instance.Service.NetworkState == NetworkState.CAN_NOT_REACH) || (Instance.Service.NetworkState == NetworkState.CONNECTED_NOT_REACHABLE)) {	 
					Instance.Service.Logger.Log ("Internet is off");
					OnServerGetTokenFailed ();
				} else {
					StartMobileTransaction ();
				}
			}

			/// <summary>
			/// The start service and its parameters are built only the first time. Later calls
			/// reuse that service with its original parameters, although callParams is still
			/// cleared.
			/// </summary>
			void StartMobileTransaction ()
			{
				callParams.Clear ();
				if (_MMSDataStartWebService == null) {
					_MMSDataStartWebService = new MMSDataService ();
					callParams.Add ("request", startcall);
					string esn = Instance.GetSerial ();
					// A fixed serial value is sent when the wrapper reports no serial.
					if (esn == Instance.NoESN) {
						esn = "REE321123456";
					}
					callParams.Add ("esn", esn);
					callParams.Add ("AppVersion", "1.0.0.0");
					callParams.Add ("tranType", "MobileApp");
					callParams.Add ("cultureID", "1");

					_MMSDataStartWebService.SetParams (callParams);

					_MMSDataStartWebService.BaseUrl = Instance.SelectedMMSService;
					// Registered before Call so it receives Update ticks while waiting.
					Instance.AddUpdatable (_MMSDataStartWebService);
				}
				Instance.Service.Logger.Log ("Try to get security token");
				requestInProgress = true;

				_MMSDataStartWebService.Call (OnServerTokenReceived, OnServerGetTokenFailed);
			}

			/// <summary>
			/// In case the server token info is received
			/// </summary>
			/// <param name="tokeninfo"></param>
			void OnServerTokenReceived (string tokeninfo)
			{
				string token = "";

				Instance.Service.Logger.Log ("OnServerTokenReceived:" + tokeninfo);

				if (GetToken (tokeninfo, ref token)) {
					Instance.RemoveUpdatable (_MMSDataStartWebService);

					Instance.Service.Logger.Log ("got token");
					// Step 2 continue - get MMS data with security token
					StartGetServerMMSData (token);
				} else {
					OnServerGetTokenFailed (); // if token is bad fail whole act
				}
			}

			/// <summary>
			/// Also reached directly when offline, before any service exists, which is why
			/// _MMSDataStartWebService is checked for null.
			/// </summary>
			void OnServerGetTokenFailed ()
			{
				if (_MMSDataStartWebService != null) {
					Instance.RemoveUpdatable (_MMSDataStartWebService);
					Instance.Service.Logger.Log ("Loading token failed.");
				}

				FailServerMMSDataCallback ();
			}

			/// <summary>
			/// Runs only while _MMSDataWebService is null. It builds the data request and the stop
			/// request with the same token. Device dates are sent as DateTime.Ticks, counted in
			/// 100-nanosecond units since 0001-01-01.
			/// </summary>
			void StartGetServerMMSData (string token)
			{
				if (_MMSDataWebService == null) {
					callParams.Clear ();
					callParams.Add ("request", getdatacall);
					callParams.Add ("SecurityToken", token);

					callParams.Add ("firstUseDate", Instance._device.currentMMSData.FirstUseDate.Ticks.ToString ());
					callParams.Add ("totalShotsTaken", Instance._device.currentMMSData.TotalShotsTaken.ToString ());
					callParams.Add ("totalShotsTakenLastUpdatedDate", Instance._device.currentMMSData.TotalShotsTakenLastUpdatedDate.Ticks.ToString ());

					_MMSDataWebService = new MMSDataService ();

					_MMSDataWebService.SetParams (callParams);
					_MMSDataWebService.BaseUrl = Instance.SelectedMMSService;

					//Create end mobile transaction webService
					callParams.Clear ();
					callParams.Add ("request", stopcall);
					callParams.Add ("SecurityToken", token);
					callParams.Add ("reasonData", "");
					_MMSDataEndWebService = new MMSDataService ();
					_MMSDataEndWebService.SetParams (callParams);
					_MMSDataEndWebService.BaseUrl = Instance.SelectedMMSService;

					// Here Call happens before AddUpdatable, the reverse of the order in the start
					// step.
					_MMSDataWebService.Call (OnServerMMSDataReceived, FailServerMMSDataCallback);
					Instance.AddUpdatable (_MMSDataWebService);
				}
			}

			/// <summary>
			/// Removes the data service. When decoding succeeds, it caches the raw reply and passes
			/// the decoded text to TryToWriteMMS. The stop request is sent whether or not decoding
			/// succeeded, and then ProcessMMS runs.
			/// </summary>
			void OnServerMMSDataReceived (string MMSData)
			{
				Instance.RemoveUpdatable (_MMSDataWebService);
				// Step 3 get mms data

				string result = "";
				if (GetResult (MMSData, ref result)) {
					// Write new data to cache
					WriteToCache (MMSData);
					Instance.TryToWriteMMS (result, false);
				} else {
					FailServerMMSDataCallback ();
				}

				// Step 4 send stopmms data request

				Instance.AddUpdatable (_MMSDataEndWebService); // reuse working service

				_MMSDataEndWebService.Call (OnServerMMSDataCallEnded, FailServerEndMMSDataCallback);

				ProcessMMS ();
			}

			/// <summary>
			/// Marks the server side Failed, removes both request services and lets ProcessMMS
			/// re-check the statuses.
			/// </summary>
			void FailServerMMSDataCallback ()
			{
				_mmsFromServerStatus = AsyncStatus.Failed;
				Instance.Service.Logger.Log ("Failed to get MMS data from the server");
				Instance.RemoveUpdatable (_MMSDataWebService);
				Instance.RemoveUpdatable (_MMSDataStartWebService); // start web service isn't removed before if the token wasn't received
				ProcessMMS ();

			}

			/// <summary>
			/// The stop request's reply is only logged; the service is removed on both success and
			/// failure.
			/// </summary>
			void OnServerMMSDataCallEnded (string MMSData)
			{
				Instance.Service.Logger.Log ("Request ended ");

				Instance.RemoveUpdatable (_MMSDataEndWebService);
			}


			void FailServerEndMMSDataCallback ()
			{
				Instance.Service.Logger.Log ("Ending request failed ");
				Instance.RemoveUpdatable (_MMSDataEndWebService);
			}

			/// <summary>
			/// No periodic work here; progress comes from the web services' callbacks.
			/// </summary>
			public void Update ()
			{

			}

			#region DEVICE
			void OnDeviceConnected ()
			{
				// Give the OS time to process its device events
				StartDelayedJob (5.0f, ReadMMSFromDevice);
			}

			/// <summary>
			/// Only marks the device side InProgress. ProcessMMS keeps returning early until
			/// ReadMMSFromDeviceSuccess or ReadMMSFromDeviceFailed changes the status.
			/// </summary>
			void ReadMMSFromDevice ()
			{
				_mmsFromDeviceStatus = AsyncStatus.InProgress;
			}

			void ReadMMSFromDeviceSuccess ()
			{
				_mmsFromDeviceStatus = AsyncStatus.Success;
				ProcessMMS ();
			}

			void ReadMMSFromDeviceFailed ()
			{
				_mmsFromDeviceStatus = AsyncStatus.Failed;
				ProcessMMS ();
			}
			#endregion

			/// <summary>
			/// Returns while either source is still loading. _mmsFromDeviceStatus starts as
			/// Success, the enum's default value 0, until a device read begins.
			/// </summary>
			void ProcessMMS ()
			{
				if (_mmsFromDeviceStatus == AsyncStatus.InProgress || _mmsFromServerStatus == AsyncStatus.InProgress) {
					return;
				}
			}
			#region SAX_CALC

			/// <summary>
			/// Outer XML, then its base64Binary text, decoded as UTF-8, with the first character
			/// dropped. That text is loaded as XML, and the first Token element's text is returned.
			/// Each stage returns false on failure, and result is assigned only on success.
			/// </summary>
			private bool GetToken (string source, ref string result)
			{
				XmlDocument doc = new XmlDocument ();
				doc.XmlResolver = null;

				string decodedString = "";
				if (GetAndParseBase64StringFromMMSXml (source, out decodedString) == false) {
					return false; // Step 2: Base64 string from membershipinfo
				}

				decodedString = decodedString.Substring (1); // Remove first character... for some reason.
				Instance.Service.Logger.Log ("Got string: " + decodedString);

				// Step 3: Load XML string from the decoded 64-bit string to get the token.
				try {
					doc.LoadXml (decodedString);
				} catch (SystemException) {
					Instance.Service.Logger.Log ("Getting xml failed: " + doc.InnerText);
					return false;
				}

				if (doc.DocumentElement.GetElementsByTagName ("Token").Count > 0) {
					result = doc.DocumentElement.GetElementsByTagName ("Token") [0].InnerText;
					return true;
				}

				Instance.Service.Logger.Log ("Getting token from server failed: " + doc.InnerText);
				return false; // received info does not hold a token
			}

			/// <summary>
			/// Loads source as XML and takes the first base64Binary element. The text is decoded
			/// from base64, and the bytes are read as UTF-8. target stays "" on every failure path.
			/// </summary>
			private bool GetAndParseBase64StringFromMMSXml (string source, out string target)
			{
				Instance.Service.Logger.Log ("Try to decode" + source);
				target = "";

				XmlDocument doc = new XmlDocument ();
				doc.XmlResolver = null;

				try {
					// Step 1: Create XML out of source [which is the string we got back from the token request]
					doc.LoadXml (source);
				} catch (SystemException) {
					Instance.Service.Logger.LogError ("Getting xml failed: " + doc.InnerText);
					return false;
				}

				if (doc.DocumentElement.GetElementsByTagName ("base64Binary").Count == 0) {
					Instance.Service.Logger.LogError ("Getting base64Binary server failed: " + doc.InnerText);
					return false;
				}

				string base64binary = doc.GetElementsByTagName ("base64Binary") [0].InnerText;
				// A text of length 10 gives 10 % 4 = 2, so two characters are appended, making 12.
				if (base64binary.Length % 4 != 0) {
					// Add base64 padding
					base64binary += "Aw";
					Instance.Service.Logger.Log ("base64Binary: " + base64binary);
				}


				byte[] received = new byte[0];
				try {
					received = Convert.FromBase64String (base64binary);
				} catch {
					Instance.Service.Logger.LogError ("FromBase64String failed: " + base64binary);
					Instance.Service.Logger.LogError ("String size " + base64binary.Length);
					return false;
				}

				// Step 2: Get string from base64 encoded XML string

				target = Encoding.UTF8.GetString(received);

				Instance.Service.Logger.Log (Encoding.UTF8.GetString (received));

				return true;
			}

			/// <summary>
			/// Get the result from received xml, result goes to out, returns true if success decodeing
			/// </summary>
			private bool GetResult (string source, ref string result)
			{
				XmlDocument doc = new XmlDocument ();
				doc.XmlResolver = null;

				Instance.Service.Logger.Log ("MMS from server before base64 decode: " + source);

				// Step 1: Create XML out of source
				// Step 2: Get string from base64 encoded XML string
				string decodedString = "";
				GetAndParseBase64StringFromMMSXml (source, out decodedString);
				Instance.Service.Logger.Log ("MMS from server after base64 decode: " + decodedString);

				// Step 3: Load XML string
				try {
					Instance.Service.Logger.Log ("Try to load xml: " + decodedString);
					doc.LoadXml (decodedString);
					Instance.Service.Logger.Log ("Load xml success");
				} catch (Exception) {
					Instance.Service.Logger.Log ("Getting xml failed: " + doc.InnerText);
					return false;
				}



				// Step 4: Got decoded MMS data
				XmlNodeList membershipInfo = doc.DocumentElement.GetElementsByTagName ("MembershipInfo");
				// Takes the first MembershipInfo element's text, upper-cases it and drops
				// everything through the first "0X". "0xAB12" becomes "0XAB12", the index moves
				// from 0 to 2, and the result is "AB12". "AB0XCD" gives "CD". Text without "0X" is
				// used whole.
				if (membershipInfo.Count > 0) {
					XmlNode membershipInfoNode = membershipInfo [0];
					string membershipString = membershipInfoNode.InnerText;

					Instance.Service.Logger.Log ("MMS info string:" + membershipString);

					// normalize all strings to make proper comparison
					membershipString = membershipString.ToUpper();

					// remove binary flag (if exist)
					int index = membershipString.IndexOf("0X");
					Instance.Service.Logger.Log ("Index of 0X = " + index);

					// in this case we need to move on 2 symbols, we don't want to provide "0X" into membership data pack
					// just because this messes test cases, and if not provided in the real membership key - the whole string is used
					if (index >= 0) index += 2;
					else index = 0;

					string infoString = membershipString.Substring(index);

					Instance.Service.Logger.Log("Encoded MMS string:" + infoString);

					// Step 5: Decode MMS data
					MMSData info = new MMSData ();
					// If UnpackFromString returns a non-empty string, the UTF-8 bytes of
					// infoString are passed by ref with the serial's bytes to
					// Decode.GetMembershipInfo and read back as UTF-8. Otherwise infoString itself
					// is returned. Both paths return true.
					string dataResult = info.UnpackFromString (infoString);

					if (string.IsNullOrEmpty (dataResult) == false) {
						byte[] info_bytes = System.Text.Encoding.UTF8.GetBytes (infoString);
						byte[] serial = System.Text.Encoding.UTF8.GetBytes (Instance.GetSerial ());
						Instance.Service.Logger.Log ("MMS xml before decode: " + info_bytes);

						Decode.GetMembershipInfo (ref info_bytes, ref serial);

						Instance.Service.Logger.Log ("MMS xml after decode: " + info_bytes);

						result = System.Text.Encoding.UTF8.GetString (info_bytes);
						return true;
					}
					
					result = infoString;

					return true;
										
				} 
				
				else {
					Instance.Service.Logger.Log ("Getting membershipinfo from server failed: " + doc.InnerText);
					return false; // received info is not a membership info xml
				}
			}
			#endregion

			#region mms cache

			/// <summary>
			/// Overwrites the cache file with the latest raw reply.
			/// </summary>
			void WriteToCache (string data)
			{
				File.WriteAllText (cachePath, data);
			}

			/// <summary>
			/// Returns "" when no cache file exists. GetResult rejects the empty text, so
			/// GetMMSFromCache then returns null.
			/// </summary>
			string ReadFromCache ()
			{
				if (File.Exists (cachePath)) {
					return File.ReadAllText (cachePath);
				} else
					return "";
				
			}

			string GetMMSFromCache ()
			{
				string decNode = "";
				bool decodeResult = GetResult (ReadFromCache (), ref decNode);
				if (!decodeResult) {
					Instance.Service.Logger.LogWarning ("No valid mms data in cache");

					return null;
				} else
					return decNode;
			}
			#endregion

			/// <summary>
			/// requestInProgress is set when the token request starts. Both statuses default to
			/// Success.
			/// </summary>
			string cachePath;
			Dictionary<string, string> callParams;
			bool requestInProgress;
			AsyncStatus _mmsFromServerStatus;
			AsyncStatus _mmsFromDeviceStatus;
		}

		enum MMSFromServerStatus
		{
			Success,
			Fail,
			RequestNewMMS
		}

		public enum MmsValidationResult
		{
			MmsValid,
			LicenseIsAboutToExpire,
			LicenseGracePeriod,
			LicenseExpired,
			DeviceNotRegisteredTrial,
			DeviceNotRegisteredBlock
		}

		/// <summary>
		/// A struct lays out its fields sequentially by default, so the field order here is the
		/// memory order, and reordering the fields changes the layout.
		/// </summary>
		public struct RIPEInitType
		{
			public IntPtr handle;
			public IntPtr meanPtr;
			public RIPEOperationModeType operationMode;
			public int generateFlightData;
		}
	}
}
