using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using System.Globalization;
using Core.CoreOS;
using Platform = Core.CoreOS.System.Platform;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Builds event and people-profile payloads for the Mixpanel HTTP API and sends them in the
	/// background. Anything built while DistinctID is null or empty waits in a queue and is sent
	/// once an id is first assigned.
	/// </summary>
	public class Analytics
	{
		public string Token { get; private set; }

		string m_distinctID = null;
		public bool Logging { get; set; } = false;

		/// <summary>
		/// Each entry pairs an endpoint with its encoded data parameter. Both queues are locked on
		/// every access because Send and the profile calls may run on several threads at once.
		/// </summary>
		List<KeyValuePair<string, string>> QueueEvents;
		List<KeyValuePair<string, string>> QueueProfile;

		public string DistinctID
		{
			get { return m_distinctID; }
			// The queues flush only when the id goes from null or empty to a value. Later changes
			// send nothing extra. Queued payloads were built while the id was empty, so they carry
			// that empty distinct id.
			set
			{
				bool wasSet = string.IsNullOrEmpty(DistinctID);
				m_distinctID = value;

				// If this is the frist time set, send things off that we were held back for.
				if (wasSet)
				{
					// Send off anything that was stored waiting here.
					lock (QueueEvents) {
						foreach (KeyValuePair<string, string> kvp in QueueEvents) {
							// In C# 5 and later the foreach variable is fresh on each iteration,
							// so each task sends its own pair.
							Task.Run(() => Http_Get(kvp.Key, kvp.Value) );
						}
						// Clearing inside the same lock hands each queued payload to exactly one
						// task.
						QueueEvents.Clear();
					}

					// Also do that for profiling/identity objects.
					lock (QueueProfile) {
						foreach (KeyValuePair<string, string> kvp in QueueProfile) {
							Task.Run(() => Http_Get(kvp.Key, kvp.Value) );
						}
						QueueProfile.Clear();
					}
				}
			}
		}

		public string MachineID { get; private set; }

		public string ProjectID
		{
			get;
			set;
		}

		public string RuntimeVersion { get; set; }

		#region Static
		const int OsTypeWindows = 0;
		const int OsTypeMac = 1;
		const int OsTypeLinux = 2;

		// Borrowed from Windows CPUInfo and Linux flavored too.
		[DllImport("libc")]
		internal static extern int sysctlbyname([MarshalAs(UnmanagedType.LPStr)]string property,
										byte[] output, ref long oldLen, IntPtr newp, uint newlen);

		/// <summary>
		/// Reads a sysctl string with the usual two calls. The first call passes a null buffer and
		/// reports the size, and the second fills the buffer. Returns null if either call fails.
		/// The returned bytes include the trailing NUL terminator.
		/// </summary>
		public static string SystemStringInfo(string property)
		{
			long length = 0;
			// get the length
			if (sysctlbyname(property, null, ref length, IntPtr.Zero, 0) == 0)
			{
				var buffer = new byte[length];
				// get the value
				if (sysctlbyname(property, buffer, ref length, IntPtr.Zero, 0) == 0)
				{
					// turn the bytes into a string
					return System.Text.Encoding.UTF8.GetString(buffer);
				}
			}

			return null;
		}

		/// <summary>
		/// The file holds one "model name" line per logical CPU, and the last one read wins. The
		/// value keeps the space that follows the colon. Returns an empty string when no such line
		/// exists.
		/// </summary>
		private static string GetLinuxCPUInfo()
		{
			string ret = "";

			// Lets start by just doing the /proc/cpuinfo
			using (StreamReader sr = File.OpenText("/proc/cpuinfo"))
			{
				string s;
				while ((s = sr.ReadLine()) != null)
				{
					if (s.Contains("model name"))
						ret = s.Split(':')[1];
				}
			}

			return ret;
		}

		private static string GetMacCPUInfo()
		{
			var ret = SystemStringInfo("machdep.cpu.brand_string");
			// Strips the NUL terminator that sysctl counts in the length.
			return ret.Replace("\0", "");
		}

		public static string GetCPUInfo()
		{
			string retval = string.Empty;

			// The Unix and MacOSX ids share one branch, and Platform.OSType picks the reader. Any
			// other id returns an empty string.
			switch (Environment.OSVersion.Platform)
			{
				case PlatformID.Unix:
				case PlatformID.MacOSX:
				{
					if (Platform.OSType == OsTypeMac)
						retval = GetMacCPUInfo();
					else if (Platform.OSType == OsTypeLinux)
						retval = GetLinuxCPUInfo();
				}
				break;
				case PlatformID.Win32S:
				case PlatformID.Win32Windows:
				case PlatformID.Win32NT:
				case PlatformID.WinCE:
				case PlatformID.Xbox:
				{
					//At this stage, in our projects below we only care for Windows for this.
					retval = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
				}
				break;
			}

			return retval;
		}
		#endregion

		#region Http
		/// <summary>
		/// Because this is async void, no caller can observe a failure. Every exception must be
		/// caught here; one that escaped would be rethrown on the thread pool and end the process.
		/// </summary>
		async void Http_Get(string _uri, string _data)
		{
			try
			{
				string strBuffer = string.Format("{0}/?data={1}&ip=1", _uri, _data);
				var request = HttpUtil.CreateWebRequest(strBuffer);

				HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);;

				string resultString = string.Empty;
				using (response)
				using (Stream responseStream = response.GetResponseStream())
				{
					using (StreamReader reader = new StreamReader(responseStream))
					{
						resultString = await reader.ReadToEndAsync().ConfigureAwait(false);
					}

					if (HttpUtil.ms_logging)
					{
						HttpUtil.LogHttpResponse(response, resultString);
					}
				}
			}
			catch (Exception exc)
			{
				Log.WriteLine(eLog.Developer, "analytics post: {0}", exc.ToString());

				Log.WriteLine(eLog.Developer, "Analytics Exception: {0}", exc.ToString());
			}
		}
		#endregion

		public Analytics(string _mixPanelToken, string _machineID)
		{
			Token = _mixPanelToken;
			MachineID = _machineID;
			QueueEvents = new List<KeyValuePair<string, string>>();
			QueueProfile = new List<KeyValuePair<string, string>>();
		}

		/// <summary>
		/// Returns a flat list of alternating keys and values, e.g. "os_type", "linux", "num_cpu",
		/// "8". The list is shaped to be passed as the params of Send or ProfileSet.
		/// </summary>
		public List<string> GetMachineInfo()
		{
			var result = new List<string>();

			result.Add("client_version");
			var ver = Assembly.GetEntryAssembly().GetName().Version;
			result.Add(string.Format("{0}.{1}.{2}.{3}", ver.Major, ver.Minor, ver.Build, ver.Revision));
			result.Add("os_type");
			{
				string os = string.Empty;

				switch (Platform.OSType)
				{
					case OsTypeMac:
						os = "mac";
						break;
					case OsTypeWindows:
						os = "windows";
						break;
					case OsTypeLinux:
						os = "linux";
						break;
					default:
						os = "unknown";
						break;
				}

				result.Add(os);
			}
			result.Add("num_cpu");
			result.Add(Environment.ProcessorCount.ToString());
			result.Add("cpu_type");

			result.Add(GetCPUInfo());

			CultureInfo culture = CultureInfo.InstalledUICulture;
			result.Add("language");
			result.Add(culture.TwoLetterISOLanguageName);
			string country = "unknown";
			// RegionInfo throws ArgumentException for neutral and invariant cultures, which have
			// no region. The fallback keeps the LCID, e.g. "unk-127" for the invariant culture.
			try
			{
				country = new RegionInfo(culture.LCID).TwoLetterISORegionName;
			}
			catch (System.ArgumentException)
			{
				country = string.Format("unk-{0}", culture.LCID);
			}
			result.Add("country");
			result.Add(country);
			result.Add("culture");
			result.Add(culture.ToString());

			return result;
		}

		/// <summary>
		/// Builds the JSON for a track event and returns it Base64-encoded, then URL-encoded. The
		/// raw JSON comes back through json for logging. With no connection both are empty strings,
		/// and Send treats that as the signal to drop the event.
		/// </summary>
		public string ConstructData(string _event, out string json, bool includeTime, params string[] _paramsKeyValue)
		{
			if (!HttpUtil.CheckForInternetConnection())
			{
				Log.WriteLine(eLog.Verbose, "Analytics :: No Internet connection so bailing.");
				json = "";
				return "";
			}

			// Compute some base client information.
			StringBuilder stringBuilder = new StringBuilder();
			{
				stringBuilder.Append("{");
				stringBuilder.AppendFormat("\"event\" : \"{0}\",", _event);

				stringBuilder.Append("\"properties\" : {");
				stringBuilder.AppendFormat("\"token\" : \"{0}\",", Token);
				// This is empty while no id is set, and queued events keep that value.
				stringBuilder.AppendFormat("\"distinct_id\" : \"{0}\",", DistinctID);
				stringBuilder.AppendFormat("\"machine_id\" : \"{0}\",", MachineID);
				if (!string.IsNullOrEmpty(ProjectID))
				{
					stringBuilder.AppendFormat("\"project_uid\" : \"{0}\",", ProjectID);
				}
				var ver = Assembly.GetEntryAssembly().GetName().Version;
				stringBuilder.AppendFormat(string.Format("\"ide_version\" : \"{0}.{1}.{2}.{3}\",", ver.Major, ver.Minor, ver.Build, ver.Revision));
				// This field has no trailing comma, so every later field writes its own leading
				// comma.
				stringBuilder.AppendFormat(string.Format("\"runtime_version\" : \"{0}\"", RuntimeVersion));

				if (includeTime)
				{
					stringBuilder.AppendFormat(",");
					// Seconds since the Unix epoch in UTC, fraction included; 2.5 seconds after
					// the epoch gives "2.5".
					stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "\"time\" : \"{0}\"", (DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds);
				}
				if (_paramsKeyValue != null && _paramsKeyValue.Length > 0)
				{
					// Arguments are read as key, value pairs: ("plan", "pro") adds "plan" : "pro".
					for (int i = 0; i < _paramsKeyValue.Length; i += 2)
					{
						stringBuilder.AppendFormat(",");
						if (i + 1 < _paramsKeyValue.Length)
						{
							stringBuilder.AppendFormat("\"{0}\" : \"{1}\"", _paramsKeyValue[i], _paramsKeyValue[i + 1]);
						}
					}
				}
				stringBuilder.Append("}");

				stringBuilder.Append("}");
			}

			// NUL characters are removed before encoding so that none reach the payload.
			string jsonBase = stringBuilder.ToString().Replace("\0", "");
			
			json = jsonBase;

			// URL encode.
			var urlEncodedPair = WebUtility.UrlEncode(Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonBase)));

			return urlEncodedPair;
		}

		/// <summary>
		/// Events go to the track endpoint. With no connection the event is dropped rather than
		/// queued. Without a DistinctID it waits in QueueEvents.
		/// </summary>
		public void Send(string _event, params string[] _paramsKeyValue)
		{
			string json = null;

			string uri = "https://api.mixpanel.com/track";
			var urlEncodedData = ConstructData(_event, out json, true, _paramsKeyValue);

			if (urlEncodedData == "")
				return;
			
			if (string.IsNullOrEmpty(DistinctID))
			{
				lock (QueueEvents)
				{
					QueueEvents.Add(new KeyValuePair<string,string>(uri, urlEncodedData));
				}
			}
			else
			{	
				// Logging is read when the task runs, not when Send is called.
				Task.Run(() => { // Fire and forget.
					if (Logging)
						Log.WriteLine(eLog.Verbose, "Analytics :: sending _uri={0} with json={1}", uri, json);
				Http_Get(uri, urlEncodedData); });
			}
		}

		/// <summary>
		/// Builds an engage payload of the form {"$token", "$distinct_id", "$ip" : "1",
		/// "$&lt;type&gt;" : {...}} from key, value pairs. With no connection it is dropped, not
		/// queued.
		/// </summary>
		void SendProfileObject(string _type, params string[] _paramsKeyValue)
		{
			if (!HttpUtil.CheckForInternetConnection())
			{
				Log.WriteLine(eLog.Verbose, "Analytics :: No Internet connection so bailing.");
				return;
			}

			StringBuilder stringBuilder = new StringBuilder();
			{
				stringBuilder.Append("{");
				stringBuilder.AppendFormat("\"$token\" : \"{0}\",", Token);
				stringBuilder.AppendFormat("\"$distinct_id\" : \"{0}\",", DistinctID);
				stringBuilder.AppendFormat("\"$ip\" : \"1\",");
				stringBuilder.AppendFormat("\"${0}\" : {{", _type);

				if (_paramsKeyValue.Length != 0)
				{
					for (int i = 0; i < _paramsKeyValue.Length; i += 2)
					{
						if (i != 0)
							stringBuilder.AppendFormat(",");
						if (i + 1 < _paramsKeyValue.Length)
						{
							// A value starting with '[' after trimming is written unquoted, so it
							// reaches the service as a JSON array. For example, ("tags",
							// "[\"a\",\"b\"]") gives "tags" : ["a","b"]. Every other value becomes
							// a quoted string.
							string val = _paramsKeyValue[i + 1].Trim();
							if (val.Length > 0 && val[0] == '[')
							{
								stringBuilder.AppendFormat("\"{0}\" : {1}", _paramsKeyValue[i], val);
							}
							else
							{
								stringBuilder.AppendFormat("\"{0}\" : \"{1}\"", _paramsKeyValue[i], val);
							}
						}
					}
				}

				stringBuilder.Append("}");

				stringBuilder.Append("}");
			}

			string jsonBase = stringBuilder.ToString().Replace("\0", "");

			DoSendProfile(jsonBase);
		}

		/// <summary>
		/// Works like SendProfileObject, but the operation takes a JSON array of names. For
		/// example, ProfileUnset("a", "b") gives "$unset" : ["a","b"].
		/// </summary>
		void SendProfileList(string _type, params string[] _paramsKey)
		{
			if (!HttpUtil.CheckForInternetConnection())
			{
				Log.WriteLine(eLog.Verbose, "Analytics :: No Internet connection so bailing.");
				return;
			}

			StringBuilder stringBuilder = new StringBuilder();
			{
				stringBuilder.Append("{");
				stringBuilder.AppendFormat("\"$token\" : \"{0}\",", Token);
				stringBuilder.AppendFormat("\"$distinct_id\" : \"{0}\",", DistinctID);
				stringBuilder.AppendFormat("\"$ip\" : \"1\",");
				stringBuilder.AppendFormat("\"${0}\" : [", _type);

				if (_paramsKey.Length != 0)
				{
					for (int i = 0; i < _paramsKey.Length; i++)
					{
						if (i != 0)
							stringBuilder.AppendFormat(",");
						stringBuilder.AppendFormat("\"{0}\"", _paramsKey[i]);
					}
				}

				stringBuilder.Append("]");
				stringBuilder.Append("}");
			}

			string jsonBase = stringBuilder.ToString().Replace("\0", "");
			
			DoSendProfile(jsonBase);
		}

		/// <summary>
		/// Holds the payload in QueueProfile while no DistinctID is set. Otherwise it sends the
		/// payload to the engage endpoint on the thread pool.
		/// </summary>
		void DoSendProfile(string _json)
		{
			byte[] byteArray = Encoding.UTF8.GetBytes(_json);
			string base64 = WebUtility.UrlEncode(Convert.ToBase64String(byteArray));
			string uri = "https://api.mixpanel.com/engage";

			if (string.IsNullOrEmpty(DistinctID))
			{
				lock (QueueProfile)
				{
					QueueProfile.Add(new KeyValuePair<string, string>(uri, base64));
				}
			}
			else
			{				
				Task.Run(() => {
						if (Logging)
									Log.WriteLine(eLog.Verbose, "Analytics :: sending profile _event={0} with args={1}", uri, _json);
						Http_Get(uri, base64); });
			}
		}

		#region Profile Calls
		/**
		 * mixpanel.people.set(props)
		 *
		 * Set properties on a user record.
		 *
		 * ### Usage:
		 *
		 *     mixpanel.people.set('gender', 'm');
		 *
		 *     // or set multiple properties at once
		 *     mixpanel.people.set({
		 *         'Company': 'Acme',
		 *         'Plan': 'Premium',
		 *         'Upgrade date': new Date()
		 *     });
		 *     // properties can be strings, integers or dates
		 *
		 * @param {Object|String} prop If a string, this is the name of the property. If an object, this is a
		 *     dictionary of properties to set.
		 * @param {*} [to] A value to set on the given property name
		 * @param {Function} [callback] If provided, the callback will be called when the server responds
		 */
		public void ProfileSet(params string[] _paramsKeyValue)
		{
			SendProfileObject("set", _paramsKeyValue);
		}

		/**
		 * mixpanel.people.set_once(prop, to, callback)
		 *
		 * Set properties on a user record, only if they do not yet exist.
		 * This will not overwrite previous people property values, unlike
		 * people.set().
		 *
		 * ### Usage:
		 *
		 *     mixpanel.people.set_once('First Login Date', new Date());
		 *
		 *     // or set multiple properties at once
		 *     mixpanel.people.set_once({
		 *         'First Login Date': new Date(),
		 *         'Starting Plan': 'Premium'
		 *     });
		 *
		 *     // properties can be strings, integers or dates
		 *
		 * @param {Object|String} prop If a string, this is the name of the property. If an object, this is a
		 *     dictionary of properties to set.
		 * @param {*} [to] A value to set on the given property name
		 * @param {Function} [callback] If provided, the callback will be called after tracking the event.
		 */

		public void ProfileSetOnce(params string[] _paramsKeyValue)
		{
			SendProfileObject("set_once", _paramsKeyValue);
		}


		/**
		 * mixpanel.people.increment(prop, to, callback)
		 *
		 * Increment/decrement numeric people analytics properties.
		 *
		 * ### Usage:
		 *
		 *     mixpanel.people.increment('page_views', 1);
		 *
		 *     // or, for convenience, if you're just incrementing a counter by
		 *     // 1, you can simply do
		 *     mixpanel.people.increment('page_views');
		 *
		 *     // to decrement a counter, pass a negative number
		 *     mixpanel.people.increment('credits_left', -1);
		 *
		 *     // like mixpanel.people.set(), you can increment multiple
		 *     // properties at once:
		 *     mixpanel.people.increment({
		 *         counter1: 1,
		 *         counter2: 6
		 *     });
		 *
		 * @param {Object|String} prop If a string, this is the name of the property. If an object, this is a
		 *     dictionary of properties to increment
		 * @param {Number} [by=1] Amount to increment the given property
		 */

		public void ProfileAdd(params string[] _paramsKeyValue)
		{
			SendProfileObject("add", _paramsKeyValue);
		}
		/**
		 * mixpanel.people.append(list_name, value[, callback])
		 *
		 * Append a value to a list-valued people analytics property.
		 *
		 * ### Usage:
		 *
		 *     // append a value to a list, creating it if needed
		 *     mixpanel.people.append('pages_visited', 'homepage');
		 *
		 *     // like mixpanel.people.set(), you can append multiple
		 *     // properties at once:
		 *     mixpanel.people.append({
		 *         list1: 'bob',
		 *         list2: 123
		 *     });
		 *
		 * @param {Object|String} list_name If a string, this is the name of the property. If an object, this is a
		 *     dictionary of properties to append
		 * @param {Object} [value] value to append
		 */
		public void ProfileAppend(params string[] _paramsKeyValue)
		{
			SendProfileObject("append", _paramsKeyValue);
		}

		/**
		 * mixpanel.people.union(list_name, values[, callback])
		 *
		 * Merge a given list with a list-valued people analytics property,
		 * excluding duplicate values.
		 *
		 * ### Usage:
		 *
		 *     // merge a value to a list, creating it if needed
		 *     mixpanel.people.union('pages_visited', 'homepage');
		 *
		 *     // merge multiple values to a list, creating it if needed
		 *     mixpanel.people.union('pages_visited', ['homepage', 'news_feed']);
		 *
		 *     // like mixpanel.people.append(), you can append multiple
		 *     // properties at once:
		 *     mixpanel.people.union({
		 *         list1: 'bob',
		 *         list2: [123, 456]
		 *     });
		 *
		 * @param {Object|String} list_name If a string, this is the name of the property. If an object, this is a
		 *     dictionary of properties to union
		 * @param {Object|Array} [values] Value / values to merge with the given property
		 */

		public void ProfileUnion(params string[] _paramsKeyValue)
		{
			SendProfileObject("union", _paramsKeyValue);
		}

		/**
		 * mixpanel.people.remove(list_name, value[, callback])
		 *
		 * Remove a value from a list-valued people analytics property.
		 *
		 * ### Usage:
		 *
		 *     mixpanel.people.remove('School', 'UCB');
		 *
		 * @param {String} list_name name of the property
		 * @param {Object} [value] value to remove
		 */
		public void ProfileRemove(params string[] _paramsKeyValue)
		{
			SendProfileObject("remove", _paramsKeyValue);
		}

		/**
		 * mixpanel.people.unset(prop[, callback])
		 *
		 * Unset properties on a user record (permanently removes the properties and their values from a profile).
		 *
		 * ### Usage:
		 *
		 *     mixpanel.people.unset('gender');
		 *
		 *     // or unset multiple properties at once
		 *     mixpanel.people.unset(['gender', 'Company']);
		 *
		 * @param {Array|String} prop If a string, this is the name of the property. If an array, this is a
		 *     list of property names.
		 */
		public void ProfileUnset(params string[] _paramsKey)
		{
			SendProfileList("unset", _paramsKey);
		}

		/**
		 * mixpanel.people.delete_user()
		 *
		 * Delete a user permanently.
		 *
		 * ### Usage:
		 *     mixpanel.people.delete_user();
		 */
		public void ProfileDelete()
		{
			// With no arguments the operation object is empty: "$delete" : {}.
			SendProfileObject("delete");
		}
		#endregion
	}
}
