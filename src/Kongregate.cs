/*
 * Bridges the game and the Kongregate page script, sending calls out through
 * Application.ExternalEval and getting replies back as Unity SendMessage calls on a GameObject. A
 * lazily created singleton component, kept across scene loads, defines page functions in Start and
 * asks the page to initialize. The init reply fills the user fields and sets isInitialized, after
 * which the static methods build script call strings with escaped string arguments and evaluate
 * them. The list, purchase and use item requests share one isProcessing flag and keep one
 * UnityEvent listener each. Page replies arrive by method name, are parsed, clear the flag and
 * fire the matching event, while every step appends to a text log read through GetLog.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace SuperApi
{
    public class Kongregate : MonoBehaviour
    {
        /// <summary>
        /// Must match the object name written into the wired sendMessage script, which names
        /// 'Kongregate' directly; renaming only this constant would send page replies to an object
        /// that does not exist.
        /// </summary>
        const string KONGREGATE_OBJECT_NAME = "Kongregate";

        // ---------------- Events -----------------
        private OnPurchaseItemResultEvent onPurchaseItemResultEvent;
        /// <summary>
        /// Each event holds one listener at a time, because the request methods remove earlier
        /// listeners before adding the new one, so a second caller replaces the first.
        /// </summary>
        private OnGetPurchasedItemsResultEvent onGetPurchasedItemsResultEvent;
        private OnUseItemInstanceResultEvent onUseItemInstanceResultEvent;
        /// <summary>
        /// Created only by AddMessageReceivedListener, which is also the only place that evaluates
        /// addMessageListener, so chat replies cannot reach OnPlayerMessageReceived before this
        /// exists.
        /// </summary>
        private OnPlayerMessageReceivedEvent onPlayerMessageReceivedEvent;

        // ---------------- Assets ------------------
        public string latestLog = "";

        // ---------------- Storage ------------------
        private ItemInstance[] purchasedItems;

        // ---------------- Properties / Flags ------------------
        bool isInitialized = false;

        /// <summary>
        /// These keep their defaults until OnKongregateAPIInit fills them from the page's
        /// '|'-separated reply.
        /// </summary>
        string userId = "";
        string userName = "";
        string gameAuthToken = "";
        bool isGuest = false;
        /// <summary>
        /// Set when an item request starts and cleared only by SetUserItems, OnPurchaseItemsResult
        /// or OnUseItemResult, or by InvokeFunction when it drops the request. While it is set, item
        /// calls are silently dropped. If a sent request never calls back, it stays set.
        /// </summary>
        bool isProcessing = false;
        /// <summary>
        /// Reset by RequestUserItemList and set by SetUserItems, so GetPurchasedItems returns an
        /// empty array while a list request is pending rather than the previous list.
        /// </summary>
        bool getPurchasedItemsReturned = false;

        public static string GetLog()
        {
            // Reading through Instance creates the Kongregate object if none exists, so even a log
            // read starts the API setup.
            return SuperApi.Kongregate.Instance.latestLog;
        }

        /// <summary>
        /// Appends without any limit; only ClearLog empties the text.
        /// </summary>
        static void Logging(string logString) {
                SuperApi.Kongregate.Instance.latestLog += logString + "\n";
        }

        public void InstanceLogging(object logString)
        {
            SuperApi.Kongregate.Instance.latestLog += logString + "\n";
        }

        public static void ClearLog()
        {
            SuperApi.Kongregate.Instance.latestLog = "";
        }

        public static void Initialize()
        {
            // Does the same as the Instance getter; calling it early only makes the object exist,
            // and Unity later runs Start, which wires and connects the API.
            if (instance == null)
            {
                // Adding the component through the GameObject constructor runs Awake at once,
                // which already sets instance; this assignment stores the same component.
                instance = new GameObject(KONGREGATE_OBJECT_NAME, typeof(Kongregate)).GetComponent<Kongregate>();
                // Given a component, DontDestroyOnLoad keeps its whole GameObject, so the object
                // and its state survive scene changes.
                DontDestroyOnLoad(instance);
            }
        }

        #region Properties

        static Kongregate instance;

        // ---------------- Properties ------------------

        public static bool IsInitialized()
        {
            return SuperApi.Kongregate.Instance.isInitialized;
        }

        public static string GetUserId()
        {
            return SuperApi.Kongregate.Instance.userId;
        }

        public static string GetUserName()
        {
            return SuperApi.Kongregate.Instance.userName;
        }

        public static string GetGameAuthToken()
        {
            return SuperApi.Kongregate.Instance.gameAuthToken;
        }

        public static bool IsGuest()
        {
            return SuperApi.Kongregate.Instance.isGuest;
        }

        //IMPORTANT: You MUST call the Kongregate.RequestUserItemList(callback) method and wait for it to return before calling 
        //  this method to get updated information on the user's currently owned items.
        public static ItemInstance[] GetPurchasedItems()
        {
            SuperApi.Kongregate kongregateObj = SuperApi.Kongregate.Instance;
            // Yields a new empty array rather than null, so callers can loop over the result
            // without a null check.
            if (!kongregateObj.getPurchasedItemsReturned) {
                return new ItemInstance[0];
            }
            else
                return kongregateObj.purchasedItems;
        }

        // This is a singleton property to access the Kongregate instance.
        public static Kongregate Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new GameObject(KONGREGATE_OBJECT_NAME, typeof(Kongregate)).GetComponent<Kongregate>();
                    DontDestroyOnLoad(instance);
                }

                return instance;
            }
        }

        #endregion

        #region Mono Methods

        void Awake()
        {
            // Runs for any Kongregate component, including one placed in a scene, and makes the
            // latest awakened one the object all static calls use.
            instance = this;
        }

        void Start()
        {
            // WireAPI must come first, because once the init reply sets isInitialized,
            // InvokeFunction calls page functions by name that only WireAPI defines.
            WireAPI();
            ConnectAPI();
        }

        #endregion

        #region Wiring and Connecting

        /// <summary>
        /// Defines the global page functions that InvokeFunction calls by name. onUserItems joins
        /// the fields with ':' and the items with ',', and URI-encodes the identifier and data so
        /// that neither character can appear inside them. SetUserItems splits and decodes them.
        /// </summary>
        void WireAPI()
        {
            // The script defines each page function as a global, so a later evaluated string such
            // as closeTab() can call it by name; every reply goes through the script's
            // sendMessage, which passes one string to a named method on the object.
            Logging("Wiring Kongregate API.");

            // WIRE FUNCTIONS TO CALL FROM C#
            Application.ExternalEval(@"
			// Client Functions
			function getUserId(){return kongregate.services.getUserId();}
			function getUsername(){return kongregate.services.getUsername();}
			function isGuest(){return kongregate.services.isGuest();}
			function getGameAuthToken(){return kongregate.services.getGameAuthToken();}
			function showRegistrationBox(){kongregate.services.showRegistrationBox();}
			function showSignInBox(){kongregate.services.showSignInBox()}
			function showTab(name, description, size){kongregate.chat.showTab(name, description, size);}
			function closeTab(){kongregate.chat.closeTab();}
			function displayCanvasText(){var position = {x:0,y:0};var options = {font:'Verdana',size:12,color:0x7FB7FF};kongregate.chat.displayCanvasText('Text', 'Testing123', position, options);}
			function displayMessage(message, name){kongregate.chat.displayMessage(message, name);}
			function reloadKreds(mode){kongregate.mtx.showKredPurchaseDialog(mode);}
			function showFeedPostBox(feedMessage){kongregate.services.showFeedPostBox(feedMessage);}
			function showFeedPostBoxCustom(customContent){kongregate.services.showFeedPostBox(customContent);}
			function addMessageListener(){sendMessage('InstanceLogging', 'addMessageListener'); kongregate.chat.addEventListener('message', onPlayerMessage); sendMessage('InstanceLogging', 'Added Message Listener');}
			function showShoutBox(shoutMessage){kongregate.services.showShoutBox(shoutMessage);}
			function submitStatistic(name, value){kongregate.stats.submit(name, value);}
			function purchaseItems(items){kongregate.mtx.purchaseItems(items, onPurchaseResult);}
			function useItemInstance(item){kongregate.mtx.useItemInstance(item, onUseResult);}
			function getUserItems(){sendMessage('InstanceLogging', 'Getting User Items');kongregate.mtx.requestUserItemList(null, onUserItems);}
			function onUserItems(result){if (result.success){var items = '';for (var i = 0; i < result.data.length; i++){items += result.data[i].id;items += ':';items += encodeURIComponent(result.data[i].identifier);items += ':';items += encodeURIComponent(result.data[i].data);items += ':';items += result.data[i].remaining_uses;if (i < result.data.length - 1)items += ',';}sendMessage('SetUserItems', items);}}
			function onPurchaseResult(result){if (result.success){sendMessage('OnPurchaseItemsResult', 'true');}else{sendMessage('OnPurchaseItemsResult', 'false');}}
			function onUseResult(result){if (result.success){sendMessage('OnUseItemResult', 'true');}else{sendMessage('OnUseItemResult', 'false');}}
			function onPlayerMessage(fbinstance, event){console.log(fbinstance);console.log(event); sendMessage('OnPlayerMessageReceived', JSON.stringify(event));}
			function onTabShown(event){sendMessage('InstanceLogging', 'onTabShown');}
				function sendMessage(methodName, message){kongregateUnitySupport.getUnityObject().SendMessage('Kongregate', methodName, message);}
			");




            Logging("Kongregate API wired.");
		}

		void ConnectAPI()
		{
			// If the page has no kongregateUnitySupport the script does nothing, no init reply
			// comes, isInitialized stays false and every later InvokeFunction call is dropped.
			Logging("Attempting to initialize to Kongregate API.");

            // INITIALIZE THE KONGREGATE API
		    Application.ExternalEval(@"
			if(typeof(kongregateUnitySupport) != 'undefined')
			{
  				kongregateUnitySupport.initAPI('" + KONGREGATE_OBJECT_NAME + @"', 'OnKongregateAPIInit');
  			};
			");

            Logging("Awaiting for Kongregate API callback.");
		}
#endregion

		#region General Functions

        /// <summary>
        /// Prepares text for a single-quoted script literal: backslashes are doubled first so the
        /// escapes added afterwards are not doubled again, then quotes and line breaks are escaped,
        /// so it's becomes it\'s. Null and empty input both give an empty string.
        /// </summary>
        static string EscapeForScript(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Evaluates the call without sending any value back to the game.
        /// </summary>
        void InvokeFunction(string functionName)
        {
            InvokeFunction(functionName, null);
        }
        /// <summary>
        /// Drops the call when the API is not initialized, with no queueing, so any request made
        /// before OnKongregateAPIInit is lost; nothing is then pending, so isProcessing is cleared.
        /// With a callback name, the script result is turned into a string and sent back to that
        /// method.
        /// </summary>
        void InvokeFunction(string functionName, string callbackFunctionName)
        {
			if (isInitialized)
            {
                Logging("Invoking: " + functionName);
                
                if (string.IsNullOrEmpty(callbackFunctionName))
                {
                    Application.ExternalEval(functionName);
                }
                else
                {
                    // For example, InvokeFunction("getUserId()", "OnUserId") evaluates var value =
                    // getUserId(); and sends String(value) to OnUserId, so functionName must be an
                    // expression rather than a statement.
                    Application.ExternalEval(string.Format(@"
					var value = {0};
					sendMessage('{1}', String(value));
						", functionName, callbackFunctionName));
				}
            }
            else
            {
                Logging("API not available, unable to call: " + functionName);
                isProcessing = false;
            }
        }
        #endregion

        #region Client Functions

        /// <summary>
        /// The wired displayCanvasText takes no arguments and always shows the same fixed text at
        /// position 0,0.
        /// </summary>
        public static void DisplayCanvasText()
        {
            Logging("Attempting to Display Canvas Text");
            Instance.InvokeFunction("displayCanvasText()");
        }

        public static void ShowSignInBox()
        {
            Logging("Attempting to Show Sign-In Box");
            Instance.InvokeFunction("showSignInBox()");
        }

        public static void ShowRegistrationBox()
        {
            Logging("Attempting to Show Registration Box");
            Instance.InvokeFunction("showRegistrationBox()");
        }

        public static void SubmitStatistic(string statName, string statValue)
        {
            Logging(string.Format("Attempting to Submit Statistics [Name: {0}] [Value: {1}]", statName, statValue));
            // statValue goes in without quotes or escaping, so it must already be script number
            // text such as 42; only statName becomes a quoted literal.
            Instance.InvokeFunction(string.Format("submitStatistic('{0}', {1})", EscapeForScript(statName), statValue));
        }

        #endregion

        #region Kongregate Microtransaction API Methods

        /// <summary>
        /// The reply arrives later through SetUserItems, which fills purchasedItems and fires
        /// eventCallback; when another item request is pending, eventCallback is not registered at
        /// all.
        /// </summary>
        public static void RequestUserItemList(UnityAction<ItemInstance[]> eventCallback)
        {
			if (!Instance.isProcessing)
            {
                Instance.isProcessing = true;

                Logging("Attempting to Get Purchased Items");
                // Cleared before the request so that GetPurchasedItems cannot hand out the
                // previous list as if it were current.
                Instance.getPurchasedItemsReturned = false;
                // If the API is not initialized, InvokeFunction clears isProcessing again, but the
                // listener below is still registered and no reply comes.
                Instance.InvokeFunction("getUserItems()");

                if (Instance.onGetPurchasedItemsResultEvent == null)
                    Instance.onGetPurchasedItemsResultEvent = new OnGetPurchasedItemsResultEvent();
                else
                    Instance.onGetPurchasedItemsResultEvent.RemoveAllListeners();

                Instance.onGetPurchasedItemsResultEvent.AddListener(eventCallback);
            }
        }

        /// <summary>
        /// The id is sent as a one-element string array, so "42" becomes useItemInstance(['42']);
        /// the wired onUseResult replies through OnUseItemResult with true or false.
        /// </summary>
        public static void UseItemInstance(string itemInstanceId, UnityAction<bool> eventCallback)
        {
			if (!Instance.isProcessing)
            {
                Instance.isProcessing = true;

                Logging(string.Format("Attempting to Use Item Instance [{0}]", itemInstanceId));
                Instance.InvokeFunction(string.Format("useItemInstance(['{0}'])", EscapeForScript(itemInstanceId)));


                if (Instance.onUseItemInstanceResultEvent == null)
                    Instance.onUseItemInstanceResultEvent = new OnUseItemInstanceResultEvent();
                else
                    Instance.onUseItemInstanceResultEvent.RemoveAllListeners();

                Instance.onUseItemInstanceResultEvent.AddListener(eventCallback);
            }
        }
		
        /// <summary>
        /// Follows the same flow as PurchaseItems for a single id, with the listener registered
        /// before the page call is evaluated.
        /// </summary>
        public static void PurchaseItem(string itemId, UnityAction<bool> eventCallback)
        {
			if (!Instance.isProcessing)
			{
                Instance.isProcessing = true;

				Logging(string.Format("Attempting to Purchase Item [{0}]", itemId));

				if (Instance.onPurchaseItemResultEvent == null)
					Instance.onPurchaseItemResultEvent = new OnPurchaseItemResultEvent();
				else
					Instance.onPurchaseItemResultEvent.RemoveAllListeners();

				Instance.onPurchaseItemResultEvent.AddListener(eventCallback);

				Instance.InvokeFunction(string.Format("purchaseItems(['{0}'])", EscapeForScript(itemId)));
			}
        }

        /// <summary>
        /// itemList must not be null; an empty array sends purchaseItems([]).
        /// </summary>
        public static void PurchaseItems(string[] itemList, UnityAction<bool> eventCallback)
        {
			if (!Instance.isProcessing)
            {
                Instance.isProcessing = true;

                string formattedItemList = "[";
                bool isFirstItem = true;
                // Builds a script array literal, so {"a", "b'c"} becomes ['a','b\'c'].
                for (int i = 0; i < itemList.Length; i++)
                {
                    if (isFirstItem)
                        isFirstItem = false;
                    else
                        formattedItemList += ",";

                    formattedItemList += "'" + EscapeForScript(itemList[i]) + "'";
                }
                formattedItemList += "]";

                Logging(string.Format("Attempting to Purchase Items {0}", formattedItemList));

                if (Instance.onPurchaseItemResultEvent == null)
                    Instance.onPurchaseItemResultEvent = new OnPurchaseItemResultEvent();
                else
                    Instance.onPurchaseItemResultEvent.RemoveAllListeners();

                Instance.onPurchaseItemResultEvent.AddListener(eventCallback);

                Instance.InvokeFunction(string.Format("purchaseItems({0})", formattedItemList));
            }
        }

        #endregion

        #region Kongregate Chat API Methods

        /// <summary>
        /// Replaces any earlier listener. The wired onPlayerMessage hands the JSON of each chat
        /// event on to OnPlayerMessageReceived.
        /// </summary>
        public static void AddMessageReceivedListener(UnityAction<string> eventCallback)
        {
            Logging("Attempting to Add Message Received Listener");

            if (Instance.onPlayerMessageReceivedEvent == null)
                Instance.onPlayerMessageReceivedEvent = new OnPlayerMessageReceivedEvent();
            else
                Instance.onPlayerMessageReceivedEvent.RemoveAllListeners();

            Instance.onPlayerMessageReceivedEvent.AddListener(eventCallback);
            // Each call evaluates addMessageListener again, which calls the chat addEventListener
            // with onPlayerMessage once more.
            Instance.InvokeFunction("addMessageListener()");
        }

        /// <summary>
        /// The third argument is an object literal, so a canvasSize of 0.5 gives showTab('Name',
        /// 'Desc', {size:0.5}).
        /// </summary>
        public static void ShowCustomTab(string tabName, string tabDesc, double canvasSize)
        {
            Logging(string.Format("Attempting to Show Tab with [Name: " + tabName + "] [Desc: " + tabDesc + "] [Size: " + canvasSize + "]"));
            // The size is written with the invariant culture, so the script always gets a '.'
            // decimal point.
            Instance.InvokeFunction(string.Format(@"showTab('{0}', '{1}', {2})", EscapeForScript(tabName), EscapeForScript(tabDesc), "{size:" + canvasSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}"));
        }

        public static void CloseCustomTab()
        {
            Logging("Attempting to Close Tab");
            Instance.InvokeFunction("closeTab()");
        }

        public static void DisplayMessage(string message, string name)
        {
            Logging(string.Format("Attempting to Display Message [{0}] from [{1}]", message, name));
            Instance.InvokeFunction(string.Format(@"displayMessage('{0}', '{1}')", EscapeForScript(message), EscapeForScript(name)));
        }

        /// <summary>
        /// The wired reloadKreds passes its mode string straight to showKredPurchaseDialog; this
        /// method sends 'offers' and ShowMobileReloadKredsDialog sends 'mobile'.
        /// </summary>
        public static void ShowReloadKredsDialog()
        {
            Logging("Attempting to Show Reload Kreds Dialog");
            Instance.InvokeFunction("reloadKreds('offers')");
        }

        public static void ShowMobileReloadKredsDialog()
        {
            Logging("Attempting to Show Mobile Reload Kreds Dialog");
            Instance.InvokeFunction("reloadKreds('mobile')");
        }

        public static void ShowFeedPostBox(string feedMessage)
        {
            Logging(string.Format("Attempting to Show Feed Post Box with Message [{0}]", feedMessage));
            Instance.InvokeFunction(string.Format(@"showFeedPostBox('{0}')", EscapeForScript(feedMessage)));
        }

        public static void ShowFeedPostBoxWithImage(string feedMessage, string imageUri)
        {
            Logging(string.Format("Attempting to Show Feed Post Box with Message [{0}]", feedMessage));
            // The evaluated string first declares customContent with content and image_uri, then
            // passes it to showFeedPostBoxCustom, so the name in the declaration and in the call
            // must match.
            string customContent = "var customContent = { content: '" + EscapeForScript(feedMessage) + "', image_uri: '" + EscapeForScript(imageUri) + "'};";
            Instance.InvokeFunction(string.Format(@"{0}showFeedPostBoxCustom(customContent)", customContent));
        }

        public static void ShowShoutBox(string shoutMessage)
        {
            Logging(string.Format("Attempting to Show Shout Box with Message [{0}]", shoutMessage));
            Instance.InvokeFunction(string.Format(@"showShoutBox('{0}')", EscapeForScript(shoutMessage)));
        }

        #endregion

        #region Kongregate Callbacks

        /// <summary>
        /// An empty reply gives an empty array. Fewer than four ':' fields throw
        /// IndexOutOfRangeException before isProcessing is cleared. The onUserItems script sends
        /// nothing on failure, so the request then stays pending.
        /// </summary>
        public void SetUserItems(object items)
        {
            // Each entry reads id:identifier:data:uses, so 7:sword:red:3,8:shield:blue:0 gives two
            // items, the first with id 7, identifier sword, data red and 3 uses.
            string itemsText = items.ToString();
            Logging("Get Purchased Items callback received.");
            Logging("Purchased Items: " + itemsText);
            string[] itemEntries = itemsText.Length == 0 ? new string[0] : itemsText.Split(',');
            purchasedItems = new ItemInstance[itemEntries.Length];
            for (int i = 0; i < itemEntries.Length; i++)
            {
                string[] itemFields = itemEntries[i].Split(':');
                long instanceId;
                // TryParse leaves 0 when the field is not a number, so a bad id or use count
                // becomes 0 instead of throwing.
                long.TryParse(itemFields[0], out instanceId);
                // Decoding must come after both splits; decoding first would let restored ':' or
                // ',' characters break the entry apart.
                string identifier = Uri.UnescapeDataString(itemFields[1]);
                string metaData = Uri.UnescapeDataString(itemFields[2]);
                int remainingUses;
                int.TryParse(itemFields[3], out remainingUses);
                purchasedItems[i] = new ItemInstance(instanceId, identifier, metaData, remainingUses);
            }

            // Both flags change before the callback runs, so the callback can read the new list
            // through GetPurchasedItems and start another item request.
            getPurchasedItemsReturned = true;
            isProcessing = false;
            Logging("Invoking On Get Purchased Items Event Callback");
            Instance.onGetPurchasedItemsResultEvent.Invoke(purchasedItems);
        }

        public void OnPurchaseItemsResult(object result)
        {
            // The page sends the text true or false; bool.Parse ignores case and throws on
            // anything else, before isProcessing is cleared.
            bool resultBool = bool.Parse(result.ToString());
            Logging("Purchase Items callback received.");
            Logging("Success: " + resultBool.ToString());
            // Cleared before the event fires so that the listener may start another item request.
            isProcessing = false;
            Logging("Invoking On Purchase Items Result Event Callback");
            Instance.onPurchaseItemResultEvent.Invoke(resultBool);
        }

        public void OnUseItemResult(object result)
        {
            // Handles the use reply the same way as OnPurchaseItemsResult, but fires the use
            // event.
            bool resultBool = bool.Parse(result.ToString());
            Logging("Purchase Items callback received.");
            Logging("Success: " + resultBool.ToString());
            isProcessing = false;
            Logging("Invoking On Use Item Instance Result Event Callback");
            Instance.onUseItemInstanceResultEvent.Invoke(resultBool);
        }

        public void OnPlayerMessageReceived(object result)
        {
            Logging("OnPlayerMessageReceived callback received.");
            // This is the JSON.stringify text of the chat event, passed on unparsed, so listeners
            // must parse it themselves.
            string messageText = result.ToString();

            Logging("Invoking On Player Message Received Event Callback");
            Instance.onPlayerMessageReceivedEvent.Invoke(messageText);
        }

        public void OnKongregateAPIInit(string userInfo)
        {
            Logging("Kongregate API callback received.");
            // Expects at least three '|'-separated fields, the user id, name and auth token, as in
            // 123|name|token; fewer throw IndexOutOfRangeException and leave isInitialized false.
            string[] data = userInfo.Split('|');
			Instance.userId = data[0];
			Instance.userName = data[1];
			Instance.gameAuthToken = data[2];

			// A user id of 0 marks a guest; int.Parse throws on an id that is not a number, and
			// isInitialized is then not set.
			if (int.Parse(userId).Equals(0))
			{
				Instance.isGuest = true;
			}
			else
			{
				Instance.isGuest = false;
			}

			// Set last, so InvokeFunction only sends calls after the user fields are filled.
			Instance.isInitialized = true;
			Logging("Kongregate API initialized.");
		}
		#endregion
	}
}
