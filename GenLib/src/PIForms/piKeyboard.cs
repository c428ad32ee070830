/*
 * Shows a shared on-screen keyboard form, created on first use, to collect text either into a
 * string or straight into a TextBox.
 */
namespace GenLib.PIForms
{
	/// <summary>
	/// Handles the displaying of a keyboard
	/// </summary>
	public class piKeyboard
	{
		private static GenLib.Forms.fWCEKeyboard _fWCEKeyboard;

		public static bool Show(string psTitle,ref string psText,int piMaxLength)
		{
			bool bResult=WCEKeyboardForm.GetInput(psTitle,ref psText);
			// Input longer than piMaxLength is cut to that length; a limit of 0 or less means no
			// limit.
			if(bResult && piMaxLength > 0 && psText.Length > piMaxLength)
			{
				psText=psText.Substring(0,piMaxLength);
			}
			return bResult;
		}

        public static bool Show(System.Windows.Forms.TextBox textBox)
        {
            return WCEKeyboardForm.GetInput(textBox);
        }

		private static GenLib.Forms.fWCEKeyboard WCEKeyboardForm
		{
			get
			{
				if(_fWCEKeyboard==null)
				{
					_fWCEKeyboard=new GenLib.Forms.fWCEKeyboard();
				}
				return _fWCEKeyboard;
			}
		}
	}
}
