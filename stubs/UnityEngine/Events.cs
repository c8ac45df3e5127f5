// Stand-in for the Unity engine's events, which are not rebuilt here: only what src/ calls.
namespace UnityEngine.Events
{
	public delegate void UnityAction<T0>(T0 arg0);

	public abstract class UnityEvent<T0>
	{
		UnityAction<T0> listeners;

		public void AddListener(UnityAction<T0> call)
		{
			listeners += call;
		}

		public void RemoveAllListeners()
		{
			listeners = null;
		}

		public void Invoke(T0 arg0)
		{
			if (listeners != null)
				listeners(arg0);
		}
	}
}
