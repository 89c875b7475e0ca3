/*
 * Fetches membership (MMS) records per ESN from a web service and wraps a native SDK for a
 * connected box. MMSService keeps a queue of requests and runs only one at a time. Each request is
 * a chain of three web calls: start-token, data and stop. Raw responses are cached by ESN and
 * decoded again on every cache read. RipeUnityInterface resets its shot and box state and
 * initialises the native library. It passes itself to native code through a GCHandle, fans events
 * out to registered listeners and exposes box commands and reads as small helpers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using DalviRel.Security.Interfaces;
using DalviRel.Security.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Xml.Serialization;
using System.Xml;

namespace DalviRel.Security.iOS
{
    public partial class SecurityWrapper
    {


        /// <summary>
        /// Section for MMS data web services
        /// 
        ///Assumption: we can only send one mms request to the web at the same time. Otherwise our _currentWebService will no count all mms requests
        /// </summary>

        private class MMSService: IUpdatable
        {

            /// <summary>
            /// Pending requests in order. GetMMSForEsn inserts at index 0 so callers with callbacks
            /// run first, while LoadMMSForEsns appends callback-less prefetches at the end.
            /// </summary>
            private readonly List<MMSRequest> _esnQueue = new List<MMSRequest>();
            
            /// <summary>
            /// Must be called repeatedly by the owner: it starts the next queued request only when
            /// none is running, then gives the active web service its own update.
            /// </summary>
            public void Update()
            {
                // _requestInProgress stays true from here until the stop call ends or a token or
                // data call fails, so the next queued item waits through the whole start/data/stop
                // chain.
                if (!_requestInProgress && _esnQueue.Count > 0)
                {
                    _requestInProgress = true;
                    var request = _esnQueue[0];
                    AddNewRequest(request);
                    // Removed only after AddNewRequest has taken it, so _currentRequest holds the
                    // object the callbacks will use.
                    _esnQueue.RemoveAt(0);
                }
                
              

                // The field is swapped to a new service at each step of the chain and set to null
                // between calls, so this check is needed on every update.
                if (_currentWebService != null)
                    _currentWebService.Update();
            }
            
            
            /// <summary>
            /// Gets the membership info from cache if exists, null if not.
            /// </summary>
            /// <returns>The membership info, or an empty string.</returns>
            /// <param name="esn">Esn.</param>
            public string GetMMSFromCache(string esn)
            {

                // The cache holds the raw server response, not the decoded string, so GetResult
                // runs the full XML, base64 and hex decode again on each read.
                var cachedData = MMSCache.CacheInstance[esn];
                var mms = "";
                // The bool result is ignored. On a cache miss (null source) or any parse failure,
                // mms keeps its initial empty string, which is what the caller gets.
                GetResult(cachedData, esn, ref mms);
                return mms;

            }
            
            public void RemoveFromCache(string esn)
            {
                // The result of Remove is only logged, so removing an ESN that is not cached is
                // harmless.
                var result = MMSCache.CacheInstance.Remove(esn);
                Instance.Service.Logger.Log("Removed MMS into cache for ESN=" + esn + ", result="+result);
            }

            public void LoadMMSForEsns(IEnumerable<string> esns)
            {
                // Each ESN becomes a queued request with no callbacks, so these only fill the
                // cache when the data call succeeds. Duplicate ESNs are queued and fetched again.
                foreach (var esn in esns)
                {
                    MMSRequest requestedMMS = new MMSRequest();
                    requestedMMS.Esn = esn;
                    _esnQueue.Add(requestedMMS);
                }
            }
            
            
            /// <summary>
            /// Gets the MMS for esn.
            /// </summary>
            /// <param name="esn">Esn.</param>
            /// <param name="successAction">Success action with esn value and MMS as parameters</param>
            /// <param name="failAction">Fail action with esn as parameter</param>
            public void GetMMSForEsn(string esn, Action<string, string> successAction, Action<string> failAction)
            {
                // A cache hit is answered at once, on the caller's thread, with no web call. Only
                // a miss falls through to queueing.
                if (MMSCache.CacheInstance[esn] != null)
                {
                    var cachedData = MMSCache.CacheInstance[esn];
                    var mms = "";
                    var resultfromCache = GetResult(cachedData, esn, ref mms);
                    if (resultfromCache)
                    {
                        if (successAction != null)
                            successAction(esn, mms);
                    }
                    else
                    {
                        // A cached entry that no longer decodes reports failure and is then
                        // evicted, so the next call for this ESN goes to the server.
                        if (failAction != null)
                            failAction(esn);
                        RemoveFromCache(esn);
                    }
                        
                    return;
                }


                var requestedMMS = new MMSRequest
                {
                    Esn = esn,
                    SuccessAction = successAction,
                    FailAction = failAction,
                };


                // Inserting at the front lets this request run before queued prefetches. It still
                // waits for any request already in progress.
                _esnQueue.Insert(0, requestedMMS);
            }

            /// <summary>
            /// Step one of the chain: asks for a security token for the request's ESN. The other
            /// request values are fixed constants.
            /// </summary>
            private void AddNewRequest(MMSRequest request)
            {
                _currentRequest = request;
                _currentWebService = new MMSDataService();
                var reqTokenParams = new Dictionary<string, string>();
                reqTokenParams.Add("request", startcall);
                reqTokenParams.Add("esn", _currentRequest.Esn);
                reqTokenParams.Add("AppVersion", "1.0.0.0");
                reqTokenParams.Add("tranType", "MobileApp");
                reqTokenParams.Add("cultureID", "1");

                _currentWebService.SetParams(reqTokenParams);

                _currentWebService.BaseUrl = Instance.SelectedMMSService;
                
                Instance.Service.Logger.Log("Try to get security token for ESN - " + _currentRequest.Esn);
                // Success continues in OnServerTokenReceived and failure in
                // OnServerGetTokenFailed. Neither path re-queues the request.
                _currentWebService.Call(OnServerTokenReceived, OnServerGetTokenFailed);



            }
            /// <summary>
            /// Step two: pulls the token out of the response, then asks for the data, sending this
            /// device's stored usage values as well.
            /// </summary>
            private void OnServerTokenReceived(string tokeninfo)
            {
                Instance.Service.Logger.Log("got answer");
                // The token is kept in _currentToken because the later stop call must send the
                // same token.
                if (GetToken(tokeninfo, ref _currentToken))
                {
                    _currentWebService = null;
                    Instance.Service.Logger.Log("got token");
	   
                    _currentWebService = new MMSDataService();
                    var reqParams = new Dictionary<string, string>();
                    reqParams.Add("request", getdatacall);
                    reqParams.Add("SecurityToken", _currentToken);
                    // DateTime values are sent as Ticks, the count of 100-nanosecond intervals
                    // since 0001-01-01, turned into a decimal string.
                    reqParams.Add("firstUseDate", Instance.CurrentDeviceMMSData.FirstUseDate.Ticks.ToString());
                    reqParams.Add("totalShotsTaken", Instance.CurrentDeviceMMSData.TotalShotsTaken.ToString());
                    reqParams.Add("totalShotsTakenLastUpdatedDate", Instance.CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate.Ticks.ToString());
                    _currentWebService.SetParams(reqParams);
                    _currentWebService.BaseUrl = Instance.SelectedMMSService;
                    _currentWebService.Call(OnServerMMSDataReceived, FailServerMMSDataCallback);

                }
                else
                {
                    // An unreadable token response is handled the same way as a failed web call.
                    OnServerGetTokenFailed();
                }
            }

            
            /// <summary>
            /// Ends the chain without a stop call: it clears the busy flag so Update can start the
            /// next request, and reports failure to the caller.
            /// </summary>
            private void OnServerGetTokenFailed()
            {
                _currentWebService = null;
                Instance.Service.Logger.Log("Loading token failed.");
                _requestInProgress = false;
                if (_currentRequest.FailAction != null)
                    _currentRequest.FailAction(_currentRequest.Esn);
                _currentRequest = null;
            }


            /// <summary>
            /// Step three: decodes the data, caches the raw response only if it decoded, calls the
            /// caller's callback, and then sends the stop call with the same token.
            /// </summary>
            private void OnServerMMSDataReceived(string MMSData)
            {

                _currentWebService = null;
                var mms = "";
                var resultfromServer = GetResult(MMSData, _currentRequest.Esn, ref mms);
                if (resultfromServer)
                {
               
                    
                    Instance.Service.Logger.Log("Write Server MMS to Cache for ESN=" + _currentRequest.Esn);
                    // The undecoded MMSData string is cached, not mms, which is why cache reads
                    // decode it again through GetResult.
                    WriteToCache(_currentRequest.Esn, MMSData);

                    if (_currentRequest.SuccessAction != null)
                        _currentRequest.SuccessAction(_currentRequest.Esn, mms);
                }
                else
                {
                 
                    if (_currentRequest.FailAction != null)
                        _currentRequest.FailAction(_currentRequest.Esn);
                }
                // The request is released before the stop call, so the stop callbacks only log and
                // clear state. _requestInProgress stays true until one of them runs.
                _currentRequest = null;
                
                _currentWebService = new MMSDataService();
                var reqParams = new Dictionary<string, string>();
                reqParams.Add("request", stopcall);
                reqParams.Add("SecurityToken", _currentToken);
                // The stop call sends an empty reason.
                reqParams.Add("reasonData", "");
                _currentWebService.SetParams(reqParams);
                _currentWebService.BaseUrl = Instance.SelectedMMSService;

                _currentWebService.Call(OnServerMMSDataCallEnded, FailServerEndMMSDataCallback);





            }
            /// <summary>
            /// A failed data call skips the stop call. The token from this chain is left in
            /// _currentToken and replaced by the next token call.
            /// </summary>
            private void FailServerMMSDataCallback()
            {
                Instance.Service.Logger.Log("Failed to get MMS data from the server");
                _currentWebService = null;
                _requestInProgress = false;

                if (_currentRequest.FailAction != null)
                    _currentRequest.FailAction(_currentRequest.Esn);
                _currentRequest = null;
            }
            /// <summary>
            /// Normal end of a request. Clearing _requestInProgress here lets the next Update start
            /// the next queued item.
            /// </summary>
            private void OnServerMMSDataCallEnded(string MMSData)
            {
                Instance.Service.Logger.Log("Request ended ");
                _currentWebService = null;

                _requestInProgress = false;

            }
            /// <summary>
            /// A failed stop call still frees the queue. The caller's callbacks have already run,
            /// so nothing else is reported.
            /// </summary>
            private void FailServerEndMMSDataCallback()
            {
                Instance.Service.Logger.Log("Ending request failed ");
                _currentWebService = null;
                _requestInProgress = false;
            }
            
            /// <summary>
            /// Writes the raw response under the ESN key.
            /// </summary>
            private void WriteToCache(string esn,string data)
            {
                MMSCache.CacheInstance.Add(esn, data);
                Instance.Service.Logger.Log("Added MMS into cache for ESN=" + esn);
            }
            
            /// <summary>
            /// Shared first stage of token and data parsing. It loads the outer XML response, takes
            /// the text of its first base64Binary element, base64-decodes it and reads the bytes as
            /// UTF-8. It returns false and leaves target empty at any failed step.
            /// </summary>
            private bool GetAndParseBase64StringFromMMSXml(string source, out string target)
            {

                Instance.Service.Logger.Log("Try to decode");
                target = "";

                var xdoc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities named in the
                // response.
                xdoc.XmlResolver = null;
                try
                {
                    xdoc.LoadXml(source);
                }
                catch (SystemException)
                {
                    Instance.Service.Logger.LogError("Getting xml failed: " + xdoc.InnerText);
                    return false;
                }

                // Responses with no base64Binary element are rejected before indexing [0], which
                // would throw on an empty list.
                if (xdoc.DocumentElement.GetElementsByTagName("base64Binary").Count == 0)
                {
                    Instance.Service.Logger.LogError("Getting base64Binary server failed: " + xdoc.InnerText);
                    return false;
                }

                var inside = xdoc.GetElementsByTagName("base64Binary")[0].InnerText;
                // Text whose length is not a multiple of four gets the fixed two-character suffix
                // before decoding. Any other length that still fails is caught below.
                if (inside.Length % 4 != 0)
                {
                    inside = inside + "Aw";
                    Instance.Service.Logger.Log("base64Binary: " + inside);
                }

                byte[] dataBytes;
                try
                {
                    dataBytes = Convert.FromBase64String(inside);
                }
                catch
                {
                    Instance.Service.Logger.LogError("FromBase64String failed: " + inside);
                    Instance.Service.Logger.LogError("String size " + inside.Length);

                    return false;
                }

                // The decoded bytes are read as UTF-8 text, which the callers then parse as XML.
                target = Encoding.UTF8.GetString(dataBytes);
                Instance.Service.Logger.Log("Decoded " + dataBytes.Length + " bytes");

                return true;

            }

            /// <summary>
            /// Reads the token: the decoded text minus its first character is loaded as XML, and
            /// the text of the first Token element goes into result. On failure, result is left as
            /// it was.
            /// </summary>
            private bool GetToken(string source, ref string result)
            {

                var xdoc = new XmlDocument();
                xdoc.XmlResolver = null;
                string target;

                if (!GetAndParseBase64StringFromMMSXml(source, out target))
                {
                    return false;
                }

                // One leading character is removed before parsing. The result must still be
                // well-formed XML or the catch below returns false.
                target = target.Substring(1);
                Instance.Service.Logger.Log("Got string");
                try
                {
                    xdoc.LoadXml(target);
                }
                catch (SystemException)
                {
                    Instance.Service.Logger.Log("Getting xml failed: " + xdoc.InnerText);
                    return false;
                }

                if (xdoc.DocumentElement.GetElementsByTagName("Token").Count > 0)
                {
                    result = xdoc.DocumentElement.GetElementsByTagName("Token")[0].InnerText;
                    return true;
                }

                Instance.Service.Logger.Log("Getting token from server failed: " + xdoc.InnerText);
                return false;



            }

            /// <summary>
            /// Full decode of one data response for the requested ESN. It parses the outer XML,
            /// then the inner MembershipInfo. It strips any "0X" prefix, decodes the hex with the
            /// ESN as key unless the text already ends in FFFF, and patches unregistered records.
            /// It returns true only when result holds a usable record.
            /// </summary>
            private bool GetResult(string source, string esn, ref string result)
            {
                // Null or empty input, such as a cache miss, returns false and leaves result
                // untouched.
                if (String.IsNullOrEmpty(source))
                    return false;

                var xdoc = new XmlDocument();
                xdoc.XmlResolver = null;

                Instance.Service.Logger.Log("MMS from server before base64 decode: " + source);
                string target;
                // The return value is not checked. If decoding fails, target is empty, LoadXml
                // throws and the catch returns false.
                GetAndParseBase64StringFromMMSXml(source, out target);
                Instance.Service.Logger.Log("MMS from server after base64 decode: " + target);

                try
                {
                    Instance.Service.Logger.Log("Try to load xml: " + target);
                    xdoc.LoadXml(target);
                    Instance.Service.Logger.Log("Load xml success");
                }
                catch(Exception)
                {
                    Instance.Service.Logger.Log("Getting xml failed: " + xdoc.InnerText);
                    return false;
                }
                var esns = xdoc.DocumentElement.GetElementsByTagName("ESN");
                // The ESN reported by the server is used only when patching unregistered records.
                // When the inner XML has no ESN element, Instance.NoESN stands in.
                var resultEsn = esns.Count > 0 ? esns[0].InnerText : Instance.NoESN;


                var nodes = xdoc.DocumentElement.GetElementsByTagName("MembershipInfo");
                if (nodes.Count > 0)
                {
                    var node = nodes[0];
                    string resultString = node.InnerText;
                    Instance.Service.Logger.Log("MMS info string:" + resultString);
                    // Upper-casing lets the search below find "0x" as well as "0X", and it leaves
                    // hex digits in the A–F form that GetHexVal expects.
                    resultString = resultString.ToUpper();
                    int idx = resultString.IndexOf("0X");
                    Instance.Service.Logger.Log("Index of 0X = " + idx);
                    if (idx >= 0)
                        idx += 2;
                    // Math.Max covers the no-prefix case: idx -1 gives Substring(0), the whole
                    // string. Example: "0xab12ffff" becomes "0XAB12FFFF", idx 0 becomes 2, and
                    // mms_part is "AB12FFFF".
                    string mms_part = resultString.Substring(Math.Max(idx, 0));
                    Instance.Service.Logger.Log("Encoded MMS string:" + mms_part);


                    //MMS string decoding
                    Instance.Service.Logger.Log(String.Format("Start decoding. ServerEsn-{0}, requestEsn-{1}", resultEsn, esn));
                    
                    // Text that already ends in FFFF is taken as plain and passed through without
                    // the keyed decode.
                    var alreadyDecoded = CheckIfMMSDecoded(mms_part);
                    if (!alreadyDecoded)
                    {
                        // An odd number of hex digits can't be converted, so the record is
                        // rejected.
                        if (mms_part.Length % 2 == 1)
                            return false;
                        // Each pair of hex digits becomes one byte. The key is the UTF-8 bytes of
                        // the ESN that was requested, not the one the server reported.
                        byte[] myMembershipInfo = StringToByteArrayFastest(mms_part);
                        byte[] key = Encoding.UTF8.GetBytes(esn);
                        // Both arrays are passed by ref, so the call may change or replace them.
                        // The result is read back from myMembershipInfo.
                        Decode.GetMembershipInfo(ref myMembershipInfo, ref key);
                        // Turned back into upper-case hex with no separators, the same form as the
                        // undecoded path.
                        result = ByteArrayToString(myMembershipInfo);

                        Instance.Service.Logger.Log("MMS after decode: " + result);

                        // The FFFF ending also serves as the success test after decoding: output
                        // without it is rejected.
                        var alreadyDecode = CheckIfMMSDecoded(result);
                        if (!alreadyDecode)
                        {
                            Instance.Service.Logger.LogError("MMS decode failed!");
                            return false;

                        }

                        // Both successful paths end here, so the caller always gets a record whose
                        // registration state has been checked.
                        result = CheckAndModifyMMSIfNotRegistered(result, resultEsn);
                       
                        return true;
                    }
                    else
                    {
                        result = mms_part;
                        result = CheckAndModifyMMSIfNotRegistered(result, resultEsn);
                        
                        return true;
                    }

                }
                else
                {
                    Instance.Service.Logger.Log("Getting membershipinfo from server failed: " + xdoc.InnerText);
                    return false;
                }

            }

            /// <summary>
            /// Only checks for the four-character FFFF ending. Case matters, so the input has to be
            /// upper-case already, as GetResult and ByteArrayToString make it.
            /// </summary>
            private bool CheckIfMMSDecoded(string mmsString)
            {
                return mmsString.EndsWith("FFFF");
            }


            /// <summary>
            /// Unpacks the record, and when its verification code is all F or it is not registered,
            /// sets the code to correctEsn and packs it again at the given size. Registered records
            /// are returned unchanged, as the same string.
            /// </summary>
            private string CheckAndModifyMMSIfNotRegistered(string mmsString, string correctEsn)
            {
                var mmsData = new MMSData();
                mmsData.UnpackFromString(mmsString);
                if (mmsData.ESNVerificationCode.Equals("FFFFFFFFFFFF") || !mmsData.Registered)
                {
                    Instance.Service.Logger.Log("!!! DEVICE NOT REGISTERED !!!");
                    mmsData.ESNVerificationCode = correctEsn;
    
                    return mmsData.PackToString(1024);
                }else
                    return mmsString;
            }

            /// <summary>
            /// Converts a hex string of even length two characters per byte. Example: "1F" gives (1
            /// &lt;&lt; 4) + 15 = 31. Odd lengths throw, which GetResult avoids by checking first.
            /// </summary>
            private byte[] StringToByteArrayFastest(string hex)
            {
                if (hex.Length % 2 == 1)
                    throw new Exception("The binary key cannot have an odd number of digits");

                byte[] arr = new byte[hex.Length >> 1];

                for (int i = 0; i < hex.Length >> 1; ++i)
                {
                    arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
                }

                return arr;
            }

            /// <summary>
            /// Maps by character code: codes below 58 ('0'–'9') take off 48, all others take off
            /// 55, so 'A' (65) gives 10 and 'F' gives 15. Lower-case or non-hex characters are not
            /// checked.
            /// </summary>
            private int GetHexVal(char hex)
            {
                int val = hex;
                return val - (val < 58 ? 48 : 55);
            }

            private string ByteArrayToString(byte[] bytes)
            {
                // BitConverter writes bytes as upper-case pairs split by dashes, such as "1F-A0".
                // Removing the dashes gives "1FA0", the form the FFFF check and the hex parser
                // expect.
                string result = BitConverter.ToString(bytes);
                return result.Replace("-", "");
            }
            
            /// <summary>
            /// One queued fetch. The callbacks may be null, as prefetches from LoadMMSForEsns leave
            /// them.
            /// </summary>
            private class MMSRequest
            {
                public string Esn;

                public Action<string, string> SuccessAction;
     
                public Action<string> FailAction;
            }


            #region Constants

            /// <summary>
            /// Values of the "request" parameter that pick the step of the chain, in call order:
            /// start, data, stop.
            /// </summary>
            const string startcall = "StartMobileTransaction";
            const string getdatacall = "GetDalviRelData";
            const string stopcall = "StopMobileTransaction";
            #endregion 



            #region [MMS Services]

            /// <summary>
            /// Web service for the step now running, or null between steps. Update checks it before
            /// use.
            /// </summary>
            private MMSDataService _currentWebService;

            /// <summary>
            /// Token from the last successful start call, sent again on the data and stop calls.
            /// </summary>
            private string _currentToken;

            /// <summary>
            /// Request whose callbacks are pending. It is null once a chain has reported its
            /// result.
            /// </summary>
            private MMSRequest _currentRequest;

            /// <summary>
            /// Busy flag shared by Update and every chain-ending callback. Any path that ends a
            /// chain must clear it, or the queue stalls.
            /// </summary>
            private bool _requestInProgress;
            #endregion
        }



        public partial class RipeUnityInterface
        {
            #region Member Variables

            /// <summary>
            /// On iOS, "__Internal" makes P/Invoke bind to symbols linked into the app binary
            /// rather than a separate library.
            /// </summary>
            public const string RIPEIMPORT = "__Internal";
            /// <summary>
            /// Reset to zero by StartRIPE and reported by RIPEHelperGetState.
            /// </summary>
            private int m_shotCounter;

            private bool _isBoxReadyToReceiveCommands = false;

            bool m_isLefty = false;

            //---- RIPE SDK Params----------//
            public IntPtr RipeHandle = new IntPtr();

            /// <summary>
            /// Measurement buffers. StartRIPE replaces all of them, and RIPEHelperGetState copies
            /// the speed and spin values out.
            /// </summary>
            public RIPESpeedParamsType m_speedParams = new RIPESpeedParamsType();

            public RIPESpinParamsType m_spinParams = new RIPESpinParamsType();

            public RIPEFlightParamsType m_flightParams = new RIPEFlightParamsType();

            public RIPEFlightParamsType m_flightParamsSpeed = new RIPEFlightParamsType();

            public RIPEBoxParamsType m_boxParams = new RIPEBoxParamsType();

            /// <summary>
            /// Last event value. It is not set or read in this class's shown methods.
            /// </summary>
            public RIPEEventType m_Event;

            /// <summary>
            /// Raw pointers for walking the native box list. They start as IntPtr.Zero and are
            /// reset by StartRIPE.
            /// </summary>
            IntPtr m_pboxHeadNode = new IntPtr();

            IntPtr m_pboxNextNode = new IntPtr();

            IntPtr m_pboxPrevNode = new IntPtr();

            IntPtr m_pboxData = new IntPtr();

            RIPENodeParams m_boxHeadNode = new RIPENodeParams();

            RIPECommBoxDataParamsType m_boxData = new RIPECommBoxDataParamsType();

            /// <summary>
            /// Status flags. RIPEHelperGetState reports them as 1 or 0, StartRIPE clears them, and
            /// the setXToFalse helpers clear the trigger, speed and spin flags one at a time.
            /// </summary>
            bool isBoxConnected = false;

            bool isTriggerDetected = false;

            bool isSpeedReady = false;

            bool isSpinReady = false;

            int m_boxAPModeState = -1;
            uint nodeID = 0;
            bool isDiscoveryInProgress = false;
            #endregion
            //--------------------------------//

            //-------- Event Listeners --------//
            static Action OnShowSpeedEvtListener;
            /// <summary>
            /// Static listener slots, shared by every instance.
            /// </summary>
            static Action<RIPEBoxParamsType> OnBoxStateEvtListener;
            static Action OnTriggerEvtListener;
            static Action<ShotMode> OnShotModeEvtListener;
            static Action OnShotAvailableEvtListener;

            /// <summary>
            /// Passes the handle by ref so the native side can write the new SDK handle back into
            /// RipeHandle.
            /// </summary>
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEInit(ref IntPtr ripeHnd, ref SecurityWrapper.RIPEInitType initData);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEDeInit(IntPtr ripeHnd);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEStart(IntPtr ripeHnd);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEStop(IntPtr ripeHnd);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEPause(IntPtr ripeHnd);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEResume(IntPtr ripeHnd);
            
            //APIs - device discovery and connection management
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEDiscover(IntPtr ripeHnd);
            
            /// <summary>
            /// The ref IntPtr receives a pointer to the head of the discovered list, which the node
            /// imports below take as input.
            /// </summary>
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetDiscoveredBoxList(IntPtr ripeHnd, ref IntPtr boxHeadNode);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEBoxConnect(IntPtr ripeHnd, uint boxNodeID);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEBoxDisconnect(IntPtr ripeHnd);
            
            //APIs - device commands
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPESendBoxCommand(IntPtr ripeHnd, RIPEBoxCmdType postCmd);
            
            
            //APIs - additional configurations
            
            [DllImport(RIPEIMPORT)]
            public static extern RIPEErrType RIPESetEngineParams(IntPtr ripeHnd, ref RIPEEngineParamsType engData);
            
            /// <summary>
            /// Raw IntPtr data: the caller must supply memory laid out as the native side expects.
            /// </summary>
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEBoxSetUserPersistentData(IntPtr ripeHnd, IntPtr data, uint accessKey);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEBoxGetUserPersistentData(IntPtr ripeHnd, IntPtr data);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEBoxSetNetworkConfig(IntPtr ripeHnd,  ref RIPENetworkConfigType networkConfigData);

            //APIs - data get
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetSDKVersionInfo(IntPtr ripeHnd, ref RIPEVersion versionInfo);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetBoxStaticData(IntPtr ripeHnd, ref RIPEBoxStaticParamsType boxStaticParams);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetBoxStatusData(IntPtr ripeHnd, ref RIPEBoxParamsType boxParams);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetSpeedReadyData(IntPtr ripeHnd, ref RIPESpeedParamsType speedParams);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetSpinReadyData(IntPtr ripeHnd, ref RIPESpinParamsType spinParams);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetFlightDataSpeedOnly(IntPtr ripeHnd, ref RIPEFlightParamsType flightParams);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetFlightDataSpeedAndSpin(IntPtr ripeHnd, ref RIPEFlightParamsType flightParams);
            
            
            /// <summary>
            /// Each float and struct is passed by ref and filled in by native code for the given
            /// index.
            /// </summary>
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetExtendedFlightDataAtIndex(IntPtr ripeHnd, int index, ref float carry, ref float side, ref float maxHeight,
    ref float flightDuration, ref RIPESpeedParamsType speedAtIndex, ref RIPESpinParamsType spinAtIndex);
            
            [DllImport(RIPEIMPORT, CallingConvention = CallingConvention.Cdecl)]
            public static extern RIPEErrType RIPEGetFirmwareUpgradeProgress(IntPtr ripeHnd, ref uint progressPercent);
            
            /// <summary>
            /// These imports leave CallingConvention unset, so the platform default applies.
            /// </summary>
            [DllImport(RIPEIMPORT)]
            public static extern void RIPEGetBoxData(IntPtr pNode, ref RIPECommBoxDataParamsType boxData);
            
            [DllImport(RIPEIMPORT)]
            public static extern uint RIPEGetBoxNodeID(IntPtr pNode);
            
            [DllImport(RIPEIMPORT)]
            public static extern IntPtr RIPEGetNextNode(IntPtr pNode);
            
            /// <summary>
            /// Returns an int rather than a bool; callers compare it themselves.
            /// </summary>
            [DllImport(RIPEIMPORT)]
            public static extern int RIPEIsNodeNULL(IntPtr pNode);

            /// <summary>
            /// Registers the callback data in initData with the native side. StartRIPE calls this
            /// before RIPEInit, with the same struct.
            /// </summary>
            [DllImport(RIPEIMPORT)]
            public static extern void RIPEUpdateNativeRipeEventHandler(ref SecurityWrapper.RIPEInitType pInitData);

            /// <summary>
            /// Add event listener to handle RIPE events like button pressed, etc.
            /// </summary>
            /// <param name="listener"></param>
            public void AddRipeEventListener(Action<RIPEEventType> listener)
            {
                // A listener that is already registered is ignored, so it is never called twice
                // for one event.
                if (_ripeEventListeners.Contains(listener))
                    return;
                _ripeEventListeners.Add(listener);
            }

            public void RemoveEventListener(Action<RIPEEventType> listener)
            {
                // Removing a listener that is not registered does nothing.
                if(_ripeEventListeners.Contains(listener))
                    _ripeEventListeners.Remove(listener);
            }

            /// <summary>
            /// Calls listeners in the order they were registered, skipping null entries.
            /// </summary>
            void RunListeners(RIPEEventType evtType)
            {
                if (_ripeEventListeners.Count == 0)
                    return;
                foreach (var ripeEventListener in _ripeEventListeners)
                {
                    if (ripeEventListener != null)
                        ripeEventListener(evtType);
                }

            }


            //**************Public API for accessing Ripe SDK functions - Start here ************

            /// <summary>
            /// RIPE Component must be initialized by this method
            /// </summary>
            public int RIPEHelperInit()
            {

                // The RIPEErrType is returned as its underlying int, so callers get the raw error
                // code.
                var errType = StartRIPE();
                Instance.Service.Logger.Log("RIPEHelperInit 2\\n");

                return (int)errType;
            }

            /// <summary>
            /// Resets all buffers and flags, then initialises and starts the native SDK. It returns
            /// the first error from RIPEInit or RIPEStart.
            /// </summary>
            public RIPEErrType StartRIPE()
            {
                RipeHandle = new IntPtr();
                m_speedParams = new RIPESpeedParamsType();
                m_spinParams = new RIPESpinParamsType();
                m_flightParams = new RIPEFlightParamsType();
                // Both flight buffers get arrays of the same fixed length, so native code has room
                // to write points into them.
                m_flightParams.pts = new RIPEPointInSpaceType[2010];
                m_flightParamsSpeed = new RIPEFlightParamsType();
                m_flightParamsSpeed.pts = new RIPEPointInSpaceType[2010];
                m_boxParams = new RIPEBoxParamsType();
                m_boxParams.batteryPercent = 0;
                m_pboxHeadNode = new IntPtr();
                m_pboxNextNode = new IntPtr();
                m_pboxPrevNode = new IntPtr();
                m_pboxData = new IntPtr();
                m_boxHeadNode = new RIPENodeParams();
                m_boxData = new RIPECommBoxDataParamsType();

                // The GCHandle keeps this object alive and turns it into an IntPtr that native
                // code can pass back to callbacks. Each call to StartRIPE allocates a new one.
                var gcHandle = GCHandle.Alloc(this);

                RIPEInitType initData = new RIPEInitType();
                initData.handle = GCHandle.ToIntPtr(gcHandle);
                // Set to 1 so the SDK produces flight data.
                initData.generateFlightData = 1;

                m_boxAPModeState = -1; // Defaults to RIPENet WiFi = -1 - Wifi 0 - Bluetooth 1
                isBoxConnected = false;
                isSpeedReady = false;
                isSpinReady = false;
                isTriggerDetected = false;
                isDiscoveryInProgress = false;
                nodeID = 0;
                m_shotCounter = 0;


                RIPEUpdateNativeRipeEventHandler(ref initData);

                // RIPEStart runs only after RIPEInit succeeds. Otherwise the init error is
                // returned and the SDK is not started.
                RIPEErrType errType = RIPEInit(ref RipeHandle, ref initData);
                if (errType == RIPEErrType.RIPE_NO_ERROR)
                {
                    errType = RIPEStart(RipeHandle);
                }

                return errType;
            }

            /// <summary>
            /// Copies the current flags and measurements into a new state. Each bool becomes 1 or
            /// 0.
            /// </summary>
            public void RIPEHelperGetState(out RIPEHelperState state)
            {
                state = new RIPEHelperState();
                state.isBoxConnected = isBoxConnected ? 1 : 0;
                state.isSpeedReady = isSpeedReady ? 1 : 0;
                state.isSpinReady = isSpinReady ? 1 : 0;
                state.isTriggerDetected = isTriggerDetected ? 1 : 0;
                state.shotCounter = m_shotCounter;

                state.speedParams_totalSpeed = m_speedParams.totalSpeed;
                state.speedParams_totalSpeed_Confidence = m_speedParams.totalSpeedConfidence;
                state.speedParams_horizontalAngle = m_speedParams.horizontalAngle;
                state.speedParams_horizontalAngle_Confidence = m_speedParams.horizontalAngleConfidence;
                state.speedParams_launchAngle = m_speedParams.launchAngle;
                state.speedParams_launchAngle_Confidence = m_speedParams.launchAngleConfidence;

                state.spinParams_backSpin = m_spinParams.backSpin;
                state.spinParams_sideSpin = m_spinParams.sideSpin;
                state.spinParams_spinAxis = m_spinParams.spinAxis;
                state.spinParams_totalSpin = m_spinParams.totalSpin;
                state.spinParams_measurementConfidence = m_spinParams.measurementConfidence;

                // Carry and max height are always set to zero here, not read from the flight
                // buffers.
                state.flightParams_carry = 0f;
                state.flightParams_maxHeight = 0f;


            }


            /// <summary>
            /// Helper function to set the range or velocity alignment mode as well as show the current range or velocity capture (should be set to false if taking a shot).    
            /// </summary>
            /// <param name="isOn"></param>
            /// <returns>0 Returned if the command is sucessfully sent to the Box</returns>
            /// <Return>othewise see enum RIPEErrType for error codes</Return>
            private RIPEErrType RIPEHelperToggleAlignmentMode(bool isOn)
            {
                Instance.Service.Logger.Log("RIPEHelperAlignmentMode 1\\n");
                var res = alignmentModeToggle(isOn);
                Instance.Service.Logger.Log("RIPEHelperAlignmentMode 2\\n");
                return res;
            }


            /// <summary>
            /// armBox, disarmBox and setToRightHand each send one fixed command and return its
            /// error code.
            /// </summary>
            public RIPEErrType armBox()
            {
                return SendBoxCommand(RIPEBoxCmdType.ARM_TRIGGER);
            }

            public RIPEErrType disarmBox()
            {
                return SendBoxCommand(RIPEBoxCmdType.DISARM_TRIGGER);
            }
            public RIPEErrType setToRightHand()
            {
                return SendBoxCommand(RIPEBoxCmdType.RIGHTHANDED_CMD);
            }

            /// <summary>
            /// These helpers only clear the local flag. Nothing is sent to the box.
            /// </summary>
            public void setTriggerToFalse()
            {
                isTriggerDetected = false;
            }

            public void setSpeedToFalse()
            {
                isSpeedReady = false;
            }

            public void setSpinToFalse()
            {
                isSpinReady = false;
            }



            /// <summary>
            /// Helper function that sends the command to bring the box into access point mode.
            /// </summary>
            /// <returns> 0 returned if the command succeeds, otherwise RIPEErrType is returned</returns>
            public RIPEErrType RIPEHelperConnectAPMode()
            {
                return SendBoxCommand(RIPEBoxCmdType.AP_MODE_CMD);
            }


            /// <summary>
            /// Helper function that sets RIPE to use WiFi for communication with the IQ+ device
            /// </summary>
            /// <param name="ssid">- string 32 character max with ssid name</param>
            /// <param name="pass">- string 32 charcter max with ssid password</param>
            /// <param name="encryption">- RipeEncryptionType - enum values can be 0,1,2</param>
            /// <returns>0 - Success or error code as per RIPEErrType</returns>
            public RIPEErrType RIPEHelperConnectWiFi(string ssid, string pass, int encryption)
            {
                // The int is cast straight to the enum, so any value passes through unchanged to
                // setWiFiSSID.
                return setWiFiSSID(ssid, pass, (RIPEEncryptionType) encryption);
            }


            public string RIPEHelperGetSerial()
            {
                var staticParams = getStaticParams();

                // An empty or null serial counts as no box data and gives an empty string.
                if (!string.IsNullOrEmpty(staticParams.boxSerialNumber))
                {
                    Instance.Service.Logger.Log("valid box serial" + staticParams.boxSerialNumber);
                    Instance.Service.Logger.Log("FW version = " + String.Format("{0:N3}", (staticParams.boxFWVersionInfo.majorVer + staticParams.boxFWVersionInfo.minorVer)));
                    return staticParams.boxSerialNumber;
                }

                Instance.Service.Logger.Log("no serial found");

                return "";
            }

            public string RIPEHelperGerFWVersion()
            {
                var staticParams = getStaticParams();
                // Major and minor are added together and then formatted with "N3": three decimal
                // places, with culture-dependent separators.
                return String.Format("{0:N3}", (staticParams.boxFWVersionInfo.majorVer + staticParams.boxFWVersionInfo.minorVer));

            }

            public RIPEVersion RIPEHelperGetAppSDK()
            {
                RIPEVersion myVersion = new RIPEVersion();
                // The SDK error code is ignored. On failure the default RIPEVersion is returned.
                RIPEGetSDKVersionInfo(RipeHandle, ref myVersion);
                return myVersion;
            }


            public int RIPEHelperTryToGetMMSData()
            {
                RIPEErrType errType = SendBoxCommand(RIPEBoxCmdType.GET_SECURITY_PARAMS_CMD);

                Instance.Service.Logger.Log("Try to get data from device: " + errType);

                // Unlike RIPEHelperInit, which returns the raw error code, this returns 1 when the
                // command was sent without error and 0 otherwise.
                return errType == RIPEErrType.RIPE_NO_ERROR ? 1 : 0;
            }

            //*************RIPE API CALLS END HERE *****************
        }


    }
}
