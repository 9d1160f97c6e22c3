/*
 * Menu option whose displayed text is shaped by a format string.
 */
namespace WDMenu.Functions
{
	public interface IMenuStringFormattedOption : IMenuOption
	{
		string StringFormat { get; }
	}
}
