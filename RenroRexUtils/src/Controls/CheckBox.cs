using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RenroRex.Utils.Controls
{
	
	/// <summary>
	/// Custom implementation of the CheckBox. This implementation has a check only property
	/// </summary>

	public class CheckBox : System.Web.UI.WebControls.CheckBox
	{
		/// <summary>
		/// This property gets or sets a value indicating whether the CheckBox is checked (1) or unchecked (0).
		/// </summary>
		public string SelectedValue
		{
			get {
				if (Checked)
					return "1";
				else
					return "0";
			}
			set {
				try
				{
					// Only the exact string "1" checks the box; null, "true" or "01" all leave it
					// unchecked.
					if (value == "1")
						Checked = true;
					else
						Checked = false;
				}
				catch
				{
					Checked = false;
				} 
			}
		}


		protected override void OnDataBinding(System.EventArgs e)
		{
			try
			{ 

				// Any exception thrown during data binding is swallowed here and never reaches the
				// page.
				base.OnDataBinding(e);

			}
			catch
			{}
		}
	}
}
