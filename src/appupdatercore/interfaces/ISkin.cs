/*
 * Visual theme contract for the main form. Init takes the form being skinned, and the skin then
 * places client controls inside its chrome and margins, supplies fonts and sizes, creates and
 * configures state panels by type, and toggles the accept button. It also says whether billboards,
 * learn-more links and custom check rendering are allowed, and FailsafeImageFromFile loads images
 * by file name.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

using appupdatercore.controllers;
using appupdatercore.models;

namespace appupdatercore.interfaces
{
    public interface ISkin
    {
        bool AllowBillboards { get; }
        bool AllowLearnMore { get; }
        int ChromeWidth { get; }
        Margins ClientMargins { get; }
        void AddClientControl(Control control);
        int ComputeClientElementWidth(int left);
        void Init(Form form);

        void UpdateViewWithStatePanelViewOptions(IStatePanel statePanel, StatePanelViewOptions viewOptions);
        void SetStatePanelType(Type type);
        IStatePanel GetStatePanel(Type type, object[] parameters);
        void AcceptEnabled(bool enabled);
        Image FailsafeImageFromFile(string filename);

        int ProgressHeight { get; }

        FontFamily NormalFontFamily { get; }

        Font TitleFont { get; }
        Font PromptFont { get; }
        Font InfoLinkFont { get; }
        Font StatusFont { get; }
        Font ButtonFont { get; }
        int LeftMargin { get; }

        bool CustomRenderChecks { get; }
    }
}
