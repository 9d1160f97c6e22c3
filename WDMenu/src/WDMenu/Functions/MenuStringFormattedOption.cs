using System.Collections.Generic;

namespace WDMenu.Functions
{
	/// <summary>
	/// New MenuOption that implements Text as a string format derived from an original string.
	/// </summary>
	public class MenuStringFormattedOption : MenuOption, IMenuStringFormattedOption
	{
		/// <summary>
		/// Text holds the raw value; format is applied on every read.
		/// </summary>
		public MenuStringFormattedOption(string text, string format, IEnumerable<IMenuItem> children = null) : base(text, children)
		{
			StringFormat = format;
		}
		
		public string StringFormat { get; private set; }

		/// <summary>
		/// Composed string format value that uses the original value as a format for Text.
		/// </summary>
		public override string Text
		{
			get
			{
				// Must contain {0} to show the raw text; a null or malformed format throws here on
				// each read.
				return string.Format(StringFormat, base.Text);
			}

			set
			{
				// Stores the raw value; the getter returns it formatted, so reading back differs
				// from what was written.
				base.Text = value;
			}
		}
	}
}
