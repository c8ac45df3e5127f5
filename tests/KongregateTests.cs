/*
 * Tests the Kongregate API against the portal page script. World builds a fresh page and
 * Kongregate object, each test calls the C# API, and then Application.Frame delivers the page's
 * queued answers. Results are checked either through the callbacks and getters or by reading the
 * page's recorded state with Page. The engine, object list and message queue are static, so an
 * answer never arrives until the next Frame call.
 */
using System;
using System.IO;
using SuperApi;
using UnityEngine;
using Xunit;

// The engine and the page are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuperApi.Tests
{
	public class KongregateTests
	{
		/// <summary>
		/// This is the default player for World. Its id of 0 is the case where IsGuest comes back
		/// true, as checked at the end of the first test.
		/// </summary>
		const string Guest = "{id: 0, username: 'Guest', token: ''}";

		/// <summary>
		/// A fresh world: the page script reloaded with the given player, and a new Kongregate
		/// object, connected by one frame unless told not to.
		/// </summary>
		static void World(string player = Guest, bool connect = true)
		{
			// The script runs before the player assignment, because that assignment writes into
			// the portal object the script sets up.
			Application.ExternalEval(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "kongregate.js")));
			Application.ExternalEval("portal.player = " + player);
			// Find returns the newest object of this name, so page messages reach this instance
			// and not one left over from an earlier test. Awake runs here, while Start waits for
			// the next frame.
			new GameObject("Kongregate", typeof(Kongregate));
			// When connect is false, Start stays unrun, so the API has not connected; the
			// dropped-call test relies on this.
			if (connect)
				Application.Frame();
		}

		static string Page(string expression)
		{
			// Evaluate returns a JsValue, and ToString gives its script form, so a number such as
			// 42 compares as "42".
			return Application.page.Evaluate(expression).ToString();
		}

		[Fact]
		public void ConnectingReadsThePlayersAccount()
		{
			// A single frame is enough here, because World already ran it.
			World("{id: 42, username: 'Alice', token: 'secret'}");
			Assert.True(Kongregate.IsInitialized());
			Assert.Equal("42", Kongregate.GetUserId());
			Assert.Equal("Alice", Kongregate.GetUserName());
			Assert.Equal("secret", Kongregate.GetGameAuthToken());
			Assert.False(Kongregate.IsGuest());

			World();
			Assert.True(Kongregate.IsGuest());
		}

		[Fact]
		public void AChatMessageReachesTheListener()
		{
			World();
			string heard = null;
			Kongregate.AddMessageReceivedListener(message => heard = message);
			// The page's message sits in the queue until the Frame below, so heard is still null
			// at this point.
			Application.ExternalEval("portal.say('Bob', 'hello')");
			Application.Frame();
			Assert.Equal("{\"data\":{\"username\":\"Bob\",\"message\":\"hello\"}}", heard);
		}

		[Fact]
		public void TheItemListComesBack()
		{
			World();
			Application.ExternalEval("portal.items = [{id: 7, identifier: 'sword', data: 'sharp', remaining_uses: 3}, {id: 8, identifier: 'potion', data: 'hp:5,mp:2', remaining_uses: 1}]");
			ItemInstance[] items = null;
			Kongregate.RequestUserItemList(list => items = list);
			Application.Frame();

			Assert.Equal(2, items.Length);
			Assert.Equal(7, items[0].GetInstanceId());
			Assert.Equal("sword", items[0].GetIdentifier());
			Assert.Equal("sharp", items[0].GetMetadata());
			Assert.Equal(3, items[0].GetRemainingUses());
			Assert.Equal("potion", items[1].GetIdentifier());
			Assert.Equal("hp:5,mp:2", items[1].GetMetadata());
			Assert.Equal(1, items[1].GetRemainingUses());
			// GetPurchasedItems hands back the very array the callback received, not a copy.
			Assert.Same(items, Kongregate.GetPurchasedItems());
			Assert.Contains("Getting User Items\n", Kongregate.GetLog());
		}

		[Fact]
		public void NoOwnedItemsGiveAnEmptyListAndFreeTheNextRequest()
		{
			World();
			ItemInstance[] items = null;
			Kongregate.RequestUserItemList(list => items = list);
			Application.Frame();
			// When no items are owned, the callback gets an empty array, not null.
			Assert.Empty(items);

			items = null;
			// A request sent after the first one is answered goes through again.
			Kongregate.RequestUserItemList(list => items = list);
			Application.Frame();
			Assert.Empty(items);
		}

		[Fact]
		public void APageLineLandsInTheLogUntilCleared()
		{
			World();
			Application.ExternalEval("sendMessage('InstanceLogging', 'from the page')");
			Application.Frame();
			Assert.EndsWith("from the page\n", Kongregate.GetLog());

			Kongregate.ClearLog();
			Assert.Equal("", Kongregate.GetLog());
		}

		[Fact]
		public void TheSignInAndRegistrationBoxesShow()
		{
			World();
			Kongregate.ShowSignInBox();
			Kongregate.ShowRegistrationBox();
			Assert.Equal("showSignInBox []|showRegistrationBox []", Page("portal.shown.join('|')"));
		}

		[Fact]
		public void AStatisticReachesThePageWithItsNameUnchanged()
		{
			World();
			// The C# literal is it's a\b, and the doubled escapes in the script key below decode
			// to the same six characters. The name must pass both the quote and the backslash
			// through unchanged.
			Kongregate.SubmitStatistic("it's a\\b", "42");
			Assert.Equal("42", Page("portal.stats[\"it's a\\\\b\"]"));
		}

		[Fact]
		public void TheChatTabMessagesAndCanvasTextShow()
		{
			World();
			// The size 0.5 reaches the page wrapped in an object, as the expected showTab entry
			// shows.
			Kongregate.ShowCustomTab("Tab", "About", 0.5);
			Kongregate.CloseCustomTab();
			Kongregate.DisplayMessage("hello", "Bob");
			Kongregate.DisplayCanvasText();
			Assert.Equal("showTab [\"Tab\",\"About\",{\"size\":0.5}]|closeTab []|displayMessage [\"hello\",\"Bob\"]|"
				+ "displayCanvasText [\"Text\",\"Testing123\",{\"x\":0,\"y\":0},{\"font\":\"Verdana\",\"size\":12,\"color\":8370175}]",
				Page("portal.shown.join('|')"));
		}

		[Fact]
		public void TheKredsDialogsShow()
		{
			World();
			Kongregate.ShowReloadKredsDialog();
			Kongregate.ShowMobileReloadKredsDialog();
			Assert.Equal("showKredPurchaseDialog [\"offers\"]|showKredPurchaseDialog [\"mobile\"]", Page("portal.shown.join('|')"));
		}

		[Fact]
		public void TheFeedPostAndShoutBoxesShow()
		{
			World();
			Kongregate.ShowFeedPostBox("I won");
			Kongregate.ShowFeedPostBoxWithImage("I won", "http://localhost/won.png");
			Kongregate.ShowShoutBox("Hi all");
			Assert.Equal("showFeedPostBox [\"I won\"]|showFeedPostBox [{\"content\":\"I won\",\"image_uri\":\"http://localhost/won.png\"}]|showShoutBox [\"Hi all\"]",
				Page("portal.shown.join('|')"));
		}

		[Fact]
		public void PurchasesAreOwnedOnlyWhenPaid()
		{
			World();
			bool? result = null;
			Kongregate.PurchaseItem("sword", success => result = success);
			Application.Frame();
			// Before portal.paid is set, a purchase reports false and the page's item list stays
			// empty.
			Assert.False(result);
			Assert.Equal("0", Page("portal.items.length"));

			Application.ExternalEval("portal.paid = true");
			Kongregate.PurchaseItem("sword", success => result = success);
			Application.Frame();
			Assert.True(result);
			result = null;
			Kongregate.PurchaseItems(new[] { "shield", "potion" }, success => result = success);
			Application.Frame();
			Assert.True(result);
			// The purchased identifiers are appended in the order they were bought, single and
			// batch alike.
			Assert.Equal("sword,shield,potion", Page("portal.items.map(function (item) { return item.identifier; }).join()"));
		}

		[Fact]
		public void UsingAnItemTakesOneUseOfAnOwnedInstance()
		{
			World();
			Application.ExternalEval("portal.items = [{id: 7, identifier: 'potion', data: '', remaining_uses: 2}]");
			bool? result = null;
			// The instance id goes in as the string "7" and matches the numeric id 7, dropping its
			// remaining uses from 2 to 1.
			Kongregate.UseItemInstance("7", success => result = success);
			Application.Frame();
			Assert.True(result);
			Assert.Equal("1", Page("portal.items[0].remaining_uses"));

			// No instance has id 8, so the call reports false.
			Kongregate.UseItemInstance("8", success => result = success);
			Application.Frame();
			Assert.False(result);
		}

		[Fact]
		public void ACallBeforeThePageAnswersIsDroppedAndLogged()
		{
			World(connect: false);
			Kongregate.ShowSignInBox();
			Kongregate.RequestUserItemList(list => { });
			Application.Frame();
			// The call was made before Start connected the API, so it is only logged and never
			// reaches the page's shown list.
			Assert.Contains("API not available, unable to call: showSignInBox()\n", Kongregate.GetLog());
			Assert.Equal("0", Page("portal.shown.length"));

			// The dropped item request leaves none pending, so the next one is sent.
			ItemInstance[] items = null;
			Kongregate.RequestUserItemList(list => items = list);
			Application.Frame();
			Assert.Empty(items);
		}

		[Fact]
		public void AnItemRequestWhileOneIsPendingIsDropped()
		{
			World();
			ItemInstance[] first = null, second = null;
			Kongregate.RequestUserItemList(list => first = list);
			// The first request is still pending, so this one is dropped. Even after the frame,
			// second stays null.
			Kongregate.RequestUserItemList(list => second = list);
			Application.Frame();
			Assert.NotNull(first);
			Assert.Null(second);
		}
	}
}
