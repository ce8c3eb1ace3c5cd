/*
 * Applies one of two color schemes to a Windows Forms control tree, depending on whether Windows
 * high contrast mode is on. The constructor captures one text color. DisplayColorScheme then walks
 * every descendant of the given control recursively, but never the control itself. Controls that
 * implement IHighContrastAware switch themselves, and buttons, check boxes, link labels, progress
 * bars and panels are restyled by type. In high contrast mode the captured color is used. In
 * normal mode the colors come from the "color.*" settings through
 * LookAndFeelManager.ColorFromString.
 */
using System.Drawing;
using System.Windows.Forms;
using appupdatercommon.interfaces;
using appupdatercommon.utilities;
using appupdatercore.interfaces;

namespace appupdatercore.utility
{
	public class HighContrasterManager
	{
        /// <summary>
        /// Text color given to every descendant in high contrast mode; it is set once in the
        /// constructor and not refreshed afterwards.
        /// </summary>
        private Color m_ColorText;

		#region Constructors/Destructors

		public HighContrasterManager()
		{
			this.GetControlForColorInHighContrast();
		}

		#endregion

		#region IHighContrastAware Members
		public void DisplayColorScheme(Control c)
		{
			// The mode is read on each call, so calling this again after the user toggles high
			// contrast applies the other scheme.
			if (IsHighContrast) {
                Logger.Instance.Info("High Contrast Mode Detected");
                this.HighContrastColor(c);
			}
			else {
                Logger.Instance.Info("Normal Contrast Mode Detected");
                this.NormalColor(c);
			}
		} //END DisplayColorScheme

		private static bool IsHighContrast { get { return SystemInformation.HighContrast; } }

		private void HighContrastColor(Control cc)
		{
			foreach (Control c in cc.Controls)
			{
				// ForeColor is assigned before the per-type step, so SetHighContrast and the
				// per-type changes can override this generic color.
				c.ForeColor = m_ColorText;
				this.ChangeControlsForHighContrast(c);
				this.HighContrastColor(c);
			}
		}
        
		private void GetControlForColorInHighContrast()
		{
            // The Label is created only to read the fore color it starts with; it is never shown.
            Label l = new Label();
            m_ColorText = l.ForeColor;
		}
        
		private void ChangeControlsForHighContrast(Control c)
		{
            IHighContrastAware h = c as IHighContrastAware;
            if (h != null)
            {
                h.SetHighContrast(true);
            }

            // Only the first matching type in this else-chain is changed, while the
            // IHighContrastAware call above runs independently of it; a Label gets only the
            // generic color from HighContrastColor.
            Button b = c as Button;
			if (b != null) {
				b.FlatStyle = FlatStyle.Standard;
			}
			else {
				CheckBox ch = c as CheckBox;
				if (ch != null) {
					ch.FlatStyle = FlatStyle.Standard;
				}
				else {
					LinkLabel l = c as LinkLabel;
					if (l != null) {
						l.LinkColor = m_ColorText;
						l.ForeColor = m_ColorText;
					}
					else {
						ProgressBar p = c as ProgressBar;
						if (p != null) {
							p.ForeColor = m_ColorText;
						}
						else {
							Panel pl = c as Panel;
							if (pl != null) {
								pl.BorderStyle = BorderStyle.FixedSingle;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Unlike HighContrastColor, this sets no fore color on every child; only the typed cases
		/// below get colors.
		/// </summary>
		private void NormalColor(Control cc)
		{
			foreach (Control c in cc.Controls)
			{
				ChangeControlsForNormalContrast(c);
				this.NormalColor(c);
			}
		}

		private static void ChangeControlsForNormalContrast(Control c)
		{
            IHighContrastAware h = c as IHighContrastAware;
            if (h != null)
            {
                h.SetHighContrast(false);
            }
            
            Button b = c as Button;
			if (b != null) {
				b.FlatStyle = FlatStyle.Flat;
				b.FlatAppearance.BorderSize = 0;
				b.ForeColor = LookAndFeelManager.ColorFromString(SettingsManager.Instance.Value("color.button"));
			}
			else {
				CheckBox ch = c as CheckBox;
				if (ch != null) {
					ch.FlatStyle = FlatStyle.Flat;
				}
				else {
					// LinkLabel is tested before the Label branch, so link labels get "color.url"
					// rather than "color.label".
					LinkLabel l = c as LinkLabel;
					if (l != null) {
						l.LinkColor = LookAndFeelManager.ColorFromString(SettingsManager.Instance.Value("color.url"));
						l.ForeColor = LookAndFeelManager.ColorFromString(SettingsManager.Instance.Value("color.url"));
					}
					else {
						ProgressBar p = c as ProgressBar;
						if (p != null) {
							// Progress bars go back to the framework default color, not to a
							// settings value.
							p.ForeColor = Control.DefaultForeColor;
						}
						else {
							Panel pl = c as Panel;
							if (pl != null) {
								pl.BorderStyle = BorderStyle.None;
							}
							else {
								Label lbl = c as Label;
								if (lbl != null)
									lbl.ForeColor = LookAndFeelManager.ColorFromString(SettingsManager.Instance.Value("color.label"));
								
								// This is a separate if and not an else, so a Label that also
								// implements ITitleLabel first gets "color.label" and then
								// "color.label.title", which wins.
								ITitleLabel tl = c as ITitleLabel;
								if (tl != null)
									tl.ForeColor = LookAndFeelManager.ColorFromString(SettingsManager.Instance.Value("color.label.title"));
							}
						}
					}
				}
			}
		}
		#endregion
	}
}
