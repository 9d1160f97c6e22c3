/*
 * Shared contract that gives plugins and menu items a string-keyed, string-valued property
 * dictionary.
 */
using System.Collections.Generic;

namespace WDAppPlugin
{
	public interface IPropertyBag
	{
		Dictionary<string, string> PropertyBag { get; }
	}
}
