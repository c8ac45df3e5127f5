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
		const string Guest = "{id: 0, username: 'Guest', token: ''}";

		/// <summary>
		/// A fresh world: the page script reloaded with the given player, and a new Kongregate
		/// object, connected by one frame unless told not to.
		/// </summary>
		static void World(string player = Guest, bool connect = true)
		{
			Application.ExternalEval(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "kongregate.js")));
			Application.ExternalEval("portal.player = " + player);
			new GameObject("Kongregate", typeof(Kongregate));
			if (connect)
				Application.Frame();
		}

		static string Page(string expression)
		{
			return Application.page.Evaluate(expression).ToString();
		}

		[Fact]
		public void ConnectingReadsThePlayersAccount()
		{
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
			Application.ExternalEval("portal.say('Bob', 'hello')");
			Application.Frame();
			Assert.Equal("{\"data\":{\"username\":\"Bob\",\"message\":\"hello\"}}", heard);
		}

		[Fact]
		public void TheItemListComesBack()
		{
			World();
			Application.ExternalEval("portal.items = [{id: 7, identifier: 'sword', data: 'sharp', remaining_uses: 3}, {id: 8, identifier: 'potion', data: '', remaining_uses: 1}]");
			ItemInstance[] items = null;
			Kongregate.RequestUserItemList(list => items = list);
			Application.Frame();

			Assert.Equal(2, items.Length);
			Assert.Equal(7, items[0].GetInstanceId());
			Assert.Equal("sword", items[0].GetIdentifier());
			Assert.Equal("sharp", items[0].GetMetadata());
			Assert.Equal(3, items[0].GetRemainingUses());
			Assert.Equal("potion", items[1].GetIdentifier());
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
			Assert.Empty(items);

			items = null;
			Kongregate.RequestUserItemList(list => items = list);
			Application.Frame();
			Assert.Empty(items);
		}
	}
}
