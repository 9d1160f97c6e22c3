namespace WDMenu.Functions
{
	/// <summary>
	/// Marks a menu item that is drawn as a separator line.
	/// </summary>
	public interface IMenuSeparator : IMenuItem
	{
	}
}
