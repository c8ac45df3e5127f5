/*
 * Holds one owned item as filled from the page's item list reply: a numeric instance id, an item
 * identifier, a metadata string and a count of remaining uses. Each field has a plain getter and
 * setter, and the class is marked serializable and does no checking of its values.
 */
namespace SuperApi
{
/// <summary>
/// Used to represent a user's purchased item.
/// </summary>
[System.Serializable]
public class ItemInstance {
	private long instanceId;
	private string identifier;
	private string metadata;
	/// <summary>
	/// Parsed from the last field of a reply entry, where a value that is not a number arrives as
	/// 0.
	/// </summary>
	private int remainingUses;

	public ItemInstance(long pInstanceId, string pIdentifier, string pMetadata, int pRemainingUses)
    {
		instanceId = pInstanceId;
		identifier = pIdentifier;
		metadata = pMetadata;
		remainingUses = pRemainingUses;
	}

	public long GetInstanceId()
    {
		return instanceId;
	}

	public void SetInstanceId(long pInstanceId)
    {
		instanceId = pInstanceId;
	}

	public string GetIdentifier()
    {
		return identifier;
	}

	public void SetIdentifier(string pIdentifier)
    {
		identifier = pIdentifier;
	}

	public string GetMetadata()
    {
		return metadata;
	}

	public void SetMetadata(string pMetadata)
    {
		metadata = pMetadata;
	}

	public int GetRemainingUses()
    {
		return remainingUses;
	}

	public void SetRemainingUses(int pRemainingUses)
    {
		remainingUses = pRemainingUses;
	}

}
}
