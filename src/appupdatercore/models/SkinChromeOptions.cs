/*
 * Holds layout sizes for the skin chrome, defaulting to a control-group inset of 10 by 0 and
 * buttons of 75 by 23.
 */
using System.Drawing;

namespace appupdatercore.models
{
    public class SkinChromeOptions
    {
        public SkinChromeOptions()
        {
            ControlGroupInset = new Size(10, 0);
            ButtonSize = new Size(75, 23);
        }

        public Size ControlGroupInset { get; set; }
        public Size ButtonSize { get; set; }
    }
}
