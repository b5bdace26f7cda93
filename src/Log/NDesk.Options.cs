/*
 * Declares the value modes an option can take and a two-argument option callback.
 */
namespace NDesk.Options
{
	public enum OptionValueType {
		None, 
		Optional,
		Required,
	} // OptionValueType

	public delegate void OptionAction<TKey, TValue> (TKey key, TValue value);
}
