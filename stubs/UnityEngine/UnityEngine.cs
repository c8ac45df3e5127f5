// Stand-in for the Unity engine, which is not rebuilt here. It holds only what src/ calls:
// objects with components, SendMessage, and Application.ExternalEval into the page, whose
// script Jint runs. Application.Frame plays one frame of the player.
using System;
using System.Collections.Generic;
using System.Reflection;
using Jint;
using Jint.Native;
using Jint.Runtime.Interop;

namespace UnityEngine
{
	public class Object
	{
		public string name;

		/// <summary>
		/// Does nothing here: there are no scenes to load.
		/// </summary>
		public static void DontDestroyOnLoad(Object target)
		{ }
	}

	public class Component : Object
	{ }

	public class Behaviour : Component
	{ }

	public class MonoBehaviour : Behaviour
	{ }

	public class GameObject : Object
	{
		static readonly List<GameObject> objects = new List<GameObject>();
		readonly List<Component> components = new List<Component>();

		/// <summary>
		/// Creates each component and calls its Awake at once; its Start runs on the next
		/// Application.Frame.
		/// </summary>
		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			objects.Add(this);
			foreach (Type type in components)
			{
				Component component = (Component)Activator.CreateInstance(type);
				this.components.Add(component);
				Call(component, "Awake");
				if (component is Behaviour)
					Application.unstarted.Add(component);
			}
		}

		public T GetComponent<T>()
		{
			foreach (Component component in components)
			{
				if (component is T)
					return (T)(object)component;
			}
			return default(T);
		}

		/// <summary>
		/// The newest object of that name, so a later Kongregate, which replaces the singleton in
		/// its Awake, is the one that answers.
		/// </summary>
		public static GameObject Find(string name)
		{
			for (int i = objects.Count - 1; i >= 0; i--)
			{
				if (objects[i].name == name)
					return objects[i];
			}
			return null;
		}

		/// <summary>
		/// Calls the instance method of that name, public or not, on each component. A static
		/// method is no receiver.
		/// </summary>
		public void SendMessage(string methodName, object value)
		{
			bool received = false;
			foreach (Component component in components)
				received |= Call(component, methodName, value);
			if (!received)
				Console.Error.WriteLine("SendMessage " + methodName + " has no receiver!");
		}

		// An exception in the method is printed to stderr and the frame goes on, as in Unity.
		internal static bool Call(Component component, string methodName, params object[] args)
		{
			MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (method == null)
				return false;
			try
			{
				method.Invoke(component, args);
			}
			catch (TargetInvocationException e)
			{
				Console.Error.WriteLine(e.InnerException);
			}
			return true;
		}
	}

	public static class Application
	{
		struct Message
		{
			public string objectName, methodName;
			public object value;
		}

		static readonly Queue<Message> messages = new Queue<Message>();
		internal static readonly List<Component> unstarted = new List<Component>();

		/// <summary>
		/// The portal page: console.log writes a line to stdout, and unity.SendMessage queues a
		/// message for the next frame.
		/// </summary>
		public static readonly Engine page = new Engine();

		static Application()
		{
			page.SetValue("console", new { log = new ClrFunction(page, "log", (thisObject, arguments) =>
			{
				Console.WriteLine(string.Join<JsValue>(" ", arguments));
				return JsValue.Undefined;
			}) });
			page.SetValue("unity", new { SendMessage = new Action<string, string, object>((objectName, methodName, value) =>
				messages.Enqueue(new Message { objectName = objectName, methodName = methodName, value = value })) });
		}

		public static void ExternalEval(string script)
		{
			page.Execute(script);
		}

		/// <summary>
		/// One frame of the player: Start for each behaviour not started yet, then the queued page
		/// messages in order until none is left. A page answer is never delivered inside the C#
		/// call that caused it.
		/// </summary>
		public static void Frame()
		{
			Component[] starting = unstarted.ToArray();
			unstarted.Clear();
			foreach (Component component in starting)
				GameObject.Call(component, "Start");

			while (messages.Count > 0)
			{
				Message message = messages.Dequeue();
				GameObject.Find(message.objectName).SendMessage(message.methodName, message.value);
			}
		}
	}
}
