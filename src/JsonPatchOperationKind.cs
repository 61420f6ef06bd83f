/*
 * Names three kinds of JSON patch operation: add, remove and replace.
 */
namespace Lorvinix.Sync
{
	public enum JsonPatchOperationKind
	{
		Add,
		Remove,
		Replace,
	}
}
