/*
 * Concrete UnityEvent subclasses, one per reply type, that Kongregate keeps as fields and fires
 * from its page callbacks.
 */
using UnityEngine;
using UnityEngine.Events;

namespace SuperApi
{
	public class OnPurchaseItemResultEvent: UnityEvent<bool>
	{ }
	public class OnGetPurchasedItemsResultEvent : UnityEvent<ItemInstance[]>
	{ }
	public class OnUseItemInstanceResultEvent : UnityEvent<bool>
	{ }

	public class OnPlayerMessageReceivedEvent : UnityEvent<string>
	{ }
}
