/*
 * Base contract for any menu entry, with nullable visibility and width limits.
 */
using WDAppPlugin;

namespace WDMenu.Functions
{
    public interface IMenuItem : IPropertyBag
    {
        bool? IsVisible { get; set; }
        object Tag { get; set; }
		double? MinWidth { get; set; }
		double? MaxWidth { get; set; }
	}
}
