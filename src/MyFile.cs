/*
 * Decides whether to show an interstitial ad at a given point in the game by matching text-defined
 * rules against the platform, the key point and elapsed times. GetInterstitialsFromServer starts
 * from the bundled "interstitials" resource, replaces it with an HTTP response when one arrives,
 * and passes the text to LoadConditionList. LoadConditionList parses each line into an
 * InterstitialCondition and keeps only those for the current platform. Awake must run first,
 * because it fills the static session, last-session and first-install times that showInterstitial
 * compares against. showInterstitial then walks the rules in order and respects a flood-protection
 * gap stored in PlayerPrefs.
 */
using UnityEngine;
using System.Collections.Generic;

public class HTTPRequest
{
    /// <summary>
    /// Shared by every call: it is set from the first response's Set-Cookie header and sent with
    /// each later request.
    /// </summary>
    private static string cookie = null;
    
	/// <summary>
	/// Does a blocking GET and returns the body text, or null when any step throws, such as a
	/// timeout, an error status or a network failure.
	/// </summary>
	public static string getResponse(string url){
		try{
            System.Net.HttpWebRequest webr = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            // The timeout is in milliseconds, so this is 20 seconds.
            webr.Timeout = 20000;

            if(!string.IsNullOrEmpty(cookie))
            {
                webr.Headers.Add("Cookie: "+cookie);
            }

			using System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)webr.GetResponse();
            // The cookie is captured only while none is held, so later Set-Cookie headers never
            // replace it.
            if(string.IsNullOrEmpty(cookie))
            {
                cookie = resp.GetResponseHeader("Set-Cookie");
            }
			using System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream());
			string res = sr.ReadToEnd();
			sr.Close();
			resp.Close();
			return res;
		}
		catch(System.Exception){
		}
		return null;
	}
}
public class InAppProduct{
	public int id;
	public string name_id;
	public string name_literal;
	public string desc_literal;
	public string price;
	public string icon;
	public bool permanent;
	/// <summary>
	/// Copies each argument into the matching field in order; the price is kept as text.
	/// </summary>
	public InAppProduct(int i, string nid, string n, string d, string p, string ic, bool per){
		this.id = i;
		this.name_id = nid;
		this.name_literal = n;
		this.desc_literal = d;
		this.price = p;
		this.icon = ic;
		this.permanent = per;
	}
}
public class InterstialManager : MonoBehaviour{

	/// <summary>
	/// Enum.Parse in the rule text accepts either the name or its number, so "GooglePlay" and "1"
	/// mean the same platform.
	/// </summary>
	public enum Platform : int{
		Any = 0,
		GooglePlay = 1, 
		iOS = 2, 
		Amazon = 3, 
		WindowsPhone = 4
	}
	
	public enum KeyPoint : int{
		Any = 0,
		PostGame = 1,
		PreGame = 2,
		GameDeadPoint = 3,
		PostLoadScreen = 4,
		InterNavigationScreen = 5,
		PauseScreenExitGame = 6,
		PauseScreenWait = 7,
		PauseScreenContinue = 8,
		IncentivedCriticGamePoint = 9,
		IncentivedPreGameLost = 10,
		IncentivedPreGame = 11,
		IncentivedPrePurchase = 12,
		IncentivedWaitPoint = 13
	}
	
	/// <summary>
	/// TrueAndNoShow means the rule matched but its frequency pattern skipped this occurrence; a
	/// blocking rule still stops the search on it.
	/// </summary>
	public enum ConditionResult : int{
		TrueAndShow = 0,
		TrueAndNoShow = 1,
		False = 2
	}
	
	/// <summary>
	/// One parsed rule line; its time bounds are in minutes, matching how showInterstitial measures
	/// elapsed time.
	/// </summary>
	public class InterstitialCondition {
		
		public int id;
		public Platform platform;
		public KeyPoint key_point;
		public int minTimeSinceFirstInstall;
		public int maxTimeSinceFirstInstall;
		public int minTimeSinceSessionStart;
		public int maxTimeSinceSessionStart;
		public int minTimeSinceLastSession;
		public int maxTimeSinceLastSession;
		public string frecuency;
		public string[] networks;
		public string[] zoneIDs;
		public bool blocking;
		
		/// <summary>
		/// ocurrences indexes the frecuency pattern, and current_network rotates through networks
		/// on each show.
		/// </summary>
		int ocurrences;
		int current_network;
		
		/// <summary>
		/// Expects at least 13 comma-separated fields: id, platform, key point, six min/max bounds,
		/// frequency pattern, networks, zone IDs and a blocking flag. A blank min becomes 0 and a
		/// blank max becomes 10000000, leaving that side open. Extra fields are ignored, and bad
		/// numbers or enum text throw.
		/// </summary>
		public static InterstitialCondition Parse(string data){
			
			string[] fields = data.Split(",".ToCharArray());
			if(fields.Length < 13)
				throw new System.FormatException("Interstitial condition has " + fields.Length + " fields, expected 13");
			
			InterstitialCondition new_ic = new InterstitialCondition();
			new_ic.id = int.Parse(fields[0]);
			new_ic.platform = (Platform)System.Enum.Parse(typeof(Platform),fields[1]);
			new_ic.key_point = (KeyPoint)System.Enum.Parse(typeof(KeyPoint), fields[2]);
			if(fields[3] == string.Empty)
				new_ic.minTimeSinceFirstInstall = 0;
			else
				new_ic.minTimeSinceFirstInstall = int.Parse(fields[3]);
				
			if(fields[4] == string.Empty)
				new_ic.maxTimeSinceFirstInstall = 10000000;
			else
				new_ic.maxTimeSinceFirstInstall = int.Parse(fields[4]);
			
			if(fields[5] == string.Empty)
				new_ic.minTimeSinceSessionStart = 0;
			else
				new_ic.minTimeSinceSessionStart = int.Parse(fields[5]);
				
			if(fields[6] == string.Empty)
				new_ic.maxTimeSinceSessionStart = 10000000;
			else
				new_ic.maxTimeSinceSessionStart = int.Parse(fields[6]);
			
			if(fields[7] == string.Empty)
				new_ic.minTimeSinceLastSession = 0;
			else
				new_ic.minTimeSinceLastSession = int.Parse(fields[7]);
				
			if(fields[8] == string.Empty)
				new_ic.maxTimeSinceLastSession = 10000000;
			else
				new_ic.maxTimeSinceLastSession = int.Parse(fields[8]);
				
			new_ic.frecuency = fields[9];
			// networks and zoneIDs are '|'-separated and paired by position, so "admob|unityads"
			// with "a|b" pairs admob with a.
			new_ic.networks = fields[10].Split("|".ToCharArray());
			new_ic.zoneIDs = fields[11].Split("|".ToCharArray());
			// Any value starting with an uppercase Y marks the rule as blocking.
			new_ic.blocking = fields[12].StartsWith("Y");
			
			return new_ic;
		}
		
		/// <summary>
		/// All five checks must pass, with inclusive bounds; otherwise the result is False and the
		/// counter does not move.
		/// </summary>
		public ConditionResult checkCondition(Platform p, KeyPoint k, int timeSinceFirstInstall, int timeSinceSessionStart, int timeSinceLastSession)
		{
			if((this.platform == p)||(this.platform == Platform.Any))
				if((this.key_point == k)||(this.key_point == KeyPoint.Any))
					if((timeSinceFirstInstall >= this.minTimeSinceFirstInstall)&&(timeSinceFirstInstall <= this.maxTimeSinceFirstInstall))
						if((timeSinceSessionStart >= this.minTimeSinceSessionStart)&&(timeSinceSessionStart <= this.maxTimeSinceSessionStart))
							if((timeSinceLastSession >= this.minTimeSinceLastSession)&&(timeSinceLastSession <= this.maxTimeSinceLastSession))
							{
								if(frecuency.Length > 0)
								{
									// Wrapping makes the pattern repeat. With "NNY", the first two
									// matches give TrueAndNoShow, the third gives TrueAndShow, and
									// then the pattern starts over.
									ocurrences = ocurrences % frecuency.Length;
									if(frecuency.Substring(ocurrences, 1) == "Y")
									{
										ocurrences++;
										return ConditionResult.TrueAndShow;
									}
									else
									{
										ocurrences++;
										return ConditionResult.TrueAndNoShow;
									}
								}
								// An empty pattern matches but never shows.
								return ConditionResult.TrueAndNoShow;
							}
								
			return ConditionResult.False;
		}
		
		/// <summary>
		/// Sets up only the admob entries, and does nothing when the two lists differ in length.
		/// </summary>
		public void initAds(){
			if(zoneIDs.Length == networks.Length)
			{
				for(int i=0; i<networks.Length; i++)
				{
					if(networks[i] == "admob")
					{
						Banners.setupInterstitial(zoneIDs[i]);
					}
					else if(networks[i] == "unityads")
					{
					}
				}
			}
		}
		
		/// <summary>
		/// Shows on the network at current_network, then advances modulo the count, so
		/// "admob|unityads" alternates between the two networks.
		/// </summary>
		public void show(){
			if(zoneIDs.Length == networks.Length)
			{
				Debug.Log("showInterstitial "+key_point.ToString()+" "+networks[current_network]);
				if(networks[current_network] == "admob")
				{
					Banners.showInterstitial(zoneIDs[current_network]);
				}
				else if(networks[current_network] == "unityads")
				{
					// Unity ads placements get the "interstitial_" prefix on the zone ID.
					AdVideoManager.ShowInterstitialVideo("interstitial_"+zoneIDs[current_network]);
				}
				
				current_network++;
				current_network = current_network % networks.Length;
			}
		}
	}
	
	/// <summary>
	/// The value is in seconds and is compared against the last shown time in isFloodProtected.
	/// </summary>
	public static int FLOOD_PROTECTION = 30; //minimum time lapse between interstitials
	public static InterstialManager Instance;
	/// <summary>
	/// Stays null until LoadConditionList runs; until then showInterstitial returns false.
	/// </summary>
	private static List<InterstitialCondition> conditionsList;
	
	private static System.DateTime session_start_time;
	private static int time_since_last_session;
	private static System.DateTime install_start_time;
	private static Platform current_platform;
		
    /// <summary>
    /// Only the first instance stays alive across scene loads; later duplicates destroy their own
    /// GameObject before touching any state.
    /// </summary>
    private void Awake()
    {
        if (Instance != null)
		{
            Destroy(this.gameObject);
			return;
		}

        Instance = this;
        DontDestroyOnLoad(this.gameObject);
        
        Banners.inicializar();
        
        session_start_time = System.DateTime.Now;
        
        string last_session_time = PlayerPrefs.GetString("last_session_start", string.Empty);
        
        if(last_session_time == string.Empty)
   		{
   			time_since_last_session = 0;
   		}
   		else
   		{
            System.DateTime lst = System.DateTime.Parse(last_session_time);
   		    // Gives whole minutes since the stored previous start: a stored 10:00 and a current
   		    // 11:30 give 90. The new start is saved right after, so the next session measures from
   		    // this one.
   		    time_since_last_session = (int)(System.DateTime.Now - lst).TotalMinutes;
   		}
   		PlayerPrefs.SetString("last_session_start", System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
        
        string first_install_time = PlayerPrefs.GetString("first_install_time", string.Empty);
        if(first_install_time == string.Empty)
   		{
   			install_start_time = System.DateTime.Now;
   			PlayerPrefs.SetString("first_install_time", install_start_time.ToString("yyyy/MM/dd HH:mm:ss"));
   		}
   		else
   		{
   		    install_start_time = System.DateTime.Parse(first_install_time);
   		}
   		
   		// Fixed to GooglePlay; LoadConditionList filters rules by this value.
   		current_platform = Platform.GooglePlay;
    }
    
    /// <summary>
    /// Returns true while fewer than FLOOD_PROTECTION seconds have passed since the last shown ad:
    /// 20 s ago gives true, 30 s ago gives false. With no stored time, the game is not protected.
    /// </summary>
    public static bool isFloodProtected(){
        
        string lis = PlayerPrefs.GetString("last_interstitial_time", string.Empty);
        
        if(!string.IsNullOrEmpty(lis)) {
            System.DateTime last_interstitial_time = System.DateTime.Parse(lis);
            int floodtime = (int)(System.DateTime.Now - last_interstitial_time).TotalSeconds;
            
            if(floodtime >= FLOOD_PROTECTION) {
                return false;
            }
            else {
                return true;
            }
        }
        return false;
    }
    
    /// <summary>
    /// Rule order decides the outcome. The first TrueAndShow records the time, shows the ad and
    /// returns true. A blocking rule that matched without showing returns false and hides all later
    /// rules, while non-blocking ones let the search continue.
    /// </summary>
    public static bool showInterstitial(KeyPoint keyp){
		int timeSinceSessionStart = (int)(System.DateTime.Now - session_start_time).TotalMinutes;
		
		int timeSinceFirstInstall = (int)(System.DateTime.Now - install_start_time).TotalMinutes;
		
    	if(isFloodProtected())
    		return false;
    	
    	if(conditionsList == null)
    		return false;
    	
    	foreach(InterstitialCondition ic in conditionsList)
    	{
    		ConditionResult cr = ic.checkCondition(current_platform ,keyp, timeSinceFirstInstall, timeSinceSessionStart, time_since_last_session);
    		if(cr == ConditionResult.TrueAndShow)
    		{
                // Saved in the default DateTime text form, which isFloodProtected reads back with
                // DateTime.Parse.
                PlayerPrefs.SetString("last_interstitial_time", System.DateTime.Now.ToString());
				ic.show();
    			return true;
    		}
    		else if(ic.blocking){
    			if((cr == ConditionResult.TrueAndNoShow)||(cr == ConditionResult.TrueAndShow))
    				return false;
    		}
    	}
    	return false;
    }
    
    /// <summary>
    /// Replaces any earlier list. Empty lines and lines starting with '#' are skipped, and a line
    /// that fails to parse is logged and dropped. Rules for another platform are dropped before
    /// initAds runs, so only kept rules set up ads.
    /// </summary>
    public static void LoadConditionList(string data){
    	conditionsList = new List<InterstitialCondition>();
    	string[] conditions = data.Split("\n".ToCharArray());
    	for(int i=0; i<conditions.Length; i++)
    	{
    		if((conditions[i] != string.Empty)&&(!conditions[i].StartsWith("#")))
    		{
    			InterstitialCondition c;
    			try
    			{
    				c = InterstitialCondition.Parse(conditions[i]);
    			}
    			catch(System.Exception e)
    			{
    				Debug.Log(e.Message);
    				continue;
    			}
    			if((c.platform == Platform.Any)||(c.platform == current_platform))
    			{
    				c.initAds();
    				conditionsList.Add(c);
    			}
    		}
    	}
    }
    
    /// <summary>
    /// Starts from the bundled resource text, or empty if the resource is missing. A non-empty HTTP
    /// response replaces it, while a null or empty one throws into the catch and keeps the
    /// fallback. The request blocks the caller.
    /// </summary>
    public static void GetInterstitialsFromServer(){
    	string r = string.Empty;
		TextAsset txtAsset=Resources.Load("interstitials") as TextAsset;
		if(txtAsset != null)
		{
			r = txtAsset.text;
		}
		
		 try{
            string url = "http://cloudsave.example/get_interstitials.php?g=strikersoccerlondon";
	        string response = HTTPRequest.getResponse(url);
            if(string.IsNullOrEmpty(response))
                throw new System.ArgumentException();
            r = response;

        }catch(System.Exception e){
            Debug.Log(e.Message);
        }
    	
    	LoadConditionList(r);
    }
}
