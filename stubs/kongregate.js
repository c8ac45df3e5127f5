// Stand-in for the portal page's script, which is not rebuilt here: sign-in, billing and chat
// are not. It holds only the members that the script in WireAPI and ConnectAPI calls. The
// global portal holds the page's state: the player, what the page has shown, the statistics,
// the owned items, and whether billing pays (only a test's own call sets it).
var portal = {
	player: {id: 0, username: 'Guest', token: ''},
	shown: [],
	stats: {},
	items: [],
	paid: false,
	listeners: [],
	// Another player's chat message.
	say: function (username, message) {
		for (var i = 0; i < portal.listeners.length; i++)
			portal.listeners[i](kongregate.chat, {data: {username: username, message: message}});
	}
};

// What the portal would show: its name and the JSON of its arguments.
function show(name, args) {
	var line = name + ' ' + JSON.stringify(Array.prototype.slice.call(args));
	portal.shown.push(line);
	console.log(line);
}

var kongregateUnitySupport = {
	initAPI: function (objectName, callbackName) {
		unity.SendMessage(objectName, callbackName, portal.player.id + '|' + portal.player.username + '|' + portal.player.token);
	},
	getUnityObject: function () { return unity; }
};

var kongregate = {
	services: {
		getUserId: function () { return portal.player.id; },
		getUsername: function () { return portal.player.username; },
		isGuest: function () { return portal.player.id == 0; },
		getGameAuthToken: function () { return portal.player.token; },
		showRegistrationBox: function () { show('showRegistrationBox', arguments); },
		showSignInBox: function () { show('showSignInBox', arguments); },
		showFeedPostBox: function () { show('showFeedPostBox', arguments); },
		showShoutBox: function () { show('showShoutBox', arguments); }
	},
	stats: {
		submit: function (name, value) { portal.stats[name] = value; }
	},
	chat: {
		showTab: function () { show('showTab', arguments); },
		closeTab: function () { show('closeTab', arguments); },
		displayCanvasText: function () { show('displayCanvasText', arguments); },
		displayMessage: function () { show('displayMessage', arguments); },
		addEventListener: function (type, listener) { portal.listeners.push(listener); }
	},
	mtx: {
		showKredPurchaseDialog: function () { show('showKredPurchaseDialog', arguments); },
		// Unpaid unless portal.paid; then each identifier becomes a new owned instance.
		purchaseItems: function (items, callback) {
			if (!portal.paid)
				return callback({success: false});
			for (var i = 0; i < items.length; i++)
				portal.items.push({id: portal.items.length + 1, identifier: items[i], data: '', remaining_uses: 1});
			callback({success: true});
		},
		requestUserItemList: function (username, callback) {
			callback({success: true, data: portal.items});
		},
		// The id comes as a one-element array, which String turns into the id itself.
		useItemInstance: function (id, callback) {
			for (var i = 0; i < portal.items.length; i++) {
				var item = portal.items[i];
				if (String(item.id) == String(id) && item.remaining_uses > 0) {
					item.remaining_uses--;
					return callback({success: true});
				}
			}
			callback({success: false});
		}
	}
};
