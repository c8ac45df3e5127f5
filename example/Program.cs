using System;
using System.IO;
using SuperApi;
using UnityEngine;

namespace Example
{
	/// <summary>
	/// Does the player's part: loads the portal page, starts the API, runs frames until the page
	/// has answered, then prints the player and the bridge log.
	/// </summary>
	static class Program
	{
		static void Main()
		{
			Application.ExternalEval(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "kongregate.js")));
			Kongregate.Initialize();
			for (int frame = 0; frame < 5 && !Kongregate.IsInitialized(); frame++)
				Application.Frame();

			Console.WriteLine("Player: {0} (id {1}, {2})", Kongregate.GetUserName(), Kongregate.GetUserId(), Kongregate.IsGuest() ? "guest" : "signed in");
			Console.Write(Kongregate.GetLog());
		}
	}
}
